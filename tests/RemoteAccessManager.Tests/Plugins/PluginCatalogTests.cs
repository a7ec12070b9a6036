using Rentalia.PluginApi;

namespace RemoteAccessManager.Tests.Plugins;

public sealed class PluginCatalogTests
{
    private const string Notes = "sample.notes";

    [Fact]
    public async Task DiscoverInstallsBundledPluginsOnceAndDisablesBadManifests()
    {
        using var root = new PluginRoot();
        root.Write("a-upper", PluginRoot.Manifest("Upper"), "");
        root.Write("b-missing", PluginRoot.Manifest("missing"));
        root.Write("c-versioned", PluginRoot.Manifest("versioned",
            """{"module":"connections","kind":"files","id":"s3","title":"S3","requirements":{"context":"none"},"connection":{"writable":false,"versionedWrites":true}}"""), "");
        root.Write("z-duplicate", PluginRoot.Manifest(Notes), "");
        Directory.CreateDirectory(Path.Combine(root.Catalog.PluginsDirectory, "no-manifest"));

        var packages = (await root.Catalog.DiscoverAsync()).ToList();
        var missing = packages[1];
        Assert.Equal(("missing", false), (missing.Id, missing.Enabled));
        Assert.Equal("Missing source: P.cs.", missing.Error);
        packages.Remove(missing);

        Assert.Equal(
            [
                ("Upper", false, "Plugin ID must contain lowercase letters, digits, dots or hyphens."),
                ("versioned", false, "Versioned writes require a writable file connection."),
                (Notes, true, null),
                (Notes, false, $"Duplicate plugin ID: {Notes}."),
            ],
            packages.Select(package => (package.Id, package.Enabled, package.Error)));
        Assert.Equal("Notes", packages[2].FilePanels.Single().Title);

        File.Delete(Path.Combine(root.Catalog.PluginsDirectory, "notes", "NotesPlugin.cs"));
        Assert.Contains("NotesPlugin.cs", (await root.DiscoverAsync(Notes)).Error);
    }

    [Fact]
    public async Task SourcesInMissingFoldersAreMissingAndLinkedSourcesAreRefused()
    {
        using var root = new PluginRoot();
        root.Write("gone", PluginRoot.Manifest("gone", sources: "\"sub/Gone.cs\""));
        root.Write("linked", PluginRoot.Manifest("linked"));
        File.CreateSymbolicLink(Path.Combine(root.Catalog.PluginsDirectory, "linked", "P.cs"), Path.Combine(root.Catalog.PluginsDirectory, "notes", "NotesPlugin.cs"));

        Assert.Equal("Missing source: sub/Gone.cs.", (await root.DiscoverAsync("gone")).Error);
        Assert.Equal("Plugin manifests and sources must be regular files, not symbolic links.", (await root.DiscoverAsync("linked")).Error);
    }

    [Fact]
    public async Task SetEnabledPersistsAndIsHonoured()
    {
        using var root = new PluginRoot();
        var enabledPackage = await root.DiscoverAsync(Notes);
        var raised = 0;
        root.Catalog.EnabledChanged += _ => Task.FromResult(raised++);

        await root.Catalog.SetEnabledAsync(Notes, false);

        Assert.Equal($"[\n  \"{Notes}\"\n]", File.ReadAllText(Path.Combine(root.Directory, "disabled-plugins.json")).ReplaceLineEndings("\n"));
        Assert.False((await root.DiscoverAsync(Notes)).Enabled);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => root.Catalog.LoadAsync(enabledPackage));
        Assert.Equal("This plugin is disabled.", error.Message);

        await root.Catalog.SetEnabledAsync(Notes, true);
        Assert.True((await root.DiscoverAsync(Notes)).Enabled);
        Assert.Equal(2, raised);
    }

    [Fact]
    public async Task LoadCompilesRegistersAndOpensThePanel()
    {
        using var root = new PluginRoot();
        var loaded = await root.Catalog.LoadAsync(await root.DiscoverAsync(Notes));
        var provider = Assert.Single(loaded.FilePanels);
        Assert.Equal(Path.Combine(root.Directory, "plugin-data", Notes), loaded.DataDirectory);

        var target = new PluginTarget("local", "Local", true, "Linux", []);
        await using (var session = await provider.OpenAsync(new PluginContext(target, null!, null!, loaded.DataDirectory), default))
        {
            Assert.Empty((await session.GetSnapshotAsync(default)).Items);
            var actions = session.GetActions(new PanelSelection([]));
            Assert.Equal(["new", "delete"], actions.Select(action => action.Id));

            var created = await session.ExecuteAsync(new PanelActionRequest("new", new PanelSelection([])), default);
            Assert.Equal(new PanelActionResult(true, "note-1.txt"), created);
            var item = Assert.Single((await session.GetSnapshotAsync(default)).Items);
            Assert.Equal("8", item.Values["size"]);

            await session.ExecuteAsync(new PanelActionRequest("delete", new PanelSelection([item.Id])), default);
            Assert.Empty((await session.GetSnapshotAsync(default)).Items);

            await session.ExecuteAsync(new PanelActionRequest("new", new PanelSelection([])), default);
            await session.ExecuteAsync(new PanelActionRequest("new", new PanelSelection([])), default);
            File.WriteAllText(Path.Combine(loaded.DataDirectory, "note-2.txt"), "Kept");
            await session.ExecuteAsync(new PanelActionRequest("delete", new PanelSelection(["note-1.txt"])), default);
            Assert.Equal("note-3.txt", (await session.ExecuteAsync(new PanelActionRequest("new", new PanelSelection([])), default)).SelectedItemId);
            Assert.Equal(["4", "8"], (await session.GetSnapshotAsync(default)).Items.Select(note => note.Values["size"]));
        }

        loaded.Dispose();
        Assert.Empty(loaded.FilePanels);
    }

    [Fact]
    public async Task LoadFailsOnCompileErrorsAndUndeclaredRegistrations()
    {
        using var root = new PluginRoot();
        root.Write("broken", PluginRoot.Manifest("broken"), "class X { int y = }");
        root.Write("mismatch", PluginRoot.Manifest("mismatch"),
            PluginRoot.Source("registry.RegisterFilePanel(new FilePanelProvider(\"other\", \"Other\", (_, _) => Task.FromResult<IFilePanelSession>(null!)));"));

        var compileError = await Assert.ThrowsAsync<InvalidDataException>(async () => await root.Catalog.LoadAsync(await root.DiscoverAsync("broken")));
        Assert.Contains("error CS1525", compileError.Message);
        var mismatch = await Assert.ThrowsAsync<InvalidDataException>(async () => await root.Catalog.LoadAsync(await root.DiscoverAsync("mismatch")));
        Assert.Equal("Registered file panels must match the filemanager/panel extensions declared in plugin.json.", mismatch.Message);
    }
}
