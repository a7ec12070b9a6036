/*
 * Defines a tree of form elements, snapshots of their values, deferred UI changes, and the
 * validation run for a whole form. FormSection holds ordered children and walks them depth-first.
 * FormValues copies each field's serialized value by Id at the moment it is built. FormPatch only
 * queues changes until Apply is called. FormModel.ValidateValuesAsync checks the definition,
 * re-evaluates conditions, validates visible and enabled fields in order, and only then calls the
 * plugin's own ValidateAsync.
 */
using System.Collections.ObjectModel;

namespace Rentalia.PluginApi;

/// <summary>
/// An ordered container of declared form controls. Stable <see cref="FormElement.Id"/> values are the
/// contract between a plugin and a host; labels and captions may change without invalidating values.
/// </summary>
public class FormSection : FormElement
{
    /// <summary>
    /// Children are kept in insertion order, which is the order they are validated in. Add does not
    /// reject duplicate Ids; ValidateDefinition does.
    /// </summary>
    private readonly List<FormElement> _elements = [];

    /// <summary>
    /// A null title becomes an empty label, so Label is never null for sections built here.
    /// </summary>
    public FormSection(string id = "root", string? title = null) : base(id, title ?? "")
    {
    }

    public IReadOnlyList<FormElement> Elements => _elements.AsReadOnly();

    /// <summary>
    /// Pre-order walk that is recomputed on each enumeration: for root [A, S[B]] it yields A, S, B.
    /// The section itself is not included, so callers that need it prepend it.
    /// </summary>
    public IEnumerable<FormElement> Descendants
        => _elements.SelectMany<FormElement, FormElement>(element => element is FormSection section
            ? [element, .. section.Descendants]
            : [element]);

    /// <summary>
    /// Includes fields in nested sections whether or not they are visible or enabled.
    /// </summary>
    public IEnumerable<FormField> Fields => Descendants.OfType<FormField>();

    public FormSection AddSection(string id, string title) => Add(new FormSection(id, title));

    public TextField AddText(string id, string label, string value = "")
        => Add(new TextField(id, label, value, FormFieldKind.Text));

    public TextField AddPassword(string id, string label, string value = "")
        => Add(new TextField(id, label, value, FormFieldKind.Password));

    public TextField AddUrl(string id, string label, string value = "")
        => Add(new TextField(id, label, value, FormFieldKind.Url));

    public TextField AddPath(string id, string label, string value = "")
        => Add(new TextField(id, label, value, FormFieldKind.Path));

    public CheckBoxField AddCheckbox(string id, string label, bool value = false)
        => Add(new CheckBoxField(id, label, value));

    /// <summary>
    /// Each string serves as both value and label, so "EUR" becomes FormChoice("EUR", "EUR").
    /// </summary>
    public ChoiceField AddChoice(string id, string label, IReadOnlyList<string> options, string? value = null)
        => AddChoice(id, label, options.Select(option => new FormChoice(option, option)).ToArray(), value);

    public ChoiceField AddChoice(string id, string label, IReadOnlyList<FormChoice> options, string? value = null)
        => Add(new ChoiceField(id, label, options, value));

    public FormText AddInfo(string id, string text) => Add(new FormText(id, text));

    public FormAction AddAction(string id, string label,
        Func<FormActionContext, CancellationToken, Task<FormPatch>> executeAsync)
        => Add(new FormAction(id, label, executeAsync));

    /// <summary>
    /// Returns the same instance as its concrete type so callers can chain calls such as Required()
    /// on the new field.
    /// </summary>
    public T Add<T>(T element) where T : FormElement
    {
        _elements.Add(element);
        return element;
    }
}

public sealed class FormValues
{
    private readonly IReadOnlyDictionary<string, string> _values;

    public FormValues(IEnumerable<FormField> fields)
    {
        // Values are read once here, so later edits to the fields are not seen. Two fields with
        // the same Id make ToDictionary throw an ArgumentException.
        _values = fields.ToDictionary(field => field.Id, field => field.SerializedValue, StringComparer.Ordinal);
    }

