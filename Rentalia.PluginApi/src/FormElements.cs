using System.ComponentModel;
using System.Globalization;

namespace Rentalia.PluginApi;

/// <summary>
/// A declarative UI element that is safe to construct and test without a window, file system,
/// network connection, or another plugin's runtime type.
/// </summary>
public abstract class FormElement : INotifyPropertyChanged
{
    private string _label;
    private bool _isVisible;
    private bool _isEnabled;
    private string _helpText;

    /// <summary>
    /// New elements start visible and enabled; the Id is fixed here, while the label and the rest
    /// can change later and raise PropertyChanged.
    /// </summary>
    protected FormElement(string id, string label)
    {
        _label = label;
        _isVisible = true;
        _isEnabled = true;
        Id = id;
    }

    public string Id { get; }

    /// <summary>Text shown to the user, such as a field label or button label.</summary>
    public string Label { get => _label; set => Set(ref _label, value); }

    public bool IsVisible { get => _isVisible; set => Set(ref _isVisible, value); }

    public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }

    public string HelpText { get => _helpText; set => Set(ref _helpText, value); }

    /// <summary>
    /// Only stored here. FormModel.RefreshConditions evaluates it and writes the result into
    /// IsVisible, so IsVisible stays stale until the next refresh.
    /// </summary>
    public Func<bool>? Visibility { get; private set; }

    public Func<bool>? Availability { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void VisibleWhen(Func<bool> condition) => Visibility = condition;

    public void EnabledWhen(Func<bool> condition) => Availability = condition;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so PropertyChanged carries that
    /// property's name when Set is called from a property setter.
    /// </summary>
    protected void Set<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Assigning an equal value raises no event, so listeners see only real changes.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return;
        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public abstract class FormField : FormElement
{
    private bool _isRequired;
    private bool _isReadOnly;

    protected FormField(string id, string label, FormFieldKind kind) : base(id, label)
    {
        Kind = kind;
    }

    public FormFieldKind Kind { get; }

    /// <summary>
    /// Required fields are validated generically in <see cref="FormModel.ValidateValuesAsync"/>.
    /// Adapters should use this flag as the source of truth and place the message next to the editor.
    /// </summary>
    public bool IsRequired { get => _isRequired; set => Set(ref _isRequired, value); }

    public bool IsReadOnly { get => _isReadOnly; set => Set(ref _isReadOnly, value); }

    public Func<bool>? Requirement { get; private set; }

    /// <summary>Whether this field currently has no meaningful input.</summary>
    public abstract bool IsEmpty { get; }

    /// <summary>
    /// The UI-independent representation used when passing values to actions and connection builders.
    /// Plugins should interpret this according to their own field semantics.
    /// </summary>
    public abstract string SerializedValue { get; }

    public void RequiredWhen(Func<bool> condition) => Requirement = condition;

    public virtual string? Validate()
    {
        // The base rule only enforces IsRequired. Subclasses add format checks and let this
        // message take priority.
        return IsRequired && IsEmpty ? "This field is required." : null;
    }
}

public sealed class TextField : FormField
{
    private string _value;

    public TextField(string id, string label, string value = "", FormFieldKind kind = FormFieldKind.Text) : base(id, label, kind)
    {
        _value = value;
    }

    public string Value { get => _value; set => Set(ref _value, value); }

    /// <summary>
    /// Gives hosts an explicit multiline hint without adding another editor type.
    /// A future adapter may ignore this and use ordinary text entry.
    /// </summary>
    public bool Multiline { get; set; }

    /// <summary>
    /// Whitespace-only input counts as empty, so a required text field holding "   " fails.
    /// </summary>
    public override bool IsEmpty => string.IsNullOrWhiteSpace(Value);

    public override string SerializedValue => Value;

    public TextField Required()
    {
        IsRequired = true;
        return this;
    }

    public TextField Help(string text)
    {
        HelpText = text;
        return this;
    }

    public override string? Validate()
    {
        var error = base.Validate();
        // The URL check runs only on non-empty Url fields. An empty optional URL passes, and a
        // required empty one reports the required message.
        if (error is not null || IsEmpty || Kind != FormFieldKind.Url) return error;
        return Uri.TryCreate(Value, UriKind.Absolute, out _) ? null : "Enter an absolute URL.";
    }
}

public sealed class CheckBoxField : FormField
{
    private bool _value;

    public CheckBoxField(string id, string label, bool value) : base(id, label, FormFieldKind.CheckBox)
    {
        _value = value;
    }

    public bool Value { get => _value; set => Set(ref _value, value); }

    /// <summary>
    /// An unchecked box counts as empty, so a required checkbox must be ticked to validate.
    /// </summary>
    public override bool IsEmpty => !Value;

    /// <summary>
    /// Lowercase "true"/"false" is what FormValues.IsChecked parses back.
    /// </summary>
    public override string SerializedValue => Value ? "true" : "false";
}

public sealed record FormChoice(string Value, string Label);

public sealed class ChoiceField : FormField
{
    private IReadOnlyList<FormChoice> _options;
    private string _value;

    public ChoiceField(string id, string label, IReadOnlyList<FormChoice> options, string? value)
        : base(id, label, FormFieldKind.Choice)
    {
        // Copied, so later changes to the caller's list do not alter the offered options.
        _options = options.ToArray();
        // A null value means no selection and is stored as the empty string.
        _value = value ?? string.Empty;
    }

    /// <summary>
    /// Hosts may call <see cref="FormPatch.SetOptions"/> instead of replacing a field manually;
    /// replacing this backing source directly can confuse controls that are already bound to it.
    /// </summary>
    public IReadOnlyList<FormChoice> Options { get => _options; set => Set(ref _options, value.ToArray()); }

    public string Value { get => _value; set => Set(ref _value, value); }

    public override bool IsEmpty => string.IsNullOrEmpty(Value);

    public override string SerializedValue => Value ?? "";

    public ChoiceField Required()
    {
        IsRequired = true;
        return this;
    }

    public override string? Validate()
    {
        var error = base.Validate();
        // An empty selection passes unless required. Otherwise the value must equal some option's
        // Value exactly; a label match is not enough, and new options can strand an old value.
        return error ?? (IsEmpty || Options.Any(option => option.Value == Value) ? null : "Choose one of the available values.");
    }
}

/// <summary>
/// A numeric input that retains text. This avoids forcing hosts into a particular numeric type before
/// a plugin has parsed and validated the value.
/// </summary>
public sealed class NumberField : FormField
{
    private string _value;

    public NumberField(string id, string label, string value = "") : base(id, label, FormFieldKind.Number)
    {
        _value = value;
    }

    public string Value { get => _value; set => Set(ref _value, value); }

    public decimal? Minimum { get; init; }

    public decimal? Maximum { get; init; }

    public bool IntegerOnly { get; init; }

    public override bool IsEmpty => string.IsNullOrWhiteSpace(Value);

    public override string SerializedValue => Value;

    public override string? Validate()
    {
        var error = base.Validate();
        if (error is not null || IsEmpty) return error;
        // Only an optional sign and a '.' decimal point are accepted. "-2.50" parses, but "1,5",
        // "1e3", "1,000" and " 5" all fail, whatever the user's culture.
        if (!decimal.TryParse(Value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
            return "Enter a number using a decimal point.";
        // "3.0" passes because truncating gives 3.0 back; "3.5" fails.
        if (IntegerOnly && decimal.Truncate(number) != number) return "Enter a whole number.";
        // Both bounds are inclusive: with Minimum 1 and Maximum 10, both 1 and 10 are accepted.
        if (Minimum is { } minimum && number < minimum) return $"Enter a value of at least {minimum}.";
        if (Maximum is { } maximum && number > maximum) return $"Enter a value no greater than {maximum}.";
        return null;
    }
}

public sealed class FormText : FormElement
{
    /// <summary>
    /// The text is held in Label, so FormPatch.SetLabel can change it.
    /// </summary>
    public FormText(string id, string text) : base(id, text)
    {
    }
}

public sealed class FormAction : FormElement
{
    public FormAction(string id, string label,
        Func<FormActionContext, CancellationToken, Task<FormPatch>> executeAsync) : base(id, label)
    {
        ExecuteAsync = executeAsync;
        ProgressText = "Working…";
    }

    public Func<FormActionContext, CancellationToken, Task<FormPatch>> ExecuteAsync { get; }

    /// <summary>Whether all declared fields must validate before this action runs.</summary>
    public bool RequiresValidForm { get; init; }

    /// <summary>
    /// Whether the connection credentials should accompany this action. Authentication actions should
    /// enable this; unrelated settings actions usually should not receive connection credentials.
    /// </summary>
    public bool UsesConnectionCredentials { get; init; }

    public string ProgressText { get; init; }
}

/// <summary>
/// Credentials default to null, so actions must handle their absence.
/// </summary>
public sealed record FormActionContext(FormValues Values, IConnectionCredentials? Credentials = null);
