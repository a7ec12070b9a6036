/*
 * Parses typed hot-key text such as "control + shift + f5" into a gesture of modifier flags plus
 * one key, and formats gestures back into one fixed string such as "Ctrl+Shift+F5". TryParse
 * splits the text on '+' and sorts each trimmed token into a modifier alias or a key. It rejects
 * empty parts, repeated modifiers, a second key, a missing key, or a set without Ctrl, Alt or
 * Meta. TryNormalize wraps TryParse, treats blank input as a valid absence of a hot key, and
 * rebuilds the text through Format, so equivalent spellings collapse to one stored string. Format,
 * which CanonicalText and ToString also use, throws on gestures that TryParse would not have
 * produced.
 */
using System.Globalization;

namespace RemoteAccessManager.Core.Services;

public readonly record struct SavedTaskHotKeyGesture(
    SavedTaskHotKeyModifiers Modifiers,
    string Key)
{
    /// <summary>
    /// Format runs on every access, so a hand-built gesture with bad flags or a bad key throws here
    /// and in ToString.
    /// </summary>
    public string CanonicalText => SavedTaskHotKeyParser.Format(this);

    public override string ToString() => CanonicalText;
}

public static class SavedTaskHotKeyParser
{
    /// <summary>
    /// At least one of these flags must be set; Shift is left out so "Shift+A" is refused.
    /// </summary>
    private const SavedTaskHotKeyModifiers RequiredModifiers =
        SavedTaskHotKeyModifiers.Ctrl |
        SavedTaskHotKeyModifiers.Alt |
        SavedTaskHotKeyModifiers.Meta;

    /// <summary>
    /// Any flag outside this mask makes Format throw.
    /// </summary>
    private const SavedTaskHotKeyModifiers SupportedModifiers =
        SavedTaskHotKeyModifiers.Ctrl |
        SavedTaskHotKeyModifiers.Alt |
        SavedTaskHotKeyModifiers.Shift |
        SavedTaskHotKeyModifiers.Meta;

    public static bool TryParse(
        string value,
        out SavedTaskHotKeyGesture gesture,
        out string? error)
    {
        gesture = default;
        error = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            error = "Hot key is empty.";
            return false;
        }

        var modifiers = SavedTaskHotKeyModifiers.None;
        string? key = null;
        // Because '+' is the separator, the plus key itself cannot be named: "Ctrl++" yields an
        // empty token and fails below.
        var tokens = value.Split('+');
        foreach (var rawToken in tokens)
        {
            var token = rawToken.Trim();
            if (token.Length == 0)
            {
                error = "Hot key contains an empty component.";
                return false;
            }

            if (TryParseModifier(token, out var modifier))
            {
                // The duplicate test compares flags, so aliases collide: "Ctrl+Control+A" fails as
                // Ctrl given twice.
                if ((modifiers & modifier) != 0)
                {
                    error = $"Hot key contains the '{CanonicalModifierName(modifier)}' modifier more than once.";
                    return false;
                }

                modifiers |= modifier;
                continue;
            }

            // Modifier aliases are tried first, so only tokens that match no alias reach key
            // parsing.
            if (!TryNormalizeKey(token, out var normalizedKey))
            {
                error = $"Hot key component '{token}' is not supported. Use A-Z, 0-9, or F1-F24 as the key.";
                return false;
            }

            // This runs after key parsing, so "Ctrl+A+B" reports a second key, while "Ctrl+A+Tab"
            // reports Tab as unsupported.
            if (key is not null)
            {
                error = "Hot key must contain exactly one non-modifier key.";
                return false;
            }

            key = normalizedKey;
        }

        if (key is null)
        {
            error = "Hot key must contain one key from A-Z, 0-9, or F1-F24.";
            return false;
        }

        // The modifier rule is checked only after the loop, so token order does not matter:
        // "a+ctrl" parses and formats as "Ctrl+A".
        if ((modifiers & RequiredModifiers) == 0)
        {
            error = "Hot key must include Ctrl, Alt, or Meta. Shift alone is not sufficient.";
            return false;
        }

