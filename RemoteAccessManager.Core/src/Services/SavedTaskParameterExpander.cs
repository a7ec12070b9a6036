/*
 * Rewrites each {{name}} placeholder in a saved task's SSH and RDP command templates into a
 * reference to a generated shell variable, and puts quoted assignments for those variables ahead
 * of the command, so supplied values are never spliced into the command text. Expand first builds
 * a case-insensitive parameter map and resolves values against defaults and Required flags. It
 * then sends each transport's command through ExpandTemplate, using the POSIX shell for SSH and
 * PowerShell or cmd for RDP. ExpandTemplate rejects templates that the small hand-written lexers
 * below cannot classify reliably, and it uses the same validators that are exposed publicly. The
 * class keeps no mutable fields, so all state lives in locals of each call.
 */
using System.Text.RegularExpressions;
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

/// <summary>
/// Expands named task parameters into transport command templates.
/// </summary>
public static partial class SavedTaskParameterExpander
{
    /// <summary>
    /// Expands a task definition using the supplied parameter values.
    /// </summary>
    /// <param name="task">The task definition to expand.</param>
    /// <param name="suppliedValues">Explicit values keyed by parameter name.</param>
    /// <returns>A task definition safe to execute against a connection.</returns>
    public static SavedTaskDefinition Expand(
        SavedTaskDefinition task,
        IReadOnlyDictionary<string, string> suppliedValues)
    {
        ArgumentNullException.ThrowIfNull(task);
        ArgumentNullException.ThrowIfNull(suppliedValues);

        // A null Parameters list counts as empty. BuildParameterMap throws on invalid or duplicate
        // names before any values are examined.
        var parameters = BuildParameterMap(task.Parameters ?? []);
        // Values are resolved once and shared by both transports, so a missing required value
        // fails the whole expansion even if only one transport references it.
        var values = ResolveValues(parameters, suppliedValues);

        // The target lists are copied with ToList and the parameters are rebuilt through
        // CloneParameter, so the result shares no lists or parameter objects with the input. Ssh
        // and Rdp are never null in the result, because ExpandTransport always builds an object.
        return new SavedTaskDefinition
        {
            Id = task.Id,
            Name = task.Name,
            Description = task.Description,
            HotKey = task.HotKey,
            TargetConnectionIds = task.TargetConnectionIds?.ToList() ?? [],
            TargetTags = task.TargetTags?.ToList() ?? [],
            MaxParallelism = task.MaxParallelism,
            TimeoutSeconds = task.TimeoutSeconds,
            ContinueOnError = task.ContinueOnError,
            Parameters = parameters.Values.Select(CloneParameter).ToList(),
            Ssh = ExpandTransport(
                task.Ssh,
                parameters,
                values,
                SavedTaskParameterShell.Posix),
            Rdp = ExpandTransport(
                task.Rdp,
                parameters,
                values,
                ResolveRdpShell(task.Rdp?.Shell)),
        };
    }

    /// <summary>
    /// A name starts with a letter or underscore and continues with letters, digits, underscores or
    /// hyphens. For example, "host-name" and "_x1" pass, while "1host" and "a b" fail.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex ParameterNamePattern();

