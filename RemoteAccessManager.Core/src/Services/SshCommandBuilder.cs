/*
 * Builds argument lists for launching the ssh client in three forms: an interactive terminal
 * session, a local port-forward tunnel, or one remote command. Each builder returns a
 * ProcessLaunchSpec with FileName "ssh", an argument list and a sanitized argument list; only the
 * interactive builder fills two separate lists, while the other two pass one list for both. All
 * three append optional timeout, keep-alive and host-key options through a shared helper, and
 * ExpandPath resolves a leading tilde in private key paths.
 */
using System.Globalization;
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public static class SshCommandBuilder
{
    /// <summary>
    /// Argument order is -tt, then port, runtime options, identity file, and user@host last; for
    /// example, user "admin", host "srv" and port 2222 give -tt -p 2222 … admin@srv.
    /// </summary>
    public static ProcessLaunchSpec BuildConnectionCommand(
        ConnectionDefinition connection,
        string? username,
        SshRuntimeSettings? runtimeSettings = null)
    {
        var arguments = new List<string>
        {
            "-tt",
        };

        // Port is nullable, and a missing, zero or negative value adds no -p, so ssh uses its
        // default port or its config.
        if (connection.Port is > 0)
        {
            arguments.Add("-p");
            arguments.Add(connection.Port.Value.ToString(CultureInfo.InvariantCulture));
        }

        // The copy is taken before the runtime and key options, and the steps below add the same
        // items to both lists in the same order.
        var sanitizedArguments = new List<string>(arguments);
        AddRuntimeArguments(arguments, runtimeSettings);
        AddRuntimeArguments(sanitizedArguments, runtimeSettings);

        // IdentitiesOnly=yes makes ssh offer only this key and not every key from its agent or
        // config.
        if (!string.IsNullOrWhiteSpace(connection.Ssh.PrivateKeyPath))
        {
            var privateKeyPath = ExpandPath(connection.Ssh.PrivateKeyPath!);
            arguments.Add("-i");
            arguments.Add(privateKeyPath);
            arguments.Add("-o");
            arguments.Add("IdentitiesOnly=yes");
            sanitizedArguments.Add("-i");
            sanitizedArguments.Add(privateKeyPath);
            sanitizedArguments.Add("-o");
            sanitizedArguments.Add("IdentitiesOnly=yes");
        }

        // A blank username leaves the bare host, so ssh takes the user from its config or the
        // local account.
        var target = string.IsNullOrWhiteSpace(username)
            ? connection.Host
            : $"{username}@{connection.Host}";

        arguments.Add(target);
        sanitizedArguments.Add(target);

        return new ProcessLaunchSpec
        {
            FileName = "ssh",
            Arguments = arguments,
            SanitizedArguments = sanitizedArguments,
        };
    }

    /// <summary>
    /// -N opens the forward without running a remote command, and ExitOnForwardFailure makes ssh
    /// exit when the forward cannot be set up.
    /// </summary>
    public static ProcessLaunchSpec BuildTunnelCommand(
        TunnelOptions tunnel,
        string? username,
        SshRuntimeSettings? runtimeSettings = null)
    {
        // The -L spec is LocalPort:TargetHost:TargetPort; for example, 8080, "db" and 5432 give
        // "8080:db:5432", so local port 8080 reaches db:5432 as resolved from the Via host.
        var arguments = new List<string>
        {
            "-N",
            "-o",
            "ExitOnForwardFailure=yes",
            "-L",
            $"{tunnel.LocalPort}:{tunnel.TargetHost}:{tunnel.TargetPort}",
        };

        if (tunnel.Port is > 0)
        {
            arguments.Add("-p");
            arguments.Add(tunnel.Port.Value.ToString(CultureInfo.InvariantCulture));
        }

        AddRuntimeArguments(arguments, runtimeSettings);

        arguments.Add(string.IsNullOrWhiteSpace(username) ? tunnel.Via : $"{username}@{tunnel.Via}");

        // Arguments and SanitizedArguments hold the same list object, so a change to one shows in
        // the other.
        return new ProcessLaunchSpec
        {
            FileName = "ssh",
            Arguments = arguments,
            SanitizedArguments = arguments,
        };
    }

    /// <summary>
    /// -T runs commandText without a terminal, and ssh allows at most one password prompt; when
    /// prompting is not allowed, BatchMode=yes makes ssh fail instead of waiting for input.
    /// </summary>
    public static ProcessLaunchSpec BuildRemoteCommand(
        ConnectionDefinition connection,
        string? username,
        string commandText,
        bool canPromptForPassword,
        SshRuntimeSettings? runtimeSettings = null,
        string? controlPath = null,
        int? controlPersistSeconds = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(commandText);
        if (string.IsNullOrWhiteSpace(connection.Host))
        {
            throw new InvalidOperationException("SSH connection is missing a host.");
        }

        var arguments = new List<string>
        {
            "-T",
        };

        AddRuntimeArguments(arguments, runtimeSettings);

        arguments.Add("-o");
        arguments.Add("NumberOfPasswordPrompts=1");

        if (!canPromptForPassword)
        {
            arguments.Add("-o");
            arguments.Add("BatchMode=yes");
        }

        // -S with ControlMaster=auto reuses the master connection at that socket or creates one;
        // ControlPersist keeps it alive for the given seconds after the last client leaves, so 300
        // gives "ControlPersist=300s", and null or 0 sets no persistence.
        if (!string.IsNullOrWhiteSpace(controlPath))
        {
            arguments.Add("-S");
            arguments.Add(controlPath);
            arguments.Add("-o");
            arguments.Add("ControlMaster=auto");
            if (controlPersistSeconds is > 0)
            {
                arguments.Add("-o");
                arguments.Add($"ControlPersist={controlPersistSeconds.Value}s");
            }
        }

        if (connection.Port is > 0)
        {
            arguments.Add("-p");
            arguments.Add(connection.Port.Value.ToString(CultureInfo.InvariantCulture));
        }

        // This builder passes the user with -l rather than as user@host.
        if (!string.IsNullOrWhiteSpace(username))
        {
            arguments.Add("-l");
            arguments.Add(username);
        }

        if (!string.IsNullOrWhiteSpace(connection.Ssh.PrivateKeyPath))
        {
            var privateKeyPath = ExpandPath(connection.Ssh.PrivateKeyPath!);
            arguments.Add("-i");
            arguments.Add(privateKeyPath);
            arguments.Add("-o");
            arguments.Add("IdentitiesOnly=yes");
        }

        // Host and command must be the last two arguments, because ssh treats everything after the
        // host as the remote command.
        arguments.Add(connection.Host.Trim());
        arguments.Add(commandText);

        return new ProcessLaunchSpec
        {
            FileName = "ssh",
            Arguments = arguments,
            SanitizedArguments = arguments,
        };
    }

    /// <summary>
    /// Trims the path and expands "~" or a leading "~/" or "~\" to the user profile folder; any
    /// other path, including "~name", comes back trimmed but otherwise unchanged.
    /// </summary>
    public static string ExpandPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var trimmed = path.Trim();
        if (trimmed == "~")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        if (trimmed.StartsWith("~/", StringComparison.Ordinal) || trimmed.StartsWith(@"~\", StringComparison.Ordinal))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Both slash styles become the platform separator; for example, "~/.ssh/id_ed25519"
            // becomes the profile folder joined with ".ssh" and "id_ed25519".
            var relative = trimmed[2..]
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(home, relative);
        }

        return trimmed;
    }

    /// <summary>
    /// With null settings nothing is added, so timeouts and host-key checking fall back to the ssh
    /// config.
    /// </summary>
    private static void AddRuntimeArguments(List<string> arguments, SshRuntimeSettings? runtimeSettings)
    {
        if (runtimeSettings is null)
        {
            return;
        }

        arguments.Add("-o");
        arguments.Add($"ConnectTimeout={runtimeSettings.ConnectionTimeoutSeconds}");
        arguments.Add("-o");
        arguments.Add($"ServerAliveInterval={runtimeSettings.KeepAliveSeconds}");
        arguments.Add("-o");
        arguments.Add($"ServerAliveCountMax={runtimeSettings.ServerAliveCountMax}");
        arguments.Add("-o");
        // accept-new adds unknown hosts to known_hosts but still refuses a changed key, while yes
        // refuses any host that is not already known.
        arguments.Add(runtimeSettings.AcceptNewHostKeys ? "StrictHostKeyChecking=accept-new" : "StrictHostKeyChecking=yes");
    }
}
