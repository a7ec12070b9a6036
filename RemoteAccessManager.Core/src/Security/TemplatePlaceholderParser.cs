using System.Text.RegularExpressions;

namespace RemoteAccessManager.Core.Security;

public static partial class TemplatePlaceholderParser
{
    // Matches {{ paramName }} with optional surrounding whitespace inside the braces.
    [GeneratedRegex(@"\{\{\s*(?<name>[^{}]+?)\s*\}\}", RegexOptions.CultureInvariant)]
    public static partial Regex PlaceholderRegex();
}