        gesture = new SavedTaskHotKeyGesture(modifiers, key);
        return true;
    }

    public static bool TryNormalize(
        string? value,
        out string? normalized,
        out string? error)
    {
        // Null or blank input succeeds with a null result and no error, unlike TryParse, which
        // fails on it.
        if (string.IsNullOrWhiteSpace(value))
        {
            normalized = null;
            error = null;
            return true;
        }

        if (!TryParse(value, out var gesture, out error))
        {
            normalized = null;
            return false;
        }

        // For example, " cmd + option + 1 " becomes "Alt+Meta+1".
        normalized = Format(gesture);
        return true;
    }

    /// <summary>
    /// Converts a structured gesture to the fixed persistence order and casing.
    /// Throws for out-of-range enum values or values that did not come from
    /// <see cref="TryParse"/>/<see cref="TryNormalize"/>.
    /// </summary>
    public static string Format(SavedTaskHotKeyGesture gesture)
    {
        if ((gesture.Modifiers & ~SupportedModifiers) != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(gesture),
                gesture.Modifiers,
                "Hot key contains unsupported modifiers.");
        }

        if ((gesture.Modifiers & RequiredModifiers) == 0)
        {
            throw new ArgumentException(
                "Hot key must include Ctrl, Alt, or Meta.",
                nameof(gesture));
        }

        // The key is normalized again, so a hand-built gesture with "a" or "f05" is written as "A"
        // or "F5".
        if (!TryNormalizeKey(gesture.Key, out var key))
        {
            throw new ArgumentException(
                "Hot key must use A-Z, 0-9, or F1-F24 as its key.",
                nameof(gesture));
        }

        // The capacity of five covers all four modifiers plus the key.
        var components = new List<string>(5);
        void AddModifier(SavedTaskHotKeyModifiers modifier, string name)
        {
            if ((gesture.Modifiers & modifier) != 0)
            {
                components.Add(name);
            }
        }

        // Modifiers are written in the fixed order Ctrl, Alt, Shift, Meta, whatever order the
        // input used.
        AddModifier(SavedTaskHotKeyModifiers.Ctrl, "Ctrl");
        AddModifier(SavedTaskHotKeyModifiers.Alt, "Alt");
        AddModifier(SavedTaskHotKeyModifiers.Shift, "Shift");
        AddModifier(SavedTaskHotKeyModifiers.Meta, "Meta");
        components.Add(key);

        return string.Join('+', components);
    }

    private static bool TryParseModifier(
        string token,
        out SavedTaskHotKeyModifiers modifier)
    {
        if (token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("Control", StringComparison.OrdinalIgnoreCase))
        {
            modifier = SavedTaskHotKeyModifiers.Ctrl;
            return true;
        }

        if (token.Equals("Alt", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("Option", StringComparison.OrdinalIgnoreCase))
        {
            modifier = SavedTaskHotKeyModifiers.Alt;
            return true;
        }

        if (token.Equals("Shift", StringComparison.OrdinalIgnoreCase))
        {
            modifier = SavedTaskHotKeyModifiers.Shift;
            return true;
        }

        if (token.Equals("Meta", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("Cmd", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("Command", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("Win", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("Super", StringComparison.OrdinalIgnoreCase))
        {
            modifier = SavedTaskHotKeyModifiers.Meta;
            return true;
        }

        modifier = SavedTaskHotKeyModifiers.None;
        return false;
    }

    private static bool TryNormalizeKey(string? token, out string key)
    {
        // For a single character, it is upper-cased and then kept only if it is an ASCII letter or
        // digit: "q" gives "Q" and "7" stays "7".
        if (token?.Length == 1)
        {
            var uppercase = char.ToUpperInvariant(token[0]);
            if (uppercase is >= 'A' and <= 'Z' or >= '0' and <= '9')
            {
                key = uppercase.ToString();
                return true;
            }
        }
        else if (token?.Length > 1 &&
                 (token[0] == 'F' || token[0] == 'f') &&
                 int.TryParse(token.AsSpan(1), out var function) &&
                 function is >= 1 and <= 24)
        {
            // The number is reformatted, so leading zeros drop: "f05" gives 5 and becomes "F5".
            // "F0" and "F25" fall outside 1 to 24 and fail.
            key = "F" + function.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        // On failure, callers get an empty string, never null.
        key = string.Empty;
        return false;
    }

    /// <summary>
    /// This is called only with single flags that TryParseModifier returned; a combined or unknown
    /// value throws.
    /// </summary>
    private static string CanonicalModifierName(SavedTaskHotKeyModifiers modifier) =>
        modifier switch
        {
            SavedTaskHotKeyModifiers.Ctrl => "Ctrl",
            SavedTaskHotKeyModifiers.Alt => "Alt",
            SavedTaskHotKeyModifiers.Shift => "Shift",
            SavedTaskHotKeyModifiers.Meta => "Meta",
            _ => throw new ArgumentOutOfRangeException(nameof(modifier), modifier, null)
        };
}
