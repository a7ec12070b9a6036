using RemoteAccessManager.Core.Interfaces;
using RemoteAccessManager.Core.Models;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Tests.Core;

public sealed class ConnectionProviderTests
{
    private sealed record Launcher(ConnectionDefinition Connection);

    private sealed class Provider(string id, bool launches) : IConnectionProvider
    {
        public string Id => id;

        public bool Supports<TService>() where TService : class => launches && typeof(TService) == typeof(Launcher);

        public TService CreateService<TService>(ConnectionDefinition connection) where TService : class =>
            Supports<TService>() ? (TService)(object)new Launcher(connection) : null!;
    }

    private sealed class Source(params IConnectionProvider[] providers) : IConnectionProviderSource
    {
        public IConnectionProvider? Find(string providerId) => providers.FirstOrDefault(provider => provider.Id == providerId);
    }

    [Fact]
    public void TypeParserKnowsTheBuiltInTypes()
    {
        Assert.True(ConnectionTypeParser.TryParse(" SSH ", out var type));
        Assert.Equal(ConnectionType.Ssh, type);
        Assert.True(ConnectionTypeParser.TryParse("rdp", out type));
        Assert.Equal(ConnectionType.Rdp, type);
        Assert.False(ConnectionTypeParser.TryParse("vnc", out type));
        Assert.Equal(ConnectionType.Unknown, type);
    }

    [Fact]
    public void RegistryCreatesServicesFromProvidersAndSources()
    {
        var registry = new ConnectionProviderRegistry(
            [new Provider("ssh", launches: true), new Provider("rdp", launches: false)],
            [new Source(new Provider("plugin.s3", launches: true))]);
        var connection = new ConnectionDefinition { Type = " SSH " };

        Assert.Same(connection, registry.CreateRequiredService<Launcher>(connection).Connection);
        Assert.True(registry.Supports<Launcher>("plugin.s3"));
        Assert.False(registry.Supports<Launcher>("rdp"));
        Assert.False(registry.Supports<Launcher>("unknown"));
        Assert.Throws<NotSupportedException>(() => registry.CreateRequiredService<Launcher>(new ConnectionDefinition { Type = "rdp" }));
        Assert.Throws<NotSupportedException>(() => registry.CreateRequiredService<Launcher>(new ConnectionDefinition { Type = "vnc" }));
    }

    [Fact]
    public void RegistryRefusesDuplicateAndAmbiguousProviders()
    {
        Assert.Throws<ArgumentException>(() => new ConnectionProviderRegistry([new Provider("ssh", true), new Provider("SSH", true)]));
        Assert.Throws<ArgumentException>(() => new ConnectionProviderRegistry([new Provider(" ssh", true)]));

        var ambiguous = new ConnectionProviderRegistry(
            [],
            [new Source(new Provider("plugin.s3", true)), new Source(new Provider("plugin.s3", true))]);
        Assert.Throws<InvalidOperationException>(() => ambiguous.Supports<Launcher>("plugin.s3"));
    }
}
