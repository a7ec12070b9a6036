/*
 * An immutable validation message whose severity defaults to Error, with an optional connection
 * id.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class ValidationIssue
{
    public ValidationIssue(string message, ValidationSeverity severity = ValidationSeverity.Error, string? connectionId = null)
    {
        Message = message;
        Severity = severity;
        ConnectionId = connectionId;
    }

    public string Message { get; }

    public ValidationSeverity Severity { get; }

    public string? ConnectionId { get; }

    /// <summary>
    /// Starts with the severity name, then adds the connection id in brackets only when it is not
    /// blank. Example: Warning: [web1] Port missing.
    /// </summary>
    public string DisplayMessage =>
        string.IsNullOrWhiteSpace(ConnectionId)
            ? $"{Severity}: {Message}"
            : $"{Severity}: [{ConnectionId}] {Message}";
}
