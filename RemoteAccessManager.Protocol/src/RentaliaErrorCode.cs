/*
 * Error codes: 0 through 9 are general errors, 20 is a shell error, and 30 through 32 are file
 * errors.
 */
namespace RemoteAccessManager.Protocol;

public enum RentaliaErrorCode
{
    Unknown = 0,
    InvalidMagic = 1,
    UnsupportedVersion = 2,
    InvalidFrame = 3,
    PayloadTooLarge = 4,
    UnknownStream = 5,
    UnsupportedProtocol = 6,
    HandshakeFailed = 7,
    StreamClosed = 8,
    AgentError = 9,
    ShellStartFailed = 20,
    FileAccessDenied = 30,
    FileNotFound = 31,
    FileVersionConflict = 32
}
