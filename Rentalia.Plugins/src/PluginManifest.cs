using System.Security.Cryptography;
using System.Text.Json;

namespace Rentalia.Plugins;

public sealed record PluginManifest
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public int ApiVersion { get; init; }
    public string EntryPoint { get; init; } = "";
    public PluginExtension[] Extensions { get; init; } = [];
    public string[] Sources { get; init; } = [];
    public string? Description { get; init; }
}

public sealed record PluginExtension(
    string Module,
    string Kind,
    string Id,
    string Title,
    Rentalia.PluginApi.PluginRequirements Requirements,
    Rentalia.PluginApi.FileConnectionDefinition? Connection = null)
{
    public bool IsFileManagerPanel => Module == "filemanager" && Kind == "panel";
    public bool IsFileConnection => Module == "connections" && Kind == "files";
}

public sealed record PluginPackage(
    string Directory,
    PluginManifest? Manifest,
    bool Enabled,
    string? Error)
{
    public string Id => Manifest?.Id ?? Path.GetFileName(Directory);
    public string Name => Manifest?.Name ?? Path.GetFileName(Directory);
    public IReadOnlyList<PluginExtension> FilePanels => Manifest?.Extensions?.Where(extension => extension?.IsFileManagerPanel == true).ToArray()
                                                        ?? Array.Empty<PluginExtension>();
}
