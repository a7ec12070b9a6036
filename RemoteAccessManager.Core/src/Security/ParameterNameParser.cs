/*
 * Supplies a regex that validates a complete parameter name.
 */
using System.Text.RegularExpressions;

namespace RemoteAccessManager.Core.Security;

public static partial class ParameterNameParser
{
    /// <summary>
    /// Names must start with a letter or underscore; later characters may also be digits or
    /// hyphens.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_-]*$", RegexOptions.CultureInvariant)]
    public static partial Regex ValidNameRegex();
}