    /// <summary>
    /// An Id with no field throws KeyNotFoundException rather than returning null.
    /// </summary>
    public string this[string id] => _values[id];

    /// <summary>
    /// Only a value that parses as a boolean true counts: "true" or "True" gives true, while "yes"
    /// or an empty string gives false.
    /// </summary>
    public bool IsChecked(string id) => bool.TryParse(this[id], out var value) && value;

    /// <summary>A defensive snapshot suitable for crossing into plugin-owned code.</summary>
    public IReadOnlyDictionary<string, string> AsSettings()
        => new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(_values, StringComparer.Ordinal));
}

/// <summary>
/// Partial UI changes returned by asynchronous form actions. A patch is presentation-agnostic: a host
/// decides which control type each field maps to, while the core keeps values and options coherent.
/// </summary>
public sealed class FormPatch
{
    /// <summary>
    /// Each update is a closure over a field, run later by Apply, so building a patch changes
    /// nothing.
    /// </summary>
    private readonly List<Action> _updates = [];

    public string? Message { get; init; }

    public FormPatch SetValue(TextField field, string value) => Add(() => field.Value = value);
    public FormPatch SetValue(CheckBoxField field, bool value) => Add(() => field.Value = value);
    public FormPatch SetValue(ChoiceField field, string value) => Add(() => field.Value = value);
    public FormPatch SetValue(NumberField field, string value) => Add(() => field.Value = value);

    public FormPatch SetOptions(ChoiceField field, IReadOnlyList<FormChoice> choices)
    {
        // The choices are copied now, so changes the caller makes to its list after this call do
        // not reach the field.
        var snapshot = choices.ToArray();
        return Add(() => field.Options = snapshot);
    }

    public FormPatch SetLabel(FormElement element, string label) => Add(() => element.Label = label);
    public FormPatch SetVisible(FormElement element, bool visible) => Add(() => element.IsVisible = visible);
    public FormPatch SetEnabled(FormElement element, bool enabled) => Add(() => element.IsEnabled = enabled);
    public FormPatch SetRequired(FormField field, bool required) => Add(() => field.IsRequired = required);

    public void Apply()
    {
        // Updates run in the order they were added, so a later update to the same property wins.
        // Each setter raises PropertyChanged only when the value actually changes.
        foreach (var update in _updates) update();
    }

    private FormPatch Add(Action update)
    {
        _updates.Add(update);
        return this;
    }
}

/// <summary>
/// FieldId is set only through Invalid, which lets a host point the message at one field.
/// </summary>
public sealed record SubmitResult(bool Succeeded, string? Error = null, string? FieldId = null)
{
    public static SubmitResult Success() => new(true);
    public static SubmitResult Invalid(FormField field, string message) => new(false, message, field.Id);
    public static SubmitResult Failed(string message) => new(false, message);
}

public class FormModel : FormSection
{
    public string Description { get; set; }

    public Func<string, FormValues, CancellationToken, Task<FormPatch>>? ValueChangedAsync { get; set; }

    /// <summary>
    /// Optional plugin-specific validation that needs entered values, such as testing a connection string.
    /// Generic required/enabled checks are handled before this runs.
    /// </summary>
    public Func<FormValues, CancellationToken, Task<SubmitResult>>? ValidateAsync { get; set; }