    /// <summary>
    /// The lazy name group together with \s* trims the spaces inside the braces, so "{{ Host }}"
    /// captures "Host". A name can never contain a brace.
    /// </summary>
    [GeneratedRegex(@"\{\{\s*(?<name>[^{}]+?)\s*\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex PlaceholderPattern();

    /// <summary>
    /// Matches constructs that PowerShell requires at the start of a script: CmdletBinding, param(,
    /// using assembly/module/namespace, and named blocks followed by {. Whitespace or &lt;# #&gt;
    /// comments may sit between the keyword and the bracket. Because assignments are prepended to
    /// the script, these constructs would no longer come first.
    /// </summary>
    [GeneratedRegex(
        @"\[\s*CmdletBinding\b|\bparam\b(?:\s|<#[\s\S]*?#>)*\(|\busing\b(?:\s|<#[\s\S]*?#>)*(?:assembly|module|namespace)\b|\b(?:dynamicparam|begin|process|end|clean)\b(?:\s|<#[\s\S]*?#>)*\{",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PowerShellProloguePattern();

    /// <summary>
    /// Flags (( and [[ and the listed declaration keywords, where the shell may evaluate a
    /// variable's contents as arithmetic. Word boundaries mean a word such as "local" is caught
    /// anywhere, even inside quotes.
    /// </summary>
    [GeneratedRegex(@"\(\(|\[\[|\blet\b|\b(?:integer|float|declare|typeset|local|readonly)\b", RegexOptions.CultureInvariant)]
    private static partial Regex PosixArithmeticEvaluationPattern();

    /// <summary>
    /// Returns a value indicating whether a parameter name is valid and filesystem/shell safe.
    /// </summary>
    /// <param name="name">Parameter name to validate.</param>
    /// <returns><see langword="true"/> when the name is supported.</returns>
    public static bool IsValidParameterName(string? name) =>
        !string.IsNullOrWhiteSpace(name)
        && ParameterNamePattern().IsMatch(name.Trim());

    /// <summary>
    /// Enumerates referenced placeholder names in a template.
    /// </summary>
    /// <param name="template">Template text.</param>
    /// <returns>The distinct placeholder names in first-occurrence order.</returns>
    public static IReadOnlyList<string> GetReferencedParameterNames(string? template)
    {
        // A null or empty template yields an empty list instead of running the regex.
        if (string.IsNullOrEmpty(template))
        {
            return [];
        }

        // Duplicates are removed case-insensitively and the spelling of the first occurrence is
        // kept, so "{{Host}} {{host}}" yields only "Host".
        return PlaceholderPattern()
            .Matches(template)
            .Cast<Match>()
            .Select(match => match.Groups["name"].Value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns a value indicating whether a template contains task parameter placeholders.
    /// </summary>
    /// <param name="template">Template text to inspect.</param>
    /// <returns><see langword="true"/> when one or more task parameter placeholders are present.</returns>
    public static bool ContainsParameterPlaceholders(string? template) =>
        !string.IsNullOrEmpty(template) && PlaceholderPattern().IsMatch(template);

    /// <summary>
    /// Validates whether a Bash or other POSIX-shell-compatible command template can be expanded safely.
    /// </summary>
    /// <param name="template">Command template to inspect.</param>
    /// <returns>A user-facing validation error, or <see langword="null"/> when expansion is safe.</returns>
    public static string? GetPosixParameterPlaceholderError(string? template)
    {
        // Templates without placeholders are never restricted, whatever shell syntax they use.
        if (!ContainsParameterPlaceholders(template))
        {
            return null;
        }

        // These checks cover the whole template, not just the text around a placeholder. A single
        // backtick or "$(" anywhere rejects the command; "$((" arithmetic is caught by the "$("
        // test.
        if (template!.Contains("$(", StringComparison.Ordinal) ||
            template.Contains("${", StringComparison.Ordinal) ||
            template.Contains('`') ||
            template.Contains("<<", StringComparison.Ordinal) ||
            template.Contains("$'", StringComparison.Ordinal))
        {
            return "SSH task parameter placeholders are not supported in commands that use command substitutions, shell parameter expansions, arithmetic expansions, backticks, here-documents, or ANSI-C quoted strings.";
        }

        // This check also runs on the whole template. For example, "readonly X=1; echo {{v}}" is
        // rejected even though the placeholder is nowhere near the declaration.
        if (PosixArithmeticEvaluationPattern().IsMatch(template))
        {
            return "SSH task parameter placeholders are not supported in commands that use shell arithmetic evaluation, integer-variable declarations, or array declarations.";
        }

        // The checks run in order for each placeholder, and the first failure is returned.
        foreach (Match placeholder in PlaceholderPattern().Matches(template))
        {
            // An odd number of backslashes directly before "{{" means the brace is escaped.
            // "\{{x}}" is rejected here, while "\\{{x}}" passes this test.
            if (IsEscapedAt(template, placeholder.Index, '\\'))
            {
                return "SSH task parameter placeholders cannot be escaped with a backslash.";
            }

            // The quote context is recomputed by scanning from the start for every placeholder, so
            // the cost grows with template length times placeholder count.
            var context = GetPosixQuoteContext(template, placeholder.Index);

            if (context == PosixQuoteContext.Comment)
            {
                return "SSH task parameter placeholders cannot be placed inside comments.";
            }

            if (placeholder.Index > 0 && template[placeholder.Index - 1] == '$')
            {
                return "SSH task parameter placeholders must not be nested inside another shell expansion.";
            }

            // Rejects uses such as "arr[{{i}}]" while allowing a standalone test command such as
            // "[ -n {{v}} ]".
            if (IsInsideSquareBracketExpression(template, placeholder.Index))
            {
                return "SSH task parameter placeholders cannot be used in array subscripts or bracket expressions because the shell may evaluate them as arithmetic.";
            }
        }

        return null;
    }

    /// <summary>
    /// Validates whether a PowerShell script template can be expanded into top-level variables safely.
    /// </summary>
    /// <param name="template">Working directory or command template to inspect.</param>
    /// <returns>A user-facing validation error, or <see langword="null"/> when expansion is safe.</returns>
    public static string? GetPowerShellParameterPlaceholderError(string? template)
    {
        if (!ContainsParameterPlaceholders(template))
        {
            return null;
        }

        // The lexer below tracks only ASCII quotes, but PowerShell also treats these curly quotes
        // as delimiters, so a placeholder's context could be misjudged.
        if (template!.Contains('‘') ||
            template.Contains('’') ||
            template.Contains('“') ||
            template.Contains('”'))
        {
            return "PowerShell task parameter placeholders are not supported in scripts that use typographic quotation marks. Use ASCII single or double quotes.";
        }

        // Like the POSIX checks, these tests cover the whole template, so one here-string opener
        // or backtick anywhere rejects every placeholder.
        if (template.Contains("$(", StringComparison.Ordinal) ||
            template.Contains("--%", StringComparison.Ordinal) ||
            template.Contains("@'", StringComparison.Ordinal) ||
            template.Contains("@\"", StringComparison.Ordinal) ||
            template.Contains('`'))
        {
            return "PowerShell task parameter placeholders are not supported in scripts that use subexpressions, stop-parsing tokens, here-strings, or backtick escapes.";
        }

        if (PowerShellProloguePattern().IsMatch(template))
        {
            return "PowerShell task parameter placeholders are not supported in advanced scripts that use using statements, param blocks, CmdletBinding, or named blocks.";
        }

        foreach (Match placeholder in PlaceholderPattern().Matches(template))
        {
            if (IsEscapedAt(template, placeholder.Index, '`'))
            {
                return "PowerShell task parameter placeholders cannot be escaped with a backtick.";
            }

            // Code and double-quoted strings are allowed, because the ${var} replacement expands
            // in both. In a single-quoted string it would stay literal.
            switch (GetPowerShellLexicalContext(template, placeholder.Index))
            {
                case PowerShellLexicalContext.SingleQuotedString:
                case PowerShellLexicalContext.SingleQuotedHereString:
                    return "PowerShell task parameter placeholders cannot be placed inside single-quoted strings. Use the placeholder without quotes or inside a double-quoted string.";
                case PowerShellLexicalContext.LineComment:
                case PowerShellLexicalContext.BlockComment:
                    return "PowerShell task parameter placeholders cannot be placed inside comments.";
            }
        }

        return null;
    }

    /// <summary>
    /// Keys are the trimmed names, compared case-insensitively, so "Host" and " host" count as a
    /// duplicate.
    /// </summary>
    private static Dictionary<string, SavedTaskParameterDefinition> BuildParameterMap(
        IEnumerable<SavedTaskParameterDefinition> definitions)
    {
        var parameters = new Dictionary<string, SavedTaskParameterDefinition>(StringComparer.OrdinalIgnoreCase);

        foreach (var definition in definitions)
        {
            // A null name becomes empty, fails validation and produces an error message quoting
            // ''.
            var name = definition.Name?.Trim() ?? string.Empty;

            if (!IsValidParameterName(name))
            {
                throw new InvalidOperationException(
                    $"Task parameter name '{name}' is invalid. Use letters, numbers, underscores, and hyphens, starting with a letter or underscore.");
            }

            // TryAdd returns false on a duplicate, which keeps the first definition from being
            // overwritten silently.
            if (!parameters.TryAdd(name, definition))
            {
                throw new InvalidOperationException($"Task parameter '{name}' is defined more than once.");
            }
        }

        return parameters;
    }

    /// <summary>
    /// Supplied keys that match no defined parameter are ignored. Null supplied values become empty
    /// strings.
    /// </summary>
    private static Dictionary<string, string> ResolveValues(
        IReadOnlyDictionary<string, SavedTaskParameterDefinition> parameters,
        IReadOnlyDictionary<string, string> suppliedValues)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // The copy into a case-insensitive dictionary lets "HOST" supply "Host". If two supplied
        // keys differ only in case, the later one in enumeration order wins.
        foreach (var supplied in suppliedValues)
        {
            values[supplied.Key] = supplied.Value ?? string.Empty;
        }

        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var parameter in parameters)
        {
            // A supplied value wins even when it is empty. For example, supplied "" with default
            // "x" resolves to "", and a Required parameter then throws.
            var value = values.TryGetValue(parameter.Key, out var supplied)
                ? supplied
                : parameter.Value.DefaultValue ?? string.Empty;

            // Whitespace-only counts as missing for required parameters, so "   " fails just like
            // "".
            if (parameter.Value.Required && string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException($"Task parameter '{parameter.Key}' requires a value.");
            }

            resolved[parameter.Key] = value;
        }

        return resolved;
    }

    /// <summary>
    /// Only Command is expanded; WorkingDirectory is copied unchanged. A null transport still
    /// produces an object with a null Command and RunAsAdministrator set to false.
    /// </summary>
    private static SavedTaskTransportDefinition? ExpandTransport(
        SavedTaskTransportDefinition? transport,
        IReadOnlyDictionary<string, SavedTaskParameterDefinition> parameters,
        IReadOnlyDictionary<string, string> values,
        SavedTaskParameterShell shell)
    {
        return new SavedTaskTransportDefinition
        {
            Shell = transport?.Shell,
            WorkingDirectory = transport?.WorkingDirectory,
            Command = ExpandTemplate(transport?.Command, parameters, values, shell),
            RunAsAdministrator = transport?.RunAsAdministrator ?? false,
        };
    }

    private static string? ExpandTemplate(
        string? template,
        IReadOnlyDictionary<string, SavedTaskParameterDefinition> parameters,
        IReadOnlyDictionary<string, string> values,
        SavedTaskParameterShell shell)
    {
        // When a task defines no parameters, the template is returned untouched, even if it
        // contains placeholders, and no shell validation runs.
        if (string.IsNullOrEmpty(template) || parameters.Count == 0)
        {
            return template;
        }

        // For cmd, any placeholder is fatal. Templates without placeholders still pass through and
        // reach the "_ => null" arm below.
        if (shell == SavedTaskParameterShell.Cmd && ContainsParameterPlaceholders(template))
        {
            throw new InvalidOperationException(
                "Task input parameters are not supported in RDP cmd commands. Use powershell or pwsh so values can be escaped safely.");
        }

        var placeholderValidationError = shell switch
        {
            SavedTaskParameterShell.Posix => GetPosixParameterPlaceholderError(template),
            SavedTaskParameterShell.PowerShell => GetPowerShellParameterPlaceholderError(template),
            _ => null,
        };

        if (placeholderValidationError is not null)
        {
            throw new InvalidOperationException(placeholderValidationError);
        }

        // Variable names are generated for every defined parameter, not just the referenced ones,
        // so numbering follows the parameter map.
        var variableNames = BuildVariableNames(parameters.Keys, template);
        var referencedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // An exception thrown inside the replacement callback propagates out of Replace, so
        // nothing partially expanded is returned.
        var expanded = PlaceholderPattern().Replace(template, match =>
        {
            var name = match.Groups["name"].Value.Trim();

            // The placeholder regex accepts any brace-free text, so "{{a b}}" matches but is
            // rejected here.
            if (!IsValidParameterName(name))
            {
                throw new InvalidOperationException(
                    $"Task command contains an invalid parameter placeholder '{{{{{name}}}}}'.");
            }

            if (!parameters.ContainsKey(name))
            {
                throw new InvalidOperationException(
                    $"Task command references undefined parameter '{{{{{name}}}}}'.");
            }

            // Records which parameters actually appear, so that only those get assignment lines.
            referencedNames.Add(name);
            var variableName = variableNames[name];

            // POSIX references adapt to the surrounding quote context. PowerShell always uses the
            // braced ${name} form, which is valid both in code and inside double quotes.
            return shell switch
            {
                SavedTaskParameterShell.Posix => FormatPosixVariableReference(template, match.Index, variableName),
                SavedTaskParameterShell.PowerShell => $"${{{variableName}}}",
                _ => throw new InvalidOperationException("Unsupported task parameter shell."),
            };
        });

        // Reached when the template has no placeholders, so no assignment header is added.
        if (referencedNames.Count == 0)
        {
            return template;
        }

        // Assignments follow parameter map order and include only referenced names, each value
        // single-quoted for its shell.
        var assignments = parameters.Keys
            .Where(referencedNames.Contains)
            .Select(name => shell switch
            {
                SavedTaskParameterShell.Posix => $"{variableNames[name]}={QuotePosix(values[name])}",
                SavedTaskParameterShell.PowerShell => $"${variableNames[name]} = {QuotePowerShell(values[name])}",
                _ => throw new InvalidOperationException("Unsupported task parameter shell."),
            });

        // Example: with Host = "a'b" and template "ping {{Host}}" on POSIX, the result is an
        // assignment line V='a'"'"'b', then a newline, then ping "${V}", where V is the generated
        // name.
        return string.Join("\n", assignments) + "\n" + expanded;
    }

    /// <summary>
    /// The fixed prefix plus a counter gives one name per parameter in enumeration order, such as
    /// suffix _0, _1 and so on.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildVariableNames(
        IEnumerable<string> parameterNames,
        string template)
    {
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var counter = 0;

        foreach (var name in parameterNames)
        {
            var candidate = $"__rentalia_task_input_{counter++}";
            // Underscores are appended until the candidate occurs nowhere in the template,
            // compared case-insensitively, and is not already taken. If the template already
            // contains the _0 name, the first parameter gets the _0_ name instead, so generated
            // variables never clash with identifiers already in the script.
            while (template.Contains(candidate, StringComparison.OrdinalIgnoreCase) ||
                   !used.Add(candidate))
            {
                candidate += "_";
            }

            variables[name] = candidate;
        }

        return variables;
    }

    /// <summary>
    /// Inside single quotes the quote is closed, the expansion is inserted in double quotes, and
    /// the quote is reopened, so 'a{{x}}b' becomes 'a'"${V}"'b'. Inside double quotes a bare ${V}
    /// is enough. Unquoted references are wrapped in double quotes to prevent word splitting and
    /// globbing.
    /// </summary>
    private static string FormatPosixVariableReference(
        string template,
        int placeholderIndex,
        string variableName) =>
        GetPosixQuoteContext(template, placeholderIndex) switch
        {
            PosixQuoteContext.Single => $"'\"${{{variableName}}}\"'",
            PosixQuoteContext.Double => $"${{{variableName}}}",
            _ => $"\"${{{variableName}}}\"",
        };

    /// <summary>
    /// Returns the quoting state at position by scanning from index 0. commentCanStart records
    /// whether a '#' would begin a comment, which is true only at the start of a word. For example,
    /// in "echo a#b {{x}}" the '#' is literal, while in "echo a #b {{x}}" the placeholder is in a
    /// comment.
    /// </summary>
    private static PosixQuoteContext GetPosixQuoteContext(string template, int position)
    {
        var context = PosixQuoteContext.None;
        var commentCanStart = true;

        for (var index = 0; index < position; index++)
        {
            var character = template[index];

            if (context == PosixQuoteContext.Comment)
            {
                // A comment lasts until the next line break, after which a new word may start.
                if (character is '\n' or '\r')
                {
                    context = PosixQuoteContext.None;
                    commentCanStart = true;
                }

                continue;
            }

            // Single quotes have no escapes, so only the next ' closes the string.
            if (context == PosixQuoteContext.Single)
            {
                if (character == '\'')
                {
                    context = PosixQuoteContext.None;
                }

                continue;
            }

            if (context == PosixQuoteContext.Double)
            {
                // Inside double quotes a backslash skips the next character, so \" does not close
                // the string.
                if (character == '\\')
                {
                    index++;
                }
                else if (character == '"')
                {
                    context = PosixQuoteContext.None;
                }

                continue;
            }

            // An unquoted backslash escapes the next character. A backslash-newline continuation
            // keeps the previous comment state, but any other escaped character joins the current
            // word. That is why the '#' in "echo \ #x" is not a comment.
            if (character == '\\')
            {
                var previousCanStartComment = commentCanStart;

                // The guard stops the skip from consuming the character at position itself when
                // the backslash is the last character scanned.
                if (index + 1 < position)
                {
                    index++;
                    commentCanStart = template[index] is '\n' or '\r'
                        ? previousCanStartComment
                        : false;
                }

                continue;
            }

            if (character == '#' && commentCanStart)
            {
                context = PosixQuoteContext.Comment;
                continue;
            }

            if (character == '\'')
            {
                context = PosixQuoteContext.Single;
                commentCanStart = false;
                continue;
            }

            if (character == '"')
            {
                context = PosixQuoteContext.Double;
                commentCanStart = false;
                continue;
            }

            // After any other character, a comment may start only if that character was whitespace
            // or a shell operator.
            commentCanStart = char.IsWhiteSpace(character) ||
                              character is ';' or '&' or '|' or '(' or ')' or '<' or '>';
        }

        return context;
    }

    /// <summary>
    /// Uses the same scan-from-start approach as the POSIX lexer, with more states for here-strings
    /// and block comments and a wider set of word-ending characters.
    /// </summary>
    private static PowerShellLexicalContext GetPowerShellLexicalContext(string template, int position)
    {
        var context = PowerShellLexicalContext.Code;
        var commentCanStart = true;

        for (var index = 0; index < position; index++)
        {
            var character = template[index];

            switch (context)
            {
                case PowerShellLexicalContext.LineComment:
                    if (character is '\n' or '\r')
                    {
                        context = PowerShellLexicalContext.Code;
                        commentCanStart = true;
                    }

                    continue;

                case PowerShellLexicalContext.BlockComment:
                    // A block comment ends at "#>". If the '>' would be at or beyond position, the
                    // placeholder is still treated as inside the comment.
                    if (character == '#' && index + 1 < position && template[index + 1] == '>')
                    {
                        context = PowerShellLexicalContext.Code;
                        index++;
                    }

                    continue;

                case PowerShellLexicalContext.SingleQuotedString:
                    // In a single-quoted string a doubled '' is a literal quote and does not end
                    // the string.
                    if (character == '\'' && index + 1 < position && template[index + 1] == '\'')
                    {
                        index++;
                    }
                    else if (character == '\'')
                    {
                        context = PowerShellLexicalContext.Code;
                    }

                    continue;

                case PowerShellLexicalContext.DoubleQuotedString:
                    // In a double-quoted string a backtick escapes the next character, so `" stays
                    // inside the string.
                    if (character == '`')
                    {
                        index++;
                    }
                    else if (character == '"')
                    {
                        context = PowerShellLexicalContext.Code;
                    }

                    continue;

                case PowerShellLexicalContext.SingleQuotedHereString:
                    // A here-string closes only when its terminator "'@" or "\"@" starts a line.
                    if (IsAtLineStart(template, index) &&
                        character == '\'' &&
                        index + 1 < position &&
                        template[index + 1] == '@')
                    {
                        context = PowerShellLexicalContext.Code;
                        index++;
                    }

                    continue;

                case PowerShellLexicalContext.DoubleQuotedHereString:
                    if (IsAtLineStart(template, index) &&
                        character == '"' &&
                        index + 1 < position &&
                        template[index + 1] == '@')
                    {
                        context = PowerShellLexicalContext.Code;
                        index++;
                    }

                    continue;
            }

            // A backtick outside strings follows the same rule as the POSIX backslash: a line
            // continuation keeps the comment state, and any other escaped character ends the
            // chance of a comment.
            if (character == '`')
            {
                var previousCanStartComment = commentCanStart;

                if (index + 1 < position)
                {
                    index++;
                    commentCanStart = template[index] is '\n' or '\r'
                        ? previousCanStartComment
                        : false;
                }

                continue;
            }

            if (character == '#' && commentCanStart)
            {
                context = PowerShellLexicalContext.LineComment;
                continue;
            }

            // "<#" opens a block comment wherever it appears, regardless of commentCanStart.
            if (character == '<' && index + 1 < position && template[index + 1] == '#')
            {
                context = PowerShellLexicalContext.BlockComment;
                index++;
                continue;
            }

            if (character == '@' && index + 1 < position && template[index + 1] == '\'')
            {
                context = PowerShellLexicalContext.SingleQuotedHereString;
                commentCanStart = false;
                index++;
                continue;
            }

            if (character == '@' && index + 1 < position && template[index + 1] == '"')
            {
                context = PowerShellLexicalContext.DoubleQuotedHereString;
                commentCanStart = false;
                index++;
                continue;
            }

            if (character == '\'')
            {
                context = PowerShellLexicalContext.SingleQuotedString;
                commentCanStart = false;
                continue;
            }

            if (character == '"')
            {
                context = PowerShellLexicalContext.DoubleQuotedString;
                commentCanStart = false;
                continue;
            }

            // PowerShell ends words on more characters than POSIX, including braces, brackets, '='
            // and arithmetic operators.
            commentCanStart = char.IsWhiteSpace(character) ||
                              character is ';' or '&' or '|' or '(' or ')' or '{' or '}' or '['
                                  or ']' or '<' or '>' or '=' or ',' or '+' or '*' or '/'
                                  or '%' or '!' or '?';
        }

        return context;
    }

    /// <summary>
    /// Counts the run of escape characters directly before index. An odd count, such as three
    /// backslashes, means the character at index is escaped.
    /// </summary>
    private static bool IsEscapedAt(string template, int index, char escapeCharacter)
    {
        var escapeCount = 0;
        for (var cursor = index - 1; cursor >= 0 && template[cursor] == escapeCharacter; cursor--)
        {
            escapeCount++;
        }

        return escapeCount % 2 != 0;
    }

    /// <summary>
    /// Looks for an unclosed '[' before the placeholder. A '[' inside quotes or a comment is
    /// ignored, and so is a bracket already closed before the placeholder or never closed after it.
    /// </summary>
    private static bool IsInsideSquareBracketExpression(string template, int position)
    {
        if (position <= 0)
        {
            return false;
        }

        var openingIndex = template.LastIndexOf('[', position - 1);

        if (openingIndex < 0)
        {
            return false;
        }

        var context = GetPosixQuoteContext(template, openingIndex);

        if (context is
            PosixQuoteContext.Single or
            PosixQuoteContext.Double or
            PosixQuoteContext.Comment)
        {
            return false;
        }

        var previousClosing = template.LastIndexOf(']', position - 1);
        var nextClosing = template.IndexOf(']', position);

        // A ']' between the nearest '[' and the placeholder means the bracket closed earlier.
        if (openingIndex <= previousClosing || nextClosing < 0)
        {
            return false;
        }

        // Treats the placeholder as allowed only when both brackets stand alone as in "[ ... ]",
        // with token boundaries outside and whitespace inside. Any other shape, such as
        // "x[{{i}}]", returns true.
        var isStandaloneTestCommand =
            IsPosixTokenBoundary(template, openingIndex - 1) &&
            openingIndex + 1 < template.Length &&
            char.IsWhiteSpace(template[openingIndex + 1]);
        var closesStandaloneTest =
            nextClosing > 0 &&
            char.IsWhiteSpace(template[nextClosing - 1]) &&
            IsPosixTokenBoundary(template, nextClosing + 1);

        return !isStandaloneTestCommand || !closesStandaloneTest;
    }

    /// <summary>
    /// Positions before the start or past the end of the text count as boundaries, so a '[' at
    /// index 0 qualifies.
    /// </summary>
    private static bool IsPosixTokenBoundary(string template, int index) =>
        index < 0 ||
        index >= template.Length ||
        char.IsWhiteSpace(template[index]) ||
        template[index] is ';' or '&' or '|' or '<' or '>' or '(' or ')';

    /// <summary>
    /// Both \n and \r count as line ends, so CRLF and lone-CR text are handled alike.
    /// </summary>
    private static bool IsAtLineStart(string text, int index) =>
        index == 0 || text[index - 1] is '\n' or '\r';

    /// <summary>
    /// Only the trimmed, case-insensitive value "cmd" selects cmd. Null, "pwsh", "cmd.exe" and
    /// every other value fall back to PowerShell.
    /// </summary>
    private static SavedTaskParameterShell ResolveRdpShell(string? shell) =>
        string.Equals(shell?.Trim(), "cmd", StringComparison.OrdinalIgnoreCase)
            ? SavedTaskParameterShell.Cmd
            : SavedTaskParameterShell.PowerShell;

    /// <summary>
    /// The copy trims the name so the returned definition matches the keys used during expansion.
    /// </summary>
    private static SavedTaskParameterDefinition CloneParameter(SavedTaskParameterDefinition parameter) =>
        new()
        {
            Name = parameter.Name?.Trim(),
            Prompt = parameter.Prompt,
            DefaultValue = parameter.DefaultValue,
            Required = parameter.Required,
        };

    /// <summary>
    /// Doubles the ASCII single quote and its typographic variants, because PowerShell treats all
    /// of them as single-quote delimiters; "$0$0" repeats each matched character. For example, it's
    /// becomes 'it''s'.
    /// </summary>
    private static string QuotePowerShell(string value) =>
        "'" + Regex.Replace(value, "['‘’‚‛]", "$0$0") + "'";

    /// <summary>
    /// Each ' becomes '"'"', which closes the quote, adds a double-quoted quote and reopens. So a'b
    /// becomes 'a'"'"'b'.
    /// </summary>
    private static string QuotePosix(string value) =>
        "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Posix is used for SSH; PowerShell and Cmd are chosen from the RDP shell setting.
    /// </summary>
    private enum SavedTaskParameterShell
    {
        Posix,
        PowerShell,
        Cmd,
    }

    /// <summary>
    /// Quoting states tracked by GetPosixQuoteContext. None means unquoted shell code.
    /// </summary>
    private enum PosixQuoteContext
    {
        None,
        Single,
        Double,
        Comment,
    }

    /// <summary>
    /// Lexical states tracked by GetPowerShellLexicalContext. Code is the unquoted, uncommented
    /// starting state.
    /// </summary>
    private enum PowerShellLexicalContext
    {
        Code,
        SingleQuotedString,
        DoubleQuotedString,
        SingleQuotedHereString,
        DoubleQuotedHereString,
        LineComment,
        BlockComment,
    }
}
