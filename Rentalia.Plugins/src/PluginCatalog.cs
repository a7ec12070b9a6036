using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Rentalia.PluginApi;

namespace Rentalia.Plugins;

public sealed class PluginCatalog
{
	public const int ApiVersion = 1;
	private readonly SemaphoreSlim _gate = new(1, 1);
	private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
	public string RootDirectory { get; }
	public string PluginsDirectory => Path.Combine(RootDirectory, "plugins");
	public string? BundledDirectory { get; }

	public event Func<CancellationToken, Task>? EnabledChanged;

	public PluginCatalog(string rootDirectory, string? bundledDirectory = null)
	{
		RootDirectory = Path.GetFullPath(rootDirectory);
		BundledDirectory = bundledDirectory;
	}

	public static PluginCatalog CreateDefault()
	{
		var root = Environment.GetEnvironmentVariable("RENTALIA_CONFIG_DIR");
		if (string.IsNullOrWhiteSpace(root))
		{
			var configRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			if (string.IsNullOrWhiteSpace(configRoot)) configRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
			root = Path.Combine(configRoot, "Rentalia");
		}
		else if (root.StartsWith("~/", StringComparison.Ordinal))
		{
			root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), root[2..]);
		}

		return new(root, Path.Combine(AppContext.BaseDirectory, "bundled-plugins"));
	}

	public async Task<IReadOnlyList<PluginPackage>> DiscoverAsync(CancellationToken cancellationToken = default)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			Directory.CreateDirectory(PluginsDirectory);
			InstallBundled();
			var disabled = await ReadDisabledAsync(cancellationToken);
			var packages = new List<PluginPackage>();
			var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var directory in Directory.EnumerateDirectories(PluginsDirectory).Order(StringComparer.Ordinal))
			{
				var manifestPath = Path.Combine(directory, "plugin.json");
				if (!File.Exists(manifestPath)) continue;
				PluginManifest? manifest = null;
				try
				{
					RejectLink(directory);
					RejectLink(manifestPath);
					manifest = JsonSerializer.Deserialize<PluginManifest>(await File.ReadAllTextAsync(manifestPath, cancellationToken), Json) ?? throw new InvalidDataException("Empty plugin manifest.");
					ValidateManifest(manifest);
					if (!ids.Add(manifest.Id)) throw new InvalidDataException($"Duplicate plugin ID: {manifest.Id}.");
					foreach (var source in manifest.Sources) SourcePath(directory, source);
					packages.Add(new(directory, manifest, !disabled.Contains(manifest.Id), null));
				}
				catch (Exception ex) when (ex is not OperationCanceledException)
				{
					packages.Add(new(directory, manifest, false, ex.Message));
				}
			}
			return packages;
		}
		finally
		{
			_gate.Release();
		}
	}

	public async Task SetEnabledAsync(string id, bool enabled, CancellationToken cancellationToken = default)
	{
		await _gate.WaitAsync(cancellationToken);
		try
		{
			var disabled = await ReadDisabledAsync(cancellationToken);
			if (enabled) disabled.Remove(id); else disabled.Add(id);
			Directory.CreateDirectory(RootDirectory);
			var path = Path.Combine(RootDirectory, "disabled-plugins.json");
			var temp = $"{path}.{Guid.NewGuid():N}.tmp";
			try { await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(disabled.Order(), Json), cancellationToken); File.Move(temp, path, true); }
			finally { if (File.Exists(temp)) File.Delete(temp); }
		}
		finally
		{
			_gate.Release();
		}
		if (EnabledChanged is not null) foreach (var callback in EnabledChanged.GetInvocationList().Cast<Func<CancellationToken, Task>>()) await callback(cancellationToken);
	}

	public async Task<LoadedPlugin> LoadAsync(PluginPackage package, CancellationToken cancellationToken = default)
	{
		if (package.Error is not null || package.Manifest is null) throw new InvalidOperationException(package.Error ?? "Missing plugin manifest.");
		var manifest = package.Manifest;
		if (!package.Enabled || (await ReadDisabledAsync(cancellationToken)).Contains(manifest.Id)) throw new InvalidOperationException("This plugin is disabled.");
		ValidateManifest(manifest);
		var sources = new List<(string Path, string Text)>();
		foreach (var source in manifest.Sources.Order(StringComparer.Ordinal)) sources.Add((source, await File.ReadAllTextAsync(SourcePath(package.Directory, source), cancellationToken)));
		var references = GetReferences();
		var fingerprint = JsonSerializer.Serialize(manifest) + "\n" + typeof(IRentaliaPlugin).Assembly.ManifestModule.ModuleVersionId + "\n" + typeof(CSharpCompilation).Assembly.GetName().Version + "\n" + Environment.Version + "\n" + string.Join("\n", references.Select(path => path + ":" + new FileInfo(path).Length + ":" + File.GetLastWriteTimeUtc(path).Ticks)) + "\n" + string.Join("\n", sources.Select(source => source.Path + "\n" + source.Text));
		var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)));
		var cache = Path.Combine(RootDirectory, "cache", "plugins", manifest.Id, hash);
		var assemblyPath = Path.Combine(cache, "plugin.dll");
		if (!File.Exists(assemblyPath))
		{
			var bytes = await Task.Run(() => Compile(manifest.Id, hash, sources, references, cancellationToken), cancellationToken);
			Directory.CreateDirectory(cache);
			var temp = $"{assemblyPath}.{Guid.NewGuid():N}.tmp";
			try { await File.WriteAllBytesAsync(temp, bytes, cancellationToken); File.Move(temp, assemblyPath, true); }
			finally { if (File.Exists(temp)) File.Delete(temp); }
		}
		var loadContext = new PluginLoadContext(manifest.Id);
		try
		{
			using var assemblyStream = File.OpenRead(assemblyPath);
			var assembly = loadContext.LoadFromStream(assemblyStream);
			var entryType = assembly.GetType(manifest.EntryPoint, throwOnError: true)!;
			if (Activator.CreateInstance(entryType) is not IRentaliaPlugin instance) throw new InvalidDataException("The entry point must implement IRentaliaPlugin.");
			var registry = new Registry();
			instance.Register(registry);
			var declaredPanels = manifest.Extensions.Where(extension => extension.IsFileManagerPanel).Select(extension => extension.Id).ToHashSet(StringComparer.Ordinal);
			if (!declaredPanels.SetEquals(registry.Providers.Select(provider => provider.Id))) throw new InvalidDataException("Registered file panels must match the filemanager/panel extensions declared in plugin.json.");
			var declaredConnections = manifest.Extensions.Where(extension => extension.IsFileConnection).Select(extension => extension.Id).ToHashSet(StringComparer.Ordinal);
			if (!declaredConnections.SetEquals(registry.Connections.Select(provider => provider.Id))) throw new InvalidDataException("Registered file connections must match the connections/files extensions declared in plugin.json.");
			var data = Path.Combine(RootDirectory, "plugin-data", manifest.Id);
			Directory.CreateDirectory(data);
			return new(loadContext, registry.Providers.ToArray(), data, registry.Connections.ToArray());
		}
		catch
		{
			loadContext.Unload();
			throw;
		}
	}

	private static byte[] Compile(string id, string hash, IReadOnlyList<(string Path, string Text)> sources, string[] references, CancellationToken cancellationToken)
	{
		var compilation = CSharpCompilation.Create("RentaliaPlugin_" + id.Replace('-', '_') + "_" + hash, sources.Select(source => CSharpSyntaxTree.ParseText(source.Text, new(LanguageVersion.CSharp12, DocumentationMode.Parse, SourceCodeKind.Regular), source.Path, Encoding.UTF8, cancellationToken)), references.Select(path => MetadataReference.CreateFromFile(path)), new(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release, warningLevel: 4, deterministic: true, nullableContextOptions: NullableContextOptions.Enable));
		using var output = new MemoryStream();
		var result = compilation.Emit(output, cancellationToken: cancellationToken);
		if (!result.Success) throw new InvalidDataException(string.Join(Environment.NewLine, result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(30)));
		return output.ToArray();
	}

	private static string[] GetReferences()
	{
		var bundled = Path.Combine(AppContext.BaseDirectory, "plugin-refs");
		var runtime = Directory.Exists(bundled) ? Directory.GetFiles(bundled, "*.dll") : ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES"))?.Split(Path.PathSeparator) ?? [];
		var safe = runtime.Where(path => Path.GetFileName(path) is "mscorlib.dll" or "netstandard.dll" or "Microsoft.CSharp.dll" || Path.GetFileName(path).StartsWith("System.", StringComparison.Ordinal));
		var api = typeof(IRentaliaPlugin).Assembly.Location; if (string.IsNullOrEmpty(api)) api = Path.Combine(bundled, "Rentalia.PluginApi.dll");
		if (!File.Exists(api)) throw new InvalidOperationException("Plugin API compiler references are missing. Reinstall Rentalia.");
		return safe.Append(api).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
	}

	private static void ValidateManifest(PluginManifest manifest)
	{
		if (!Regex.IsMatch(manifest.Id, "^[a-z0-9]+(?:[.-][a-z0-9]+)*$")) throw new InvalidDataException("Plugin ID must contain lowercase letters, digits, dots or hyphens.");
		if (string.IsNullOrWhiteSpace(manifest.Name) || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.EntryPoint)) throw new InvalidDataException("Name, version and entryPoint are required.");
		if (manifest.ApiVersion != ApiVersion) throw new InvalidDataException($"Unsupported plugin API {manifest.ApiVersion}; this Rentalia supports {ApiVersion}.");
		if (manifest.Extensions is not { Length: > 0 } || manifest.Extensions.Any(extension => extension is null || string.IsNullOrWhiteSpace(extension.Module) || string.IsNullOrWhiteSpace(extension.Kind) || string.IsNullOrWhiteSpace(extension.Id) || string.IsNullOrWhiteSpace(extension.Title))) throw new InvalidDataException("Declare extensions with module, kind, id and title in plugin.json.");
		if (manifest.Extensions.Select(extension => (extension.Module, extension.Kind, extension.Id)).Distinct().Count() != manifest.Extensions.Length) throw new InvalidDataException("Extension IDs must be unique within each module and kind.");
		foreach (var extension in manifest.Extensions)
		{
			if (extension.IsFileConnection && (extension.Requirements is not { Context: "none" } || extension.Connection is null || !Regex.IsMatch(extension.Id, "^[a-z0-9]+(?:[.-][a-z0-9]+)*$") || extension.Id is "local" or "ssh" or "rdp")) throw new InvalidDataException("File connections require a distinct provider ID, context=none and connection metadata.");
			if (extension.IsFileConnection && extension.Connection is { VersionedWrites: true, Writable: false }) throw new InvalidDataException("Versioned writes require a writable file connection.");
			if (extension.Requirements is not { Context: "target" or "none" } or { Requires: null } or { Optional: null } or { OperatingSystems: null } || extension.Requirements.Requires.Concat(extension.Requirements.Optional).Any(string.IsNullOrWhiteSpace) || extension.Requirements.Requires.Distinct(StringComparer.Ordinal).Count() != extension.Requirements.Requires.Length || extension.Requirements.Optional.Distinct(StringComparer.Ordinal).Count() != extension.Requirements.Optional.Length || extension.Requirements.OperatingSystems.Any(os => os is not ("Windows" or "Linux" or "macOS")) || extension.Requirements.Requires.Intersect(extension.Requirements.Optional, StringComparer.Ordinal).Any()) throw new InvalidDataException("Each extension must declare requirements with context=target or none, distinct required/optional capabilities and supported operatingSystems (Windows, Linux, macOS).");
			if (extension.Requirements.Context == "none" && extension.Requirements.Requires.Length + extension.Requirements.Optional.Length + extension.Requirements.OperatingSystems.Length > 0) throw new InvalidDataException("A context-free extension cannot require target capabilities or operating systems.");
		}
		if (manifest.Sources is not { Length: > 0 } || manifest.Sources.Distinct(StringComparer.Ordinal).Count() != manifest.Sources.Length) throw new InvalidDataException("List at least one unique C# source file.");
	}

	private static string SourcePath(string directory, string source)
	{
		if (string.IsNullOrWhiteSpace(source) || Path.IsPathRooted(source) || source.Contains('\\') || source.Split('/').Any(part => part is ".." or "." or "") || !source.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Source paths must name C# files inside the plugin directory.");
		var path = directory;
		foreach (var part in source.Split('/')) { path = Path.Combine(path, part); if (Path.Exists(path)) RejectLink(path); }
		if (!File.Exists(path)) throw new FileNotFoundException($"Missing source: {source}.");
		return path;
	}

	private static void RejectLink(string path)
	{
		if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Plugin manifests and sources must be regular files, not symbolic links.");
	}

	private async Task<HashSet<string>> ReadDisabledAsync(CancellationToken cancellationToken)
	{
		var path = Path.Combine(RootDirectory, "disabled-plugins.json");
		return File.Exists(path) ? new(JsonSerializer.Deserialize<string[]>(await File.ReadAllTextAsync(path, cancellationToken), Json) ?? [], StringComparer.Ordinal) : new(StringComparer.Ordinal);
	}

	private void InstallBundled()
	{
		if (BundledDirectory is null || !Directory.Exists(BundledDirectory)) return;
		foreach (var source in Directory.EnumerateDirectories(BundledDirectory))
		{
			var destination = Path.Combine(PluginsDirectory, Path.GetFileName(source));
			if (Directory.Exists(destination)) continue;
			var temporary = Path.Combine(PluginsDirectory, ".install-" + Guid.NewGuid().ToString("N"));
			try
			{
				Directory.CreateDirectory(temporary);
				foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
				{
					var target = Path.Combine(temporary, Path.GetRelativePath(source, file));
					Directory.CreateDirectory(Path.GetDirectoryName(target)!);
					File.Copy(file, target);
				}

				try
				{
					Directory.Move(temporary, destination);
				}
				catch (IOException) when (Directory.Exists(destination))
				{
				}
			}
			finally
			{
				if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
			}
		}
	}

	private sealed class Registry : IPluginRegistry
	{
		public List<FilePanelProvider> Providers { get; } = [];
		public List<FileConnectionProvider> Connections { get; } = [];
		public void RegisterFileConnection(FileConnectionProvider provider)
		{
			if (string.IsNullOrWhiteSpace(provider.Id) || provider.OpenAsync is null || provider.CreateFormAsync is null || Connections.Any(p => p.Id == provider.Id)) throw new InvalidDataException("File connection provider IDs must be nonempty and unique.");
			Connections.Add(provider);
		}
		public void RegisterFilePanel(FilePanelProvider provider)
		{
			if (string.IsNullOrWhiteSpace(provider.Id) || string.IsNullOrWhiteSpace(provider.Title) || Providers.Any(p => p.Id == provider.Id)) throw new InvalidDataException("File panel IDs must be nonempty and unique.");
			Providers.Add(provider);
		}
	}

	private sealed class PluginLoadContext(string id) : AssemblyLoadContext("Rentalia plugin: " + id, isCollectible: true)
	{
		protected override System.Reflection.Assembly? Load(System.Reflection.AssemblyName name) => name.Name == typeof(IRentaliaPlugin).Assembly.GetName().Name ? typeof(IRentaliaPlugin).Assembly : null;
	}

}
