/*
 * Contract for getting and setting clipboard file references. IsAvailable reports support, and the
 * Try-style results report whether each operation succeeded.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IClipboardFileService
{
    bool IsAvailable { get; }

    Task<IReadOnlyList<ClipboardFileReference>> TryGetFilesAsync(CancellationToken cancellationToken);

    Task<bool> TrySetFilesAsync(IReadOnlyList<ClipboardFileReference> files, CancellationToken cancellationToken);
}
