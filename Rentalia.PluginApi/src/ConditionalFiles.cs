using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Rentalia.PluginApi;

/// <summary>
/// Optional extension for an IConnectionFiles implementation that exposes provider-owned versions.
/// </summary>
public interface IVersionedConnectionFiles {
    /// <summary>
    /// Unlike IConnectionFiles.ReadAsync, this read takes no offset and maxBytes is required.
    /// </summary>
    Task<string> ReadVersionedAsync(
        string path,
        System.Func<System.ReadOnlyMemory<byte>, CancellationToken, ValueTask> onChunk,
        long maxBytes,
        CancellationToken cancellationToken);

    /// <summary>
    /// Create or replace one complete provider-owned file.
    /// </summary>
    Task<ConnectionFileWriteResult> WriteConditionallyAsync(
        string path,
        IAsyncEnumerable<ReadOnlyMemory<byte>> chunks,
        ConnectionFileWriteCondition condition,
        CancellationToken cancellationToken);

    /// <summary>
    /// The delete is tied to expectedVersion rather than only to the path.
    /// </summary>
    Task DeleteConditionallyAsync(string path, string expectedVersion, CancellationToken cancellationToken);
}

/// <summary>Optional provider-native copy fast path.</summary>
public interface ICopyingConnectionFiles {
    /// <summary>
    /// overwrite decides whether an existing destination may be replaced.
    /// </summary>
    Task<long> CopyAsync(string source, string destination, bool overwrite, CancellationToken cancellationToken);
}
