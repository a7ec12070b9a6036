/*
 * Reads and updates a saved task's source snapshot. UpdateAsync takes the earlier snapshot as the
 * expected state, along with nullable YAML source, and returns a snapshot.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface ISavedTaskSourceRepository
{
    Task<SavedTaskSourceSnapshot> ReadAsync(
        string workingDirectory,
        string taskId,
        CancellationToken cancellationToken);

    Task<SavedTaskSourceSnapshot> UpdateAsync(
        string workingDirectory,
        SavedTaskSourceSnapshot expected,
        string? sourceYaml,
        CancellationToken cancellationToken);
}
