/*
 * State of a files workspace stage, which may be detached and carry an optional position and size.
 * Null values mean unset, and the nested workspace may be absent.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class FilesWorkspaceStageState
{
    public string StageId { get; set; } = string.Empty;

    public bool IsDetached { get; set; }

    public string Title { get; set; } = string.Empty;

    public int? PositionX { get; set; }

    public int? PositionY { get; set; }

    public double? Width { get; set; }

    public double? Height { get; set; }

    public FilesWorkspaceState? FilesWorkspace { get; set; }
}
