using RemoteAccessManager.Core.Models;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Tests.Core;

public sealed class SecretReferenceTests
{
    [Fact]
    public void ParsersSplitEachReferenceKind()
    {
        Assert.True(VaultReferenceParser.TryParse("secret/app#password", out var vault, out _));
        Assert.Equal(("secret/app", "password"), (vault!.SecretPath, vault.Field));
        Assert.False(VaultReferenceParser.TryParse("secret/app", out _, out var vaultError));
        Assert.Contains("<secret-path>#<field>", vaultError);

        var keychain = KeychainReferenceParser.BuildReference("ram.ssh", " team / db admin ");
        Assert.Equal("keychain://ram.ssh/team/db%20admin", keychain);
        Assert.True(KeychainReferenceParser.TryParse(keychain, out var parsedKeychain, out _));
        Assert.Equal(("ram.ssh", "team/db admin"), (parsedKeychain!.Service, parsedKeychain.Account));
        Assert.False(KeychainReferenceParser.TryParse("keychain://service", out _, out var keychainError));
        Assert.Contains("service and account", keychainError);

        Assert.True(OnePasswordReferenceParser.TryParse(" op://Private/Server/login/password ", out var onePassword, out _));
        Assert.Equal("op://Private/Server/login/password", onePassword!.Value);
        Assert.Equal(["login", "password"], onePassword.FieldPath);
        Assert.False(OnePasswordReferenceParser.TryParse("op://Private/Server", out _, out _));
        Assert.False(OnePasswordReferenceParser.TryParse("op://Private/Server/field#x", out _, out var invalidCharacters));
        Assert.Contains("invalid characters", invalidCharacters);

        Assert.True(SecretReferenceParser.TryGetKind("keychain://svc/acct", out var kind));
        Assert.Equal(SecretReferenceKind.Keychain, kind);
        Assert.True(SecretReferenceParser.TryGetKind("op://v/i/f", out kind));
        Assert.Equal(SecretReferenceKind.OnePassword, kind);
        Assert.False(SecretReferenceParser.TryParse(" ", out _, out var emptyError));
        Assert.Equal("Secret reference is empty.", emptyError);
    }

    [Fact]
    public void KeychainReferencesSurviveTheirRoundTrip()
    {
        Assert.True(KeychainReferenceParser.TryParse(KeychainReferenceParser.BuildReference("Corp VPN", "alice"), out var vpn, out _));
        Assert.Equal(("Corp VPN", "alice"), (vpn!.Service, vpn.Account));
        Assert.True(KeychainReferenceParser.TryParse(KeychainReferenceParser.BuildReference("Corp.Vault", "ops/bob"), out var vault, out _));
        Assert.Equal(("Corp.Vault", "ops/bob"), (vault!.Service, vault.Account));
        Assert.False(KeychainReferenceParser.TryParse("vault://x/y", out _, out var schemeError));
        Assert.Contains("keychain://<service>/<account>", schemeError);
    }

    [Fact]
    public void CredentialPairsMustComeFromOneSecret()
    {
        Assert.True(CredentialReferencePairValidator.TryValidate(SecretReferenceKind.Vault, "kv/db#user", "kv/db#pass", out _));
        Assert.False(CredentialReferencePairValidator.TryValidate(SecretReferenceKind.Vault, "kv/db#user", "kv/web#pass", out var vaultError));
        Assert.Contains("same secret path", vaultError);
        Assert.False(CredentialReferencePairValidator.TryValidate(SecretReferenceKind.OnePassword, "op://v/a/user", "op://v/b/pass", out var itemError));
        Assert.Contains("same item", itemError);
        Assert.False(CredentialReferencePairValidator.TryValidate(SecretReferenceKind.Keychain, "keychain://s/a", "keychain://s/b", out _));

        Assert.True(new ConnectionDefinition { PasswordRef = "kv/db#pass" }.UsesVaultReferences());
        Assert.False(new ConnectionDefinition { PasswordRef = "op://v/i/f", UsernameRef = "keychain://s/a" }.UsesVaultReferences());
    }

    [Fact]
    public void HistoryKeepsNewestValidReferencesOnce()
    {
        var now = DateTimeOffset.UtcNow;
        var entries = Enumerable.Range(0, 15)
            .Select(index => new OnePasswordReferenceHistoryEntry { Reference = $"op://v/item{index}/f", LastUsedUtc = now.AddMinutes(index) })
            .Append(new OnePasswordReferenceHistoryEntry { Reference = "op://v/item14/f", LastUsedUtc = now.AddDays(-1) })
            .Append(new OnePasswordReferenceHistoryEntry { Reference = "not-a-reference", LastUsedUtc = now.AddDays(1) });

        var normalized = OnePasswordReferenceHistoryPolicy.Normalize(entries);
        Assert.Equal(OnePasswordReferenceHistoryPolicy.MaximumEntryCount, normalized.Count);
        Assert.Equal("op://v/item14/f", normalized[0].Reference);
        Assert.Equal("op://v/item14/f", normalized[0].DisplayName);

        var recorded = OnePasswordReferenceHistoryPolicy.Record(normalized, " op://v/item3/f ", "  Item \t three ", now.AddDays(2));
        Assert.Equal(("op://v/item3/f", "Item three"), (recorded[0].Reference, recorded[0].DisplayName));
        Assert.Single(recorded, entry => entry.Reference == "op://v/item3/f");
        Assert.Equal(OnePasswordReferenceHistoryPolicy.MaximumEntryCount, recorded.Count);
        Assert.Throws<ArgumentException>(() => OnePasswordReferenceHistoryPolicy.Record([], "vault/path#field", null, now));
    }

    [Fact]
    public void DisplayNameNeverExceedsTheCap()
    {
        var name = new string('a', 199) + " " + new string('b', 300);

        var recorded = OnePasswordReferenceHistoryPolicy.Record([], "op://v/i/f", name, DateTimeOffset.UtcNow);

        Assert.True(recorded[0].DisplayName.Length <= OnePasswordReferenceHistoryPolicy.MaximumDisplayNameLength);
        Assert.Equal(new string('a', 199), recorded[0].DisplayName);
    }
}
