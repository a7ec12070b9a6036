namespace RemoteAccessManager.Core.Services;

public static class TerminalInputSanitizer
{
    private const string FocusInSequence = "\u001b[I";
    private const string FocusOutSequence = "\u001b[O";

    public static string Sanitize(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var offset = 0;
        while (offset < text.Length)
        {
            if (IsIgnorableLeadingCharacter(text[offset]))
            {
                offset++;
                continue;
            }

            if (HasPrefix(text, offset, FocusInSequence))
            {
                offset += FocusInSequence.Length;
                continue;
            }

            if (HasPrefix(text, offset, FocusOutSequence))
            {
                offset += FocusOutSequence.Length;
                continue;
            }

            break;
        }

        // Input with nothing stripped comes back as the same string, and input made only of noise
        // gives an empty string.
        if (offset <= 0)
        {
            return text;
        }

        return offset >= text.Length
            ? string.Empty
            : text[offset..];
    }

    private static bool HasPrefix(string value, int offset, string prefix)
        => value.AsSpan(offset).StartsWith(prefix.AsSpan(), StringComparison.Ordinal);

    private static bool IsIgnorableLeadingCharacter(char value)
        => value is '\0' or '\u200b' or '\u200c' or '\u200d' or '\u2060' or '\ufeff';
}
