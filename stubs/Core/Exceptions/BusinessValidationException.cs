// Stands in for the maker's framework Core.Exceptions.BusinessValidationException: a broken business rule (answered with 400).
namespace Core.Exceptions;

public class BusinessValidationException : Exception
{
    private BusinessValidationException(string message) : base(message)
    {
    }

    public static BusinessValidationException OfMessage(string message) => new(message);
}
