/*
 * Contract that asynchronously saves workspace state for a working directory.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IWorkspaceStateWriter
{
    Task UpdateWorkspaceStateAsync(string workingDirectory, WorkspaceState workspaceState, CancellationToken cancellationToken);
}
