// Stands in for the maker's framework Core.Exceptions.NotFoundException (answered with 404).
namespace Core.Exceptions;

public class NotFoundException : Exception
{
    public NotFoundException()
    {
    }

    public NotFoundException(string message) : base(message)
    {
    }
}
