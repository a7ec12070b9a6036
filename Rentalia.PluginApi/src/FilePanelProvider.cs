namespace Rentalia.PluginApi;

/// <summary>
/// Beskriver en filpanelplugin.
/// <para>
/// <paramref name="OpenAsync"/> skal oprette og returnere en åben
/// <see cref="IFilePanelSession"/>.
/// </para>
/// </summary>
public sealed record FilePanelProvider(
    string Id,
    string Title,
    Func<PluginContext, CancellationToken, Task<IFilePanelSession>> OpenAsync,
    Func<PluginContext, CancellationToken, Task<PluginAvailability>>? CheckAvailabilityAsync = null);
