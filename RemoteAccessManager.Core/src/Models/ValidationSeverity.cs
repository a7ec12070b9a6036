/*
 * Severities of a validation issue, with Warning as the zero default value.
 */
namespace RemoteAccessManager.Core.Models;

public enum ValidationSeverity
{
    Warning,
    Error
}
