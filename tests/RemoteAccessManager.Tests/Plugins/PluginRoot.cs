using Rentalia.Plugins;

namespace RemoteAccessManager.Tests.Plugins;

/// <summary>A temporary catalog root whose bundled plugin is the examples' sample "notes" panel.</summary>
internal sealed class PluginRoot : IDisposable
{
    public const string Panel = """{"module":"filemanager","kind":"panel","id":"p","title":"P","requirements":{"context":"none"}}""";

    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("rentalia-plugins-").FullName;

    public PluginCatalog Catalog { get; }

    public PluginRoot() => Catalog = new PluginCatalog(Directory, Path.Combine(AppContext.BaseDirectory, "bundled-plugins"));

    public static string Manifest(string id, string extensions = Panel, string sources = "\"P.cs\"") =>
        $$"""{"id":"{{id}}","name":"N","version":"1","apiVersion":1,"entryPoint":"T.P","sources":[{{sources}}],"extensions":[{{extensions}}]}""";

    public static string Source(string register) =>
        "using System.Threading.Tasks; using Rentalia.PluginApi; namespace T; public sealed class P : IRentaliaPlugin { public void Register(IPluginRegistry registry) { " + register + " } }";

    public void Write(string folder, string manifest, string? source = null)
    {
        var path = System.IO.Directory.CreateDirectory(Path.Combine(Catalog.PluginsDirectory, folder)).FullName;
        File.WriteAllText(Path.Combine(path, "plugin.json"), manifest);
        if (source is not null) File.WriteAllText(Path.Combine(path, "P.cs"), source);
    }

    public async Task<PluginPackage> DiscoverAsync(string id) => (await Catalog.DiscoverAsync()).First(package => package.Id == id);

    public void Dispose() => System.IO.Directory.Delete(Directory, recursive: true);
}
