/*
 * Defines asynchronous, cancellable operations that change files on a connection: creating
 * directories, renaming, deleting and writing content.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Rentalia.PluginApi;

public interface IWritableConnectionFiles
{
    Task CreateDirectoryAsync(string path, CancellationToken cancellationToken);

    Task RenameAsync(string source, string destination, CancellationToken cancellationToken);

    Task DeleteAsync(string path, bool recursive, CancellationToken cancellationToken);

    /// <summary>
    /// Content arrives as an asynchronous sequence of byte chunks, and the overwrite flag is passed
    /// on; what the returned long means is left to implementations.
    /// </summary>
    Task<long> WriteAsync(
        string path,
        IAsyncEnumerable<ReadOnlyMemory<byte>> chunks,
        bool overwrite,
        CancellationToken cancellationToken);
}
