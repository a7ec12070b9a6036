/*
 * Groups the vault options, an optional workspace state, and the lists of connections and saved
 * tasks; every part except the workspace state starts non-null.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Models;

public sealed class AppConfiguration
{
    public VaultOptions Vault { get; set; } = new();

    public WorkspaceState? WorkspaceState { get; set; }

    public List<ConnectionDefinition> Connections { get; set; } = new();

    public List<SavedTaskDefinition> Tasks { get; set; } = new();
}
