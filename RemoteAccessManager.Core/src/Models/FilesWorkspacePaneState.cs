/*
 * Serializable state of one files pane: selected and plugin target tab ids, a view mode defaulting
 * to Details, a connected-only filter, and the tabs.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class FilesWorkspacePaneState
{
    public string? SelectedTabId { get; set; }

    public string? PluginTargetTabId { get; set; }

    public string ViewMode { get; set; } = "Details";

    public bool ShowConnectedTabsOnly { get; set; }

    public List<FilesWorkspaceTabState> Tabs { get; set; } = new();
}
