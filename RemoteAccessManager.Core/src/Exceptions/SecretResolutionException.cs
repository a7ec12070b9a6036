/*
 * Exception type carrying only a message, raised when a secret reference cannot be resolved.
 */
namespace RemoteAccessManager.Core.Exceptions;

public sealed class SecretResolutionException : Exception
{
    public SecretResolutionException(string message)
        : base(message)
    {
    }
}
