/*
 * Launch outcome, built through two factories: Failed carries only a message, while Succeeded can
 * also hold the session and a sanitized command line.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class LaunchResult
{
    public bool Success { get; init; }
    public required string Message { get; init; }
    public string? SanitizedCommandLine { get; init; }
    public ConnectionSession? Session { get; init; }

    /// <summary>
    /// Session and SanitizedCommandLine stay null, so callers must check Success first.
    /// </summary>
    public static LaunchResult Failed(string message)
    {
        return new LaunchResult
        {
            Success = false,
            Message = message
        };
    }

    /// <summary>
    /// Omitted optional arguments leave those properties null even on success.
    /// </summary>
    public static LaunchResult Succeeded(
        string message,
        ConnectionSession? session = null,
        string? sanitizedCommandLine = null)
    {
        return new LaunchResult
        {
            Success = true,
            Message = message,
            Session = session,
            SanitizedCommandLine = sanitizedCommandLine
        };
    }
}
