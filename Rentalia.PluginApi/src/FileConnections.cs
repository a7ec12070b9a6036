namespace Rentalia.PluginApi;

/// <summary>Describes a file-connection plugin: its connection form and how it opens the connection's files.</summary>
public sealed record FileConnectionProvider(
    string Id,
    Func<CancellationToken, Task<ConnectionForm>> CreateFormAsync,
    Func<IReadOnlyDictionary<string, string>, IConnectionCredentials, CancellationToken, Task<IConnectionFiles>> OpenAsync);

/// <summary>Connection metadata a connections/files extension declares in plugin.json.</summary>
public sealed record FileConnectionDefinition
{
    public bool Writable { get; init; }

    public bool VersionedWrites { get; init; }
}

/// <summary>Credentials the host resolved for one connection.</summary>
public sealed record ConnectionCredentials(string? Username, string? Password);

/// <summary>One file or directory of a file connection.</summary>
public sealed record ConnectionFileEntry(string Path, string Name, bool IsDirectory, long Length, DateTimeOffset? LastModified = null);

/// <summary>The provider-owned version a conditional write must find; null when the file must not exist yet.</summary>
public sealed record ConnectionFileWriteCondition(string? ExpectedVersion);

/// <summary>The outcome of a conditional write: the file's new version and the bytes written.</summary>
public sealed record ConnectionFileWriteResult(string Version, long BytesWritten);
