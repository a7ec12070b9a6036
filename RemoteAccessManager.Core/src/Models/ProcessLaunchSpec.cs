/*
 * Describes a process to start. It holds the executable, the arguments actually passed, and a
 * separate argument list that ToSanitizedCommandLine prints in place of Arguments.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class ProcessLaunchSpec
{
    public required string FileName { get; init; }

    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> SanitizedArguments { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Joins FileName and each sanitized argument with single spaces, and FileName itself is never
    /// quoted. Example: FileName ssh with sanitized arguments -p and "a b" gives ssh -p "a b".
    /// </summary>
    public string ToSanitizedCommandLine()
    {
        var builder = new System.Text.StringBuilder(FileName);
        foreach (var argument in SanitizedArguments)
        {
            builder.Append(' ');
            builder.Append(QuoteIfNeeded(argument));
        }

        return builder.ToString();
    }

    /// <summary>
    /// A null or empty value becomes a pair of double quotes, so the argument still shows in the
    /// line. A value containing any whitespace is wrapped in quotes, with inner quotes escaped by a
    /// backslash. Any other value passes unchanged, and quotes inside it are not escaped.
    /// </summary>
    private static string QuoteIfNeeded(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        return value.Any(char.IsWhiteSpace)
            ? $"\"{value.Replace("\"", "\\\"", StringComparison.Ordinal)}\""
            : value;
    }
}
