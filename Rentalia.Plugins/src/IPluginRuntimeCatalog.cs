/*
 * Declares how plugin runtime state is refreshed and how a package's runtime error, possibly null,
 * is looked up.
 */
namespace Rentalia.Plugins;

public interface IPluginRuntimeCatalog
{
    Task RefreshAsync(CancellationToken cancellationToken = default);

    string? GetRuntimeError(string packageId);
}
