/*
 * Holds the panel providers, connection providers and data directory obtained from one assembly
 * load context, and releases them on disposal. Dispose clears both provider lists before asking
 * that context to unload.
 */
using System.Runtime.Loader;
using Rentalia.PluginApi;

namespace Rentalia.Plugins;

public sealed class LoadedPlugin : IDisposable
{
    private readonly AssemblyLoadContext? _loadContext;
    private bool _disposed;

    public LoadedPlugin(AssemblyLoadContext context, IReadOnlyList<FilePanelProvider> providers, string dataDirectory,
        IReadOnlyList<FileConnectionProvider> connections)
    {
        _loadContext = context;
        FilePanels = providers;
        DataDirectory = dataDirectory;
        FileConnections = connections;
    }

    public IReadOnlyList<FilePanelProvider> FilePanels { get; private set; }

    public string DataDirectory { get; }

    public IReadOnlyList<FileConnectionProvider> FileConnections { get; private set; }

    public void Dispose()
    {
        // Repeated calls return here, so the lists are cleared and Unload is requested at most
        // once per instance.
        if (_disposed) return;

        _disposed = true;
        // Swapping in empty arrays drops this object's references to the provider instances before
        // unloading, and callers reading the properties afterwards get empty lists rather than
        // null.
        FilePanels = Array.Empty<FilePanelProvider>();
        FileConnections = Array.Empty<FileConnectionProvider>();
        _loadContext!.Unload();
    }
}
