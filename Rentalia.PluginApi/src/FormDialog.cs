namespace Rentalia.PluginApi;

/// <summary>
/// Viser et nativt Rentalia-dialogvindue med skjema og knapper.
/// </summary>
public sealed class FormDialog : FormModel
{
    /// <summary>
    /// Opretter et dialogvindue med <paramref name="title"/> som titel og overskrift.
    /// </summary>
    public FormDialog(string title)
    {
        Caption = title;
        // Default until AddCancelButton overrides it.
        CancelLabel = "Cancel";
    }

    /// <summary>
    /// Titel og overskrift i dialogvinduet.
    /// </summary>
    public string Caption { get; }

    /// <summary>
    /// Skiftnavn for fortrydelsesknappen. Brug <see cref="AddCancelButton(string)"/> til at ændre den.
    /// </summary>
    public string CancelLabel { get; private set; }

    /// <summary>
    /// Skiftnavn for bekræftelsesknappen eller <see langword="null"/> hvis dialogen kun kan lukkes.
    /// Brug <see cref="AddSubmitButton(string, Func{CancellationToken, Task{SubmitResult}})"/> til at konfigurere den.
    /// </summary>
    public string? SubmitLabel { get; private set; }

    /// <summary>
    /// Metoden der udføres når dialogen bekræftes, eller <see langword="null"/>
    /// hvis dialogen ikke har en bekræftelsesknap og bare lukker.
    /// </summary>
    public Func<CancellationToken, Task<SubmitResult>>? SubmitAsync { get; private set; }

    /// <summary>
    /// Overskriver fortrydelsesknappens etikett.
    /// </summary>
    public void AddCancelButton(string label) => CancelLabel = label;

    /// <summary>
    /// Konfigurerer bekræftelsesknappen med etiketten <paramref name="label"/> og metoden
    /// <paramref name="submit"/> der udføres når dialogen bekræftes.
    /// </summary>
    public void AddSubmitButton(string label, Func<CancellationToken, Task<SubmitResult>> submit)
    {
        // Label and callback are always set together, so SubmitLabel is non-null exactly when
        // SubmitAsync is. Calling again replaces both.
        SubmitLabel = label;
        SubmitAsync = submit;
    }

    /// <summary>
    /// Bekræfter dialogen. Validerer felterne; afvises ved fejl, og udfører ellers
    /// <see cref="SubmitAsync"/>.
    /// </summary>
    public async Task<SubmitResult> TrySubmitAsync(CancellationToken cancellationToken)
    {
        // A failed validation result is returned unchanged, and SubmitAsync never runs.
        var validation = await ValidateValuesAsync(cancellationToken);
        if (!validation.Succeeded)
            return validation;

        // Validation may take time, so cancellation is checked again before submitting; a cancel
        // requested meanwhile throws instead of running SubmitAsync.
        cancellationToken.ThrowIfCancellationRequested();
        // Without a submit button the dialog only closes, so confirming counts as success.
        return SubmitAsync is not null
            ? await SubmitAsync(cancellationToken)
            : SubmitResult.Success();
    }
}
