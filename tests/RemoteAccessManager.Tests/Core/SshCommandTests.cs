using RemoteAccessManager.Core.Models;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Tests.Core;

public sealed class SshCommandTests
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static ConnectionDefinition Server() => new()
    {
        Host = "web.example",
        Port = 2222,
        Ssh = new SshOptions { PrivateKeyPath = "~/.ssh/id_ed25519" },
    };

    [Fact]
    public void ConnectionTunnelAndRemoteCommandsCarryTheirOptions()
    {
        var key = Path.Combine(Home, ".ssh", "id_ed25519");

        var connection = SshCommandBuilder.BuildConnectionCommand(Server(), "admin", new SshRuntimeSettings());
        Assert.Equal(
            $"ssh -tt -p 2222 -o ConnectTimeout=10 -o ServerAliveInterval=30 -o ServerAliveCountMax=3 -o StrictHostKeyChecking=accept-new -i {key} -o IdentitiesOnly=yes admin@web.example",
            connection.ToSanitizedCommandLine());

        var tunnel = SshCommandBuilder.BuildTunnelCommand(
            new TunnelOptions { Via = "bastion", Port = 22, LocalPort = 13389, TargetHost = "desk", TargetPort = 3389 },
            null);
        Assert.Equal("ssh -N -o ExitOnForwardFailure=yes -L 13389:desk:3389 -p 22 bastion", tunnel.ToSanitizedCommandLine());

        var remote = SshCommandBuilder.BuildRemoteCommand(Server(), "admin", "cat \"a b\"", canPromptForPassword: false, controlPath: "/tmp/cm", controlPersistSeconds: 60);
        Assert.Equal(
            $"ssh -T -o NumberOfPasswordPrompts=1 -o BatchMode=yes -S /tmp/cm -o ControlMaster=auto -o ControlPersist=60s -p 2222 -l admin -i {key} -o IdentitiesOnly=yes web.example \"cat \\\"a b\\\"\"",
            remote.ToSanitizedCommandLine());
        Assert.Throws<InvalidOperationException>(() => SshCommandBuilder.BuildRemoteCommand(new ConnectionDefinition { Host = " " }, null, "ls", true));
    }

    [Fact]
    public void ExpandPathResolvesOnlyTheHomePrefix()
    {
        Assert.Equal(Home, SshCommandBuilder.ExpandPath(" ~ "));
        Assert.Equal(Path.Combine(Home, "keys", "id"), SshCommandBuilder.ExpandPath("~\\keys/id"));
        Assert.Equal("/etc/ssh/key", SshCommandBuilder.ExpandPath("/etc/ssh/key"));
        Assert.Throws<ArgumentException>(() => SshCommandBuilder.ExpandPath(" "));
    }

    [Fact]
    public void TerminalInputLosesOnlyLeadingNoise()
    {
        Assert.Equal("ls\u001b[I", TerminalInputSanitizer.Sanitize("\u200b\u001b[I\u001b[O\ufeffls\u001b[I"));
        Assert.Equal(string.Empty, TerminalInputSanitizer.Sanitize("\0\u2060"));
        Assert.Equal(string.Empty, TerminalInputSanitizer.Sanitize(null));
        Assert.Equal("a\u200b", TerminalInputSanitizer.Sanitize("a\u200b"));
    }
}
