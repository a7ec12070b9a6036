/*
 * Vault settings: a server address, the name of the environment variable holding the token
 * (VAULT_TOKEN by default) and the KV mount (kv by default). VaultReference names one field within
 * one secret path.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class VaultOptions
{
    public string? Address { get; set; }

    public string TokenEnvironmentVariable { get; set; } = "VAULT_TOKEN";

    public string KvMount { get; set; } = "kv";
}

public sealed class VaultReference
{
    public required string SecretPath { get; init; }

    public required string Field { get; init; }
}
