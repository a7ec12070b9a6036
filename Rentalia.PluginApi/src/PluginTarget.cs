namespace Rentalia.PluginApi;

/// <summary>
/// Beskriver den runtime-kontekst en plugin aktiveres under.
/// </summary>
/// <param name="Id">Identifikator for runtime-konteksten.</param>
/// <param name="Name">Visningsnavn for konteksten.</param>
/// <param name="IsLocal">Om konteksten bruger det lokale filsystem direkte.</param>
/// <param name="OperatingSystem">Kontekstens operativsystem, f.eks. <c>windows</c>, <c>linux</c> eller <c>macos</c>.</param>
/// <param name="Capabilities">Kapabiliteter der er tilgængelige i denne kontekst.</param>
/// <param name="UnavailableReason">Forklaring når konteksten ikke er tilgængelig.
/// Står <see langword="null"/> ved normal tilgængelighed.</param>
public sealed record PluginTarget(
    string Id,
    string Name,
    bool IsLocal,
    string OperatingSystem,
    IReadOnlyList<string> Capabilities,
    string? UnavailableReason = null);
