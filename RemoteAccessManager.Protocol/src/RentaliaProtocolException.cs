namespace RemoteAccessManager.Protocol;

/// <summary>
/// A RENTALIA protocol violation or failure, carrying the matching <see cref="RentaliaErrorCode"/>.
/// </summary>
public sealed class RentaliaProtocolException(RentaliaErrorCode errorCode, string message) : Exception(message)
{
    public RentaliaErrorCode ErrorCode { get; } = errorCode;
}
