using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rentalia.PluginApi;

namespace Sample.Notes;

public sealed class NotesPlugin : IRentaliaPlugin
{
    public void Register(IPluginRegistry registry) =>
        registry.RegisterFilePanel(new FilePanelProvider(
            "notes",
            "Notes",
            (context, _) => Task.FromResult<IFilePanelSession>(new NotesSession(context.DataDirectory))));
}

internal sealed class NotesSession(string directory) : IFilePanelSession
{
    public Task<PanelSnapshot> GetSnapshotAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new PanelSnapshot(
            "Notes",
            directory,
            [new PanelColumn("name", "Name"), new PanelColumn("size", "Size", 80)],
            Directory.GetFiles(directory).Order().Select(path => new PanelItem(
                Path.GetFileName(path),
                new Dictionary<string, string>
                {
                    ["name"] = Path.GetFileName(path),
                    ["size"] = new FileInfo(path).Length.ToString(),
                })).ToArray()));

    public IReadOnlyList<PanelAction> GetActions(PanelSelection selection) =>
    [
        new PanelAction("new", "New note", PanelActionKind.Create, ModifiesTarget: true),
        new PanelAction("delete", "Delete", PanelActionKind.Delete, MinimumSelection: 1, ModifiesTarget: true),
    ];

    public async Task<PanelActionResult> ExecuteAsync(PanelActionRequest request, CancellationToken cancellationToken)
    {
        if (request.ActionId == "new")
        {
            var number = Directory.GetFiles(directory).Length + 1;
            while (File.Exists(Path.Combine(directory, $"note-{number}.txt")))
            {
                number++;
            }

            var name = $"note-{number}.txt";
            await File.WriteAllTextAsync(Path.Combine(directory, name), "New note", cancellationToken);
            return new PanelActionResult(Refresh: true, SelectedItemId: name);
        }

        foreach (var id in request.Selection.ItemIds)
        {
            File.Delete(Path.Combine(directory, Path.GetFileName(id)));
        }

        return new PanelActionResult(Refresh: true);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
