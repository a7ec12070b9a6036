namespace Rentalia.PluginApi;

/// <summary>
/// Beskriver plugin-kontekster, kapabiliteter og operativsystemer der skal være
/// tilgængelige for at pluginen kan køres.
/// </summary>
public sealed record PluginRequirements
{
    /// <summary>
    /// Den plugin-kontekst pluginen kræver.
    /// </summary>
    public string Context { get; init; } = "";

    /// <summary>
    /// Kapabiliteter der <b>skal</b> findes i <see cref="PluginTarget.Capabilities"/>.
    /// </summary>
    public string[] Requires { get; init; } = [];

    /// <summary>
    /// Kapabiliteter pluginen kan bruge, men som ikke kræves.
    /// Brug <see cref="Requires"/> til strikte krav.
    /// </summary>
    public string[] Optional { get; init; } = [];

    /// <summary>
    /// Operativsystemnavne pluginen understøtter, f.eks. <c>windows</c>, <c>linux</c>
    /// eller <c>macos</c>. Sammenholdes med <see cref="PluginTarget.OperatingSystem"/>.
    /// </summary>
    public string[] OperatingSystems { get; init; } = [];
}

/// <summary>
/// En plugins tilgængelighed for den aktive runtime-kontekst.
/// </summary>
public sealed record PluginAvailability(
    PluginAvailabilityState State,
    string? Reason = null)
{
    /// <summary>
    /// Returnerer tilgængelighed som normal.
    /// </summary>
    public static PluginAvailability Available { get; } = new(PluginAvailabilityState.Available);

    /// <summary>
    /// Om pluginen kan aktiveres — false når <see cref="State"/> er
    /// <see cref="PluginAvailabilityState.Unavailable"/>.
    /// </summary>
    public bool CanOpen => State != PluginAvailabilityState.Unavailable;
}
