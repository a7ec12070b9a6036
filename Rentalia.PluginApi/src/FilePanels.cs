using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Rentalia.PluginApi;

/// <summary>One declared PanelColumn.</summary>
public sealed record PanelColumn(string Id, string Title, double Width = 160);

/// <summary>One PanelItem returned by a plugin.</summary>
public sealed record PanelItem(string Id, IReadOnlyDictionary<string, string> Values, bool IsAvailable = true);

/// <summary>Plugin-owned panel snapshot.</summary>
public sealed record PanelSnapshot(string Title, string Location, IReadOnlyList<PanelColumn> Columns, IReadOnlyList<PanelItem> Items, string? Status = null);

/// <summary>Selected PanelItem ids for actions.</summary>
public sealed record PanelSelection(IReadOnlyList<string> ItemIds);

/// <summary>One declared PanelAction exposed by a plugin.</summary>
public sealed record PanelAction(
    string Id,
    string Title,
    PanelActionKind Kind = PanelActionKind.Custom,
    int MinimumSelection = 0,
    int MaximumSelection = int.MaxValue,
    string? UnavailableReason = null,
    bool ModifiesTarget = false)
{
    /// <summary>
    /// A fixed UnavailableReason wins over the selection checks; null means the action is
    /// available. The minimum is checked before the maximum, so with MinimumSelection 1 and nothing
    /// selected the text is "Select at least 1 item(s)." The defaults of 0 and int.MaxValue accept
    /// any count.
    /// </summary>
    public string? GetUnavailableReason(PanelSelection selection) => UnavailableReason ??
        (selection.ItemIds.Count < MinimumSelection ? $"Select at least {MinimumSelection} item(s)." :
         selection.ItemIds.Count > MaximumSelection ? $"Select at most {MaximumSelection} item(s)." : null);
}

/// <summary>Host request to execute a declared PanelAction.</summary>
public sealed record PanelActionRequest(string ActionId, PanelSelection Selection);

/// <summary>Plugin action result.</summary>
public sealed record PanelActionResult(bool Refresh = false, string? SelectedItemId = null);

/// <summary>Declared field kind for plugin forms.</summary>
public enum FormFieldKind { Text, Password, CheckBox, Choice, Number, Path, Url }

/// <summary>Plugin file panel session: snapshot, available actions and action execution.</summary>
public interface IFilePanelSession : IAsyncDisposable {
    Task<PanelSnapshot> GetSnapshotAsync(CancellationToken cancellationToken);
    /// <summary>
    /// This is synchronous and takes the current selection, so the action list can change as the
    /// selection changes.
    /// </summary>
    IReadOnlyList<PanelAction> GetActions(PanelSelection selection);
    /// <summary>
    /// The request names an action by ActionId; the result can ask the host to refresh and select
    /// an item.
    /// </summary>
    Task<PanelActionResult> ExecuteAsync(PanelActionRequest request, CancellationToken cancellationToken);
}
