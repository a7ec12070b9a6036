using RemoteAccessManager.Core.Models;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Tests.Core;

public sealed class ConnectionListTests
{
    private static readonly ConnectionDefinition WebSsh = new() { Id = "web-ssh", Name = "Web 1", Type = "ssh", Host = "web1", Group = "Prod/EU", Tags = ["linux", "web"] };
    private static readonly ConnectionDefinition WebRdp = new() { Id = "web-rdp", Name = "Web 1", Type = "rdp", Host = "web1", Group = "Prod / EU" };
    private static readonly ConnectionDefinition Database = new() { Id = "db", Name = "DB", Type = "ssh", Host = "db", Group = "Prod", Tags = ["database"] };
    private static readonly ConnectionDefinition Laptop = new() { Id = "laptop", Name = "Laptop", Type = "rdp", Host = "lap" };

    [Fact]
    public void SearchMatchesWordsAndTagFilters()
    {
        Assert.True(ConnectionSearchMatcher.Matches(Database, "  "));
        Assert.True(ConnectionSearchMatcher.Matches(Database, "PROD ssh"));
        Assert.False(ConnectionSearchMatcher.Matches(Database, "prod rdp"));
        Assert.True(ConnectionSearchMatcher.Matches(Database, "tag:data"));
        Assert.True(ConnectionSearchMatcher.Matches(WebSsh, "#lin web1"));
        Assert.False(ConnectionSearchMatcher.Matches(WebRdp, "#web"));
        Assert.False(ConnectionSearchMatcher.Matches(Database, "tag:prod"));
    }

    [Fact]
    public void TreeNestsGroupsAndJoinsOneHostsConnections()
    {
        var tree = new ConnectionTreeBuilder().BuildTree([Laptop, WebSsh, Database, WebRdp]);

        Assert.Equal(["group:Prod", "connection:laptop"], tree.Select(node => node.Key));
        var prod = tree[0];
        Assert.Equal(["group:Prod/EU", "connection:db"], prod.Children.Select(node => node.Key));
        var server = Assert.Single(prod.Children[0].Children);
        Assert.True(server.IsServer);
        Assert.Equal(("server:Prod%2FEU:Web%201@web1", "Web 1", "web1"), (server.Key, server.DisplayName, server.SecondaryText));
        Assert.Equal(["Remote Desktop", "Terminal"], server.Children.Select(node => node.DisplayName));
        Assert.Same(WebSsh, server.Children[1].Connection);

        var filtered = new ConnectionTreeBuilder().BuildTree([Laptop, WebSsh, Database, WebRdp], "#web");
        var alone = Assert.Single(Assert.Single(Assert.Single(filtered).Children).Children);
        Assert.Equal(("connection:web-ssh", "Web 1", "web1", false), (alone.Key, alone.DisplayName, alone.SecondaryText, alone.IsServer));
    }
}
