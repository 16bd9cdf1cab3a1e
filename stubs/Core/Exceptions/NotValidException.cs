// Stands in for the maker's framework Core.Exceptions.NotValidException: a validation error (answered with 400).
using FluentValidation;
using FluentValidation.Results;

namespace Core.Exceptions;

public class NotValidException : ValidationException
{
    public NotValidException(string message) : base(message)
    {
    }

    public NotValidException(ValidationFailure failure) : base([failure])
    {
    }
}
