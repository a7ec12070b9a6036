using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Rentalia.PluginApi;

/// <summary>Resolves host-owned connection credentials.</summary>
public interface IConnectionCredentials {
    Task<ConnectionCredentials> ResolveAsync(CancellationToken cancellationToken);
}

/// <summary>Read capabilities for one selected file-connection profile.</summary>
public interface IConnectionFiles : System.IAsyncDisposable {
    /// <summary>
    /// Callers own the returned IConnectionFiles and dispose it asynchronously.
    /// </summary>
    Task<IReadOnlyList<ConnectionFileEntry>> ListAsync(string path, CancellationToken cancellationToken);
    Task<ConnectionFileEntry> StatAsync(string path, CancellationToken cancellationToken);
    /// <summary>
    /// Bytes go to onChunk and are not returned; maxBytes is nullable here, unlike the versioned
    /// read.
    /// </summary>
    Task ReadAsync(
        string path,
        long offset,
        System.Func<System.ReadOnlyMemory<byte>, CancellationToken, ValueTask> onChunk,
        long? maxBytes,
        CancellationToken cancellationToken);
}

/// <summary>Typed host registry for plugin providers.</summary>
public interface IPluginRegistry {
    void RegisterFilePanel(FilePanelProvider provider);
    void RegisterFileConnection(FileConnectionProvider provider);
}

/// <summary>Entry point implemented by each plugin assembly.</summary>
public interface IRentaliaPlugin {
    /// <summary>
    /// Each plugin adds its providers only through the typed registry methods.
    /// </summary>
    void Register(IPluginRegistry registry);
}
