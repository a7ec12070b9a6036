using RemoteAccessManager.Core.Models;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Tests.Core;

public sealed class ConfigurationValidationTests
{
    private static ConnectionDefinition Rdp(string id) =>
        new() { Id = id, Name = id, Type = "rdp", Host = $"{id}.example" };

    [Fact]
    public void ValidatorReportsEachBrokenRule()
    {
        var desk = Rdp("desk");
        desk.Rdp.FileBrowser.Smb.Port = 8445;
        desk.Rdp.VirtualFilesystem.Mounts =
        [
            new() { VirtualPath = "/data", LocalPath = "/srv/data" },
            new() { VirtualPath = "\\data\\sub", LocalPath = "/srv/sub" },
            new() { VirtualPath = "/agent/tools", LocalPath = "" },
        ];
        var configuration = new AppConfiguration
        {
            Connections =
            [
                new() { Id = "web", Name = "Web", Type = "ssh", Host = "", PasswordRef = "kv/web#password" },
                new() { Id = "web", Name = "Web", Type = "Bad Type", Host = "web" },
                desk,
            ],
            Tasks =
            [
                new()
                {
                    Id = "t1", Name = "Uptime", HotKey = "Ctrl+U", TargetConnectionIds = ["web", "ghost"],
                    Parameters = [new() { Name = "unused" }], Ssh = new() { Command = "uptime" },
                },
                new() { Id = "t2", Name = "Other", HotKey = "control+u", TargetTags = ["none"], Rdp = new() { Command = "dir", Shell = "bash" } },
            ],
        };

        var messages = new ConnectionConfigurationValidator().Validate(configuration).Select(issue => issue.DisplayMessage).ToArray();

        Assert.Equal(
        [
            "Error: [web] Connection host is required.",
            "Error: [web] Vault address must be configured when using Vault references.",
            "Error: [web] Connection id must be unique.",
            "Error: [web] Connection type must be a built-in type or a valid plugin provider ID.",
            "Error: [desk] rdp.virtualFilesystem.mounts[2].virtualPath cannot target '/agent' because that directory is reserved for the embedded agent bootstrap.",
            "Error: [desk] rdp.virtualFilesystem.mounts[2].localPath is required.",
            "Error: [desk] rdp.virtualFilesystem.mounts cannot overlap: '/data' conflicts with '/data/sub'.",
            "Error: [desk] rdp.fileBrowser.smb.port must be 445 for direct TCP hosting or 139 for NetBIOS over TCP.",
            "Warning: [task:t1] Task parameter 'unused' is not referenced by an SSH or RDP command.",
            "Error: [task:t1] Task references an unknown connection id 'ghost'.",
            "Error: [task:t2] Task rdp.shell must be one of 'powershell', 'pwsh', or 'cmd'.",
            "Error: [task:t2] Task selectors did not match any configured connections.",
            "Error: [task:t1] Task hotKey 'Ctrl+U' must be unique; it is assigned to more than one task.",
            "Error: [task:t2] Task hotKey 'Ctrl+U' must be unique; it is assigned to more than one task.",
        ], messages);
    }

    [Fact]
    public void RentaliaAgentTransportIsAcceptedUnderItsOwnName()
    {
        var desk = Rdp("desk");
        desk.Rdp.FileBrowser.DefaultTransport = RdpFileBrowserTransportModes.RentaliaAgent;

        Assert.Empty(new ConnectionConfigurationValidator().Validate(new AppConfiguration { Connections = [desk] }));
        Assert.Equal(RdpFileBrowserTransportModes.RentaliaAgent, RdpFileBrowserTransportModes.Normalize("rentaliaAgent"));
        Assert.Equal(RdpFileBrowserTransportModes.RentaliaAgent, RdpFileBrowserTransportModes.Normalize("ramuxagent"));
        Assert.Equal(RdpFileBrowserTransportModes.Auto, RdpFileBrowserTransportModes.Normalize("ftp"));
        Assert.False(RdpFileBrowserTransportModes.IsSupported("ftp"));

        desk.Rdp.FileBrowser = new() { DefaultTransport = "SMB", Smb = new() { Enabled = false } };
        Assert.Equal(
            "rdp.fileBrowser.defaultTransport cannot be 'smb' when rdp.fileBrowser.smb.enabled is false.",
            Assert.Single(new ConnectionConfigurationValidator().Validate(new AppConfiguration { Connections = [desk] })).Message);
    }

    [Fact]
    public void VirtualFilesystemPathsAreNormalizedOrRefused()
    {
        Assert.True(RdpVirtualFilesystemPath.TryNormalizeVirtualPath(" \\Data\\ logs //", out var path, out _));
        Assert.Equal("/Data/logs", path);
        Assert.False(RdpVirtualFilesystemPath.TryNormalizeVirtualPath("data", out _, out var relativeError));
        Assert.Equal("Virtual path must start with '/'.", relativeError);
        Assert.False(RdpVirtualFilesystemPath.TryNormalizeVirtualPath("/data/../etc", out _, out var dotError));
        Assert.Equal("Virtual path cannot contain '.' or '..' segments.", dotError);
        Assert.False(RdpVirtualFilesystemPath.TryNormalizeVirtualPath("/", out _, out _));

        Assert.True(RdpVirtualFilesystemPath.TryNormalizeShareName(" remote ", out var share, out _));
        Assert.Equal("remote", share);
        Assert.False(RdpVirtualFilesystemPath.TryNormalizeShareName("a/b", out _, out _));
        Assert.False(RdpVirtualFilesystemPath.TryNormalizeShareName(new string('s', 64), out _, out _));
    }
}
