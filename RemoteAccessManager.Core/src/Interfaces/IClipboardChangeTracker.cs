/*
 * Contract for reading a clipboard change version as a nullable long, so it can report no value.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface IClipboardChangeTracker
{
    ValueTask<long?> TryGetChangeVersionAsync(CancellationToken cancellationToken);
}
