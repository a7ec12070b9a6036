using Rentalia.PluginApi;
using Rentalia.Plugins;

namespace RemoteAccessManager.Examples;

public static class PluginsExample
{
    public static async Task RunAsync()
    {
        var root = Directory.CreateTempSubdirectory("rentalia-plugins-").FullName;
        try
        {
            var catalog = new PluginCatalog(root, Path.Combine(AppContext.BaseDirectory, "bundled-plugins"));
            var package = (await catalog.DiscoverAsync()).Single();
            Console.WriteLine($"Discovered {package.Id} {package.Manifest!.Version} (enabled: {package.Enabled})");

            using var loaded = await catalog.LoadAsync(package);
            var provider = loaded.FilePanels.Single();
            var target = new PluginTarget("local", "This computer", true, "Linux", [PluginCapabilities.ReadFiles]);
            // The host application supplies file access and dialogs; the sample panel uses neither.
            var context = new PluginContext(target, null!, null!, loaded.DataDirectory);
            await using var session = await provider.OpenAsync(context, CancellationToken.None);

            var result = await session.ExecuteAsync(new PanelActionRequest("new", new PanelSelection([])), CancellationToken.None);
            var snapshot = await session.GetSnapshotAsync(CancellationToken.None);
            Console.WriteLine($"Panel '{provider.Title}' after 'new' (selected {result.SelectedItemId}):");
            Console.WriteLine("  " + string.Join(" | ", snapshot.Columns.Select(column => column.Title)));
            foreach (var item in snapshot.Items)
            {
                Console.WriteLine("  " + string.Join(" | ", snapshot.Columns.Select(column => item.Values[column.Id])));
            }

            Console.WriteLine("Actions: " + string.Join(", ", session.GetActions(new PanelSelection([])).Select(action =>
                action.Title + (action.GetUnavailableReason(new PanelSelection([])) is { } reason ? $" ({reason})" : ""))));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
