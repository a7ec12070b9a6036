/*
 * Supplies a source-generated, case-insensitive regex that finds PowerShell script prologue syntax
 * such as CmdletBinding, param blocks, using statements and named script blocks.
 */
using System.Text.RegularExpressions;

namespace RemoteAccessManager.Core.Security;

public static partial class AuthorizationScriptParser
{
    /// <summary>
    /// Whitespace and &lt;# #&gt; block comments may sit between a keyword and its opening
    /// parenthesis or brace and still match.
    /// </summary>
    [GeneratedRegex(@"\[\s*CmdletBinding\b|\bparam\b(?:\s|<#[\s\S]*?#>)*\(|\busing\b(?:\s|<#[\s\S]*?#>)*(?:assembly|module|namespace)\b|\b(?:dynamicparam|begin|process|end|clean)\b(?:\s|<#[\s\S]*?#>)*\{", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    public static partial Regex PowerShellPrologueRegex();
}
