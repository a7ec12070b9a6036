/*
 * Supplies a regex that spots POSIX shell arithmetic, test brackets and typed-variable
 * declarations.
 */
using System.Text.RegularExpressions;

namespace RemoteAccessManager.Core.Security;

public sealed partial class CommandPolicy
{
    /// <summary>
    /// Case-sensitive, so uppercase forms such as LET or DECLARE do not match.
    /// </summary>
    [GeneratedRegex(@"\(\(|\[\[|\blet\b|\b(?:integer|float|declare|typeset|local|readonly)\b", RegexOptions.CultureInvariant)]
    private static partial Regex PosixArithmeticEvaluationRegex();
}