    /// <summary>Verifies component identifiers and authoring mistakes that cannot be change-validated.</summary>
    public virtual void ValidateDefinition()
    {
        // The form itself is included, so a child whose Id equals the form's default "root" counts
        // as a duplicate.
        var elements = Descendants.Prepend(this).ToArray();
        if (elements.Any(element => string.IsNullOrWhiteSpace(element.Id)) ||
            elements.Select(element => element.Id).Distinct(StringComparer.Ordinal).Count() != elements.Length)
        {
            throw new InvalidOperationException("Form element IDs must be nonempty and unique across sections.");
        }

        // Derived sections such as this FormModel pass the FormSection test. Any other element
        // type is rejected.
        if (elements.Any(element => element is not FormSection and not TextField and not CheckBoxField
            and not ChoiceField and not NumberField and not FormText and not FormAction))
        {
            throw new InvalidOperationException("This form contains an unsupported element type.");
        }

        // The TextField constructor accepts any kind, so only these four are allowed here.
        if (Fields.OfType<TextField>().Any(field => field.Kind is
            not (FormFieldKind.Text or FormFieldKind.Password or FormFieldKind.Url or FormFieldKind.Path)))
        {
            throw new InvalidOperationException("Unsupported text input kind.");
        }

        foreach (var choice in Fields.OfType<ChoiceField>())
        {
            // Uniqueness is checked on Value with ordinal comparison. Labels may repeat.
            if (choice.Options.Select(option => option.Value).Distinct(StringComparer.Ordinal).Count()
                != choice.Options.Count)
            {
                throw new InvalidOperationException("Choice values must be unique.");
            }
        }
    }

    /// <summary>Applies declarative enabled/visible conditions after a context change.</summary>
    public virtual void RefreshConditions()
    {
        // Conditions are evaluated in pre-order and applied immediately, starting with the form
        // itself.
        foreach (var element in Descendants.Prepend(this))
        {
            if (element.Visibility is { } isVisible) element.IsVisible = isVisible();
            if (element.Availability is { } isEnabled) element.IsEnabled = isEnabled();
            // A requirement condition overwrites any IsRequired set earlier, for example by
            // Required().
            if (element is FormField field && field.Requirement is { } isRequired) field.IsRequired = isRequired();
        }
    }

    public async Task<SubmitResult> ValidateValuesAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked before any work. A bad definition throws instead of returning a
        // failed result.
        cancellationToken.ThrowIfCancellationRequested();
        ValidateDefinition();
        // Conditions are refreshed before validation so that required, visible and enabled flags
        // reflect the current values.
        RefreshConditions();

        if (ValidateSection(this) is { } invalid) return invalid;
        // The plugin check runs only after every generic check passes. It receives values from all
        // fields, hidden and disabled ones included.
        return ValidateAsync is null ? SubmitResult.Success() : await ValidateAsync(new FormValues(Fields), cancellationToken);
    }

    private static SubmitResult? ValidateSection(FormSection section)
    {
        // A hidden or disabled section skips its whole subtree, even children that are themselves
        // visible.
        if (!section.IsVisible || !section.IsEnabled) return null;
        foreach (var element in section.Elements.Where(element => element.IsVisible && element.IsEnabled))
        {
            // The first failure found in element order is returned. A valid child section falls
            // through to the next element.
            if (element is FormSection child && ValidateSection(child) is { } invalidChild) return invalidChild;
            if (element is FormField field && field.Validate() is { } message) return SubmitResult.Invalid(field, message);
        }
        return null;
    }
}

/// <summary>
/// A form whose values identify an external service.
/// </summary>
public sealed class ConnectionForm : FormModel
{
    private Func<bool>? _credentialsCondition;
    /// <summary>
    /// Credentials are used by default until a condition says otherwise.
    /// </summary>
    private bool _usesCredentials = true;

    public bool UsesCredentials { get => _usesCredentials; private set => Set(ref _usesCredentials, value); }

    public void UseCredentialsWhen(Func<bool> condition) => _credentialsCondition = condition;

    public override void RefreshConditions()
    {
        base.RefreshConditions();
        // Evaluated after the base refresh, so the condition sees updated element states. With no
        // condition the value returns to true.
        UsesCredentials = _credentialsCondition?.Invoke() ?? true;
    }

    public override void ValidateDefinition()
    {
        // The base checks run first, then any password field throws, including hidden or disabled
        // ones.
        base.ValidateDefinition();
        // Connection form values can be persisted and shown through the settings UI, so secrets need
        // the host to manage protected credentials rather than ordinary parameter storage.
        if (Fields.Any(field => field.Kind == FormFieldKind.Password))
            throw new InvalidOperationException("Connection forms must use Rentalia's credential editor for secrets.");
    }
}
