/*
 * Saved layout state: an optional files workspace, per-stage files workspace states, and per-stage
 * remote terminal states.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class WorkspaceState
{
    public FilesWorkspaceState? FilesWorkspace { get; set; }

    public List<FilesWorkspaceStageState> FilesWorkspaceStages { get; set; } = new();

    public List<RemoteTerminalStageState> RemoteTerminalStages { get; set; } = new();
}

public sealed class RemoteTerminalStageState
{
    public string StageId { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public bool IsDetached { get; set; }

    public string? SelectedTargetKey { get; set; }

    /// <summary>
    /// Position and size stay null when they were not recorded, which is distinct from zero.
    /// </summary>
    public int? PositionX { get; set; }

    public int? PositionY { get; set; }

    public double? Width { get; set; }

    public double? Height { get; set; }
}
