/*
 * Exception type with a message-only constructor and one that also wraps an inner exception.
 */
namespace FENREZA.Licensing.Agent.Exceptions;

public class AlreadyActivatedException : Exception
{
    public AlreadyActivatedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public AlreadyActivatedException(string message)
        : base(message)
    {
    }
}
