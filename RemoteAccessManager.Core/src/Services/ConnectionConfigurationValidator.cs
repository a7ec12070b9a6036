/*
 * Checks a loaded AppConfiguration and collects its problems as a list of ValidationIssue values
 * rather than stopping at the first one. Validate checks connections first, then tasks, then hot
 * keys across all tasks. The id sets it creates are shared across the per-item calls, so
 * duplicates between items are caught. Connection issues carry the connection id as their source,
 * and task issues carry a "task:"-prefixed id, so both kinds can sit in one list. Most findings
 * are errors; tasks that will skip connections and parameters nobody references produce warnings.
 */
using System.Text.RegularExpressions;
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Services;

public sealed class ConnectionConfigurationValidator
{
    /// <summary>
    /// Hot keys are checked in a separate pass after the per-task loop because clashes can only be
    /// found once every task's gesture is known. An empty configuration returns an empty list.
    /// </summary>
    public IReadOnlyList<ValidationIssue> Validate(AppConfiguration configuration)
    {
        var issues = new List<ValidationIssue>();
        // Ids are compared ignoring case, so "Web" and "web" count as duplicates. Connection ids
        // and task ids use separate sets, so a task may share an id with a connection.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenTaskIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var connection in configuration.Connections)
        {
            ValidateConnection(configuration.Vault, connection, seenIds, issues);
        }

        foreach (var task in configuration.Tasks)
        {
            ValidateTask(task, configuration.Connections, seenTaskIds, issues);
        }

        ValidateTaskHotKeys(configuration.Tasks, issues);

        return issues;
    }

    private static void ValidateConnection(
        VaultOptions vault,
        ConnectionDefinition connection,
        ISet<string> seenIds,
        ICollection<ValidationIssue> issues)
    {
        // The fallback text is only a label for issues and is never added to seenIds.
        var id = connection.Id ?? "(missing-id)";

        // A blank id is reported as missing and never enters the set. Several blank-id connections
        // therefore each get "required" but never "unique".
        if (string.IsNullOrWhiteSpace(connection.Id))
        {
            issues.Add(new ValidationIssue("Connection id is required.", ValidationSeverity.Error, id));
        }
        else if (!seenIds.Add(connection.Id))
        {
            issues.Add(new ValidationIssue("Connection id must be unique.", ValidationSeverity.Error, connection.Id));
        }

        if (string.IsNullOrWhiteSpace(connection.Name))
        {
            issues.Add(new ValidationIssue("Connection name is required.", ValidationSeverity.Error, id));
        }

        // Host is required only when the type parses as a built-in connection type; a plugin
        // provider type passes this check without a host.
        if (ConnectionTypeParser.TryParse(connection.Type, out _) && string.IsNullOrWhiteSpace(connection.Host))
        {
            issues.Add(new ValidationIssue("Connection host is required.", ValidationSeverity.Error, id));
        }

        // The pattern accepts lowercase letters and digits in segments joined by single '.' or
        // '-', such as "rdp" or "my-plugin.v2". It rejects "RDP", "a..b" and a trailing "-".
        if (string.IsNullOrWhiteSpace(connection.Type) ||
            !Regex.IsMatch(connection.Type, "^[a-z0-9]+(?:[.-][a-z0-9]+)*$"))
        {
            issues.Add(new ValidationIssue(
                "Connection type must be a built-in type or a valid plugin provider ID.",
                ValidationSeverity.Error,
                id));
        }

        // For a nullable port this pattern does not match null, so an unset port passes, while 0
        // or -1 is an error.
        if (connection.Port is <= 0)
        {
            issues.Add(new ValidationIssue("Connection port must be greater than zero when specified.", ValidationSeverity.Error, id));
        }

        ValidateVaultRequirements(vault, connection, id, issues);
        ValidateSecretReference(connection.UsernameRef, "usernameRef", id, issues);
        ValidateSecretReference(connection.PasswordRef, "passwordRef", id, issues);
        // The tunnel user reference is format-checked even when the tunnel is disabled.
        ValidateSecretReference(connection.Tunnel.UserRef, "tunnel.userRef", id, issues);

        if (connection.Tunnel.Enabled)
        {
            if (string.IsNullOrWhiteSpace(connection.Tunnel.Via))
            {
                issues.Add(new ValidationIssue("Tunnel requires a 'via' host.", ValidationSeverity.Error, id));
            }

            // "is not > 0" is true for null, so LocalPort and TargetPort are required when the
            // tunnel is enabled. Tunnel.Port below uses "is <= 0" and stays optional.
            if (connection.Tunnel.LocalPort is not > 0)
            {
                issues.Add(new ValidationIssue("Tunnel requires a valid localPort.", ValidationSeverity.Error, id));
            }

            if (string.IsNullOrWhiteSpace(connection.Tunnel.TargetHost))
            {
                issues.Add(new ValidationIssue("Tunnel requires a targetHost.", ValidationSeverity.Error, id));
            }

            if (connection.Tunnel.TargetPort is not > 0)
            {
                issues.Add(new ValidationIssue("Tunnel requires a valid targetPort.", ValidationSeverity.Error, id));
            }

            if (connection.Tunnel.Port is <= 0)
            {
                issues.Add(new ValidationIssue("Tunnel port must be greater than zero when specified.", ValidationSeverity.Error, id));
            }
        }

        ValidateVirtualFilesystem(connection, id, issues);
        ValidateRdpFileBrowser(connection, id, issues);
    }

    private static void ValidateVaultRequirements(
        VaultOptions vault,
        ConnectionDefinition connection,
        string connectionId,
        ICollection<ValidationIssue> issues)
    {
        // Vault settings are only demanded when the connection actually uses Vault references.
        if (!connection.UsesVaultReferences())
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(vault.Address))
        {
            issues.Add(new ValidationIssue(
                "Vault address must be configured when using Vault references.",
                ValidationSeverity.Error,
                connectionId));
        }

        if (string.IsNullOrWhiteSpace(vault.TokenEnvironmentVariable))
        {
            issues.Add(new ValidationIssue(
                "Vault tokenEnvironmentVariable must be configured when using Vault references.",
                ValidationSeverity.Error,
                connectionId));
        }
    }

    private static void ValidateSecretReference(
        string? reference,
        string propertyName,
        string connectionId,
        ICollection<ValidationIssue> issues)
    {
        // A blank reference is treated as not set rather than as invalid.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return;
        }

        if (!SecretReferenceParser.TryParse(reference, out _, out var error))
        {
            issues.Add(new ValidationIssue(
                $"{propertyName} is invalid: {error}",
                ValidationSeverity.Error,
                connectionId));
        }
    }

    private static void ValidateVirtualFilesystem(
        ConnectionDefinition connection,
        string connectionId,
        ICollection<ValidationIssue> issues)
    {
        // Virtual filesystem rules apply only to connections whose type parses as RDP.
        if (!ConnectionTypeParser.TryParse(connection.Type, out var protocol) ||
            protocol != ConnectionType.Rdp)
        {
            return;
        }

        // A null options block is replaced by defaults, so the share name and mounts are still
        // checked against default values.
        var virtualFilesystem = connection.Rdp.VirtualFilesystem ?? new RdpVirtualFilesystemOptions();

        if (!RdpVirtualFilesystemPath.TryNormalizeShareName(virtualFilesystem.ShareName, out _, out var shareError))
        {
            issues.Add(new ValidationIssue(
                $"rdp.virtualFilesystem.shareName is invalid: {shareError}",
                ValidationSeverity.Error,
                connectionId));
        }

        var normalizedPaths = new List<string>();
        for (var i = 0; i < virtualFilesystem.Mounts.Count; i++)
        {
            var mount = virtualFilesystem.Mounts[i];
            // A path that fails to normalize is reported and skipped, so it takes no part in the
            // duplicate or overlap checks below.
            if (!RdpVirtualFilesystemPath.TryNormalizeVirtualPath(mount.VirtualPath, out var normalizedVirtualPath, out var virtualError))
            {
                issues.Add(new ValidationIssue(
                    $"rdp.virtualFilesystem.mounts[{i}].virtualPath is invalid: {virtualError}",
                    ValidationSeverity.Error,
                    connectionId));
                continue;
            }

            // Both "/agent" and anything under it, such as "/agent/bin", are rejected, but
            // "/agents" is allowed.
            if (normalizedVirtualPath.Equals("/agent", StringComparison.OrdinalIgnoreCase) ||
                normalizedVirtualPath.StartsWith("/agent/", StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new ValidationIssue(
                    $"rdp.virtualFilesystem.mounts[{i}].virtualPath cannot target '/agent' because that directory is reserved for the embedded agent bootstrap.",
                    ValidationSeverity.Error,
                    connectionId));
            }

            if (string.IsNullOrWhiteSpace(mount.LocalPath))
            {
                issues.Add(new ValidationIssue(
                    $"rdp.virtualFilesystem.mounts[{i}].localPath is required.",
                    ValidationSeverity.Error,
                    connectionId));
            }

            // Mounts with a missing localPath are still kept here, so their virtual paths take
            // part in the duplicate and overlap checks.
            normalizedPaths.Add(normalizedVirtualPath);
        }

        // Produces one issue per distinct duplicated path rather than per mount: three mounts at
        // "/data" yield a single issue.
        foreach (var duplicate in normalizedPaths
            .GroupBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray())
        {
            issues.Add(new ValidationIssue(
                $"rdp.virtualFilesystem.mounts contains duplicate virtual path '{duplicate}'.",
                ValidationSeverity.Error,
                connectionId));
        }

        // Distinct keeps duplicates from being reported again as overlaps. Ordering by length puts
        // a parent path before its possible children, so only j > i needs checking.
        var orderedPaths = normalizedPaths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path.Length)
            .ToArray();

        for (var i = 0; i < orderedPaths.Length; i++)
        {
            for (var j = i + 1; j < orderedPaths.Length; j++)
            {
                // Appending "/" limits matches to real subdirectories: "/data" conflicts with
                // "/data/logs" but not with "/database".
                if (orderedPaths[j].StartsWith(orderedPaths[i] + "/", StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add(new ValidationIssue(
                        $"rdp.virtualFilesystem.mounts cannot overlap: '{orderedPaths[i]}' conflicts with '{orderedPaths[j]}'.",
                        ValidationSeverity.Error,
                        connectionId));
                }
            }
        }
    }

    private static void ValidateRdpFileBrowser(
        ConnectionDefinition connection,
        string connectionId,
        ICollection<ValidationIssue> issues)
    {
        if (!ConnectionTypeParser.TryParse(connection.Type, out var protocol) ||
            protocol != ConnectionType.Rdp)
        {
            return;
        }

        // As with the virtual filesystem, a missing block is checked as default options.
        var fileBrowser = connection.Rdp.FileBrowser ?? new RdpFileBrowserOptions();
        var normalizedTransport = RdpFileBrowserTransportModes.Normalize(fileBrowser.DefaultTransport);
        // Support is checked on the raw configured value, while the normalized form is used only
        // for the smb comparison below.
        if (!RdpFileBrowserTransportModes.IsSupported(fileBrowser.DefaultTransport))
        {
            issues.Add(new ValidationIssue(
                "rdp.fileBrowser.defaultTransport must be 'auto', 'rentaliaAgent', or 'smb'.",
                ValidationSeverity.Error,
                connectionId));
        }

        var smb = fileBrowser.Smb ?? new RdpSmbFileBrowserOptions();
        // The port must equal RdpSmbFileBrowserOptions.DefaultPort or 139. Any other value is an
        // error even when SMB is disabled.
        if (smb.Port is not (RdpSmbFileBrowserOptions.DefaultPort or 139))
        {
            issues.Add(new ValidationIssue(
                "rdp.fileBrowser.smb.port must be 445 for direct TCP hosting or 139 for NetBIOS over TCP.",
                ValidationSeverity.Error,
                connectionId));
        }

        if (string.Equals(normalizedTransport, "smb", StringComparison.Ordinal) &&
            !smb.Enabled)
        {
            issues.Add(new ValidationIssue(
                "rdp.fileBrowser.defaultTransport cannot be 'smb' when rdp.fileBrowser.smb.enabled is false.",
                ValidationSeverity.Error,
                connectionId));
        }
    }

    private static void ValidateTask(
        SavedTaskDefinition task,
        IReadOnlyList<ConnectionDefinition> connections,
        ISet<string> seenTaskIds,
        ICollection<ValidationIssue> issues)
    {
        // The "task:" prefix keeps task issue sources apart from connection ids in the shared
        // issue list.
        var taskId = string.IsNullOrWhiteSpace(task.Id) ? "task:(missing-id)" : $"task:{task.Id}";

        if (string.IsNullOrWhiteSpace(task.Id))
        {
            issues.Add(new ValidationIssue("Task id is required.", ValidationSeverity.Error, taskId));
        }
        else if (!seenTaskIds.Add(task.Id))
        {
            issues.Add(new ValidationIssue("Task id must be unique.", ValidationSeverity.Error, taskId));
        }

        if (string.IsNullOrWhiteSpace(task.Name))
        {
            issues.Add(new ValidationIssue("Task name is required.", ValidationSeverity.Error, taskId));
        }

        // Null selector lists are treated as empty.
        var targetConnectionIds = task.TargetConnectionIds ?? [];
        var targetTags = task.TargetTags ?? [];

        if (targetConnectionIds.Count == 0 && targetTags.Count == 0)
        {
            issues.Add(new ValidationIssue("Task must target at least one connection id or tag.", ValidationSeverity.Error, taskId));
        }

        // A transport whose command is blank counts as having no command.
        if (!HasTransportCommand(task.Ssh) && !HasTransportCommand(task.Rdp))
        {
            issues.Add(new ValidationIssue("Task must define at least one runnable SSH or RDP command.", ValidationSeverity.Error, taskId));
        }

        if (task.MaxParallelism <= 0)
        {
            issues.Add(new ValidationIssue("Task maxParallelism must be greater than zero.", ValidationSeverity.Error, taskId));
        }

        if (task.TimeoutSeconds <= 0)
        {
            issues.Add(new ValidationIssue("Task timeoutSeconds must be greater than zero.", ValidationSeverity.Error, taskId));
        }

        // The shell is only checked when an RDP command exists. A blank shell is accepted by
        // IsSupportedRdpShell.
        if (HasTransportCommand(task.Rdp) && !IsSupportedRdpShell(task.Rdp?.Shell))
        {
            issues.Add(new ValidationIssue("Task rdp.shell must be one of 'powershell', 'pwsh', or 'cmd'.", ValidationSeverity.Error, taskId));
        }

        ValidateTaskParameters(task, taskId, issues);

        // Which connections a task selects and which can run it are decided by the resolver. This
        // method only turns its result into issues.
        var resolution = SavedTaskTargetResolver.Resolve(task, connections);

        foreach (var missingConnectionId in resolution.MissingConnectionIds)
        {
            issues.Add(new ValidationIssue(
                $"Task references an unknown connection id '{missingConnectionId}'.",
                ValidationSeverity.Error,
                taskId));
        }

        // Skipped when unknown ids were already reported, so one misspelled id does not also raise
        // "matched nothing".
        if ((targetConnectionIds.Count > 0 || targetTags.Count > 0) &&
            resolution.SelectedConnections.Count == 0 &&
            resolution.MissingConnectionIds.Count == 0)
        {
            issues.Add(new ValidationIssue(
                "Task selectors did not match any configured connections.",
                ValidationSeverity.Error,
                taskId));
        }

        // Connections were selected, but none of them has a matching SSH or RDP command, so the
        // task cannot run anywhere.
        if (resolution.SelectedConnections.Count > 0 && resolution.Targets.Count == 0)
        {
            issues.Add(new ValidationIssue(
                "Task does not define a runnable transport command for the selected connections.",
                ValidationSeverity.Error,
                taskId));
        }

        if (resolution.UnsupportedConnections.Count > 0)
        {
            // Each skipped connection is labelled by its id, then name, then host, then
            // "(unnamed)", whichever is non-null first.
            var unsupportedConnectionSummaries = resolution.UnsupportedConnections
                .Select(connection => connection.Id ?? connection.Name ?? connection.Host ?? "(unnamed)")
                .ToArray();

            issues.Add(new ValidationIssue(
                $"Task will skip {unsupportedConnectionSummaries.Length} selected connection(s) because no matching transport command is defined: {string.Join(", ", unsupportedConnectionSummaries)}.",
                ValidationSeverity.Warning,
                taskId));
        }
    }

    private static bool HasTransportCommand(SavedTaskTransportDefinition? transport)
    {
        return !string.IsNullOrWhiteSpace(transport?.Command);
    }

    private static void ValidateTaskHotKeys(
        IReadOnlyList<SavedTaskDefinition> tasks,
        ICollection<ValidationIssue> issues)
    {
        // Only hot keys that parse are collected, paired with their canonical text so equivalent
        // spellings compare equal.
        var configuredHotKeys = new List<(string TaskId, string CanonicalText)>();

        foreach (var task in tasks)
        {
            if (string.IsNullOrWhiteSpace(task.HotKey))
            {
                continue;
            }

            var taskId = string.IsNullOrWhiteSpace(task.Id) ? "task:(missing-id)" : $"task:{task.Id}";
            // An unparsable hot key is reported and left out of the duplicate check.
            if (!SavedTaskHotKeyParser.TryParse(task.HotKey, out var gesture, out var error))
            {
                issues.Add(new ValidationIssue(
                    $"Task hotKey is invalid: {error}",
                    ValidationSeverity.Error,
                    taskId));
                continue;
            }

            configuredHotKeys.Add((taskId, gesture.CanonicalText));
        }

        // Canonical texts are grouped ignoring case. Every task in a clashing group gets its own
        // issue, so two tasks sharing a gesture yield two errors, each with its own task source.
        foreach (var duplicate in configuredHotKeys
            .GroupBy(static item => item.CanonicalText, StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Count() > 1))
        {
            foreach (var taskHotKey in duplicate)
            {
                issues.Add(new ValidationIssue(
                    $"Task hotKey '{duplicate.Key}' must be unique; it is assigned to more than one task.",
                    ValidationSeverity.Error,
                    taskHotKey.TaskId));
            }
        }
    }

    private static void ValidateTaskParameters(
        SavedTaskDefinition task,
        string taskId,
        ICollection<ValidationIssue> issues)
    {
        // Definitions are keyed ignoring case, matching how referenced placeholder names are
        // compared below.
        var definitions = new Dictionary<string, SavedTaskParameterDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in task.Parameters ?? [])
        {
            // Names are trimmed before checking; a null name becomes empty and fails
            // IsValidParameterName.
            var name = definition.Name?.Trim() ?? string.Empty;
            if (!SavedTaskParameterExpander.IsValidParameterName(name))
            {
                issues.Add(new ValidationIssue(
                    "Task parameter names must start with a letter or underscore and contain only letters, numbers, underscores, or hyphens.",
                    ValidationSeverity.Error,
                    taskId));
                continue;
            }

            // A later definition with the same name ignoring case is reported; the first one stays
            // in the dictionary.
            if (!definitions.TryAdd(name, definition))
            {
                issues.Add(new ValidationIssue(
                    $"Task parameter '{name}' is defined more than once.",
                    ValidationSeverity.Error,
                    taskId));
            }
        }

        // When the task defines no parameters, its commands' placeholders are not checked here at
        // all. A non-empty list whose names are all invalid still continues.
        if ((task.Parameters?.Count ?? 0) == 0)
        {
            return;
        }

        // References from the SSH and RDP commands are merged and de-duplicated ignoring case
        // before being checked.
        var referencedParameters = SavedTaskParameterExpander.GetReferencedParameterNames(task.Ssh?.Command)
            .Concat(SavedTaskParameterExpander.GetReferencedParameterNames(task.Rdp?.Command))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var parameter in referencedParameters)
        {
            if (!SavedTaskParameterExpander.IsValidParameterName(parameter))
            {
                // In an interpolated string "{{" is a literal brace, so the quadrupled braces
                // print as {{name}} in the message.
                issues.Add(new ValidationIssue(
                    $"Task command contains an invalid parameter placeholder '{{{{{parameter}}}}}'.",
                    ValidationSeverity.Error,
                    taskId));
                continue;
            }

            if (!definitions.ContainsKey(parameter))
            {
                issues.Add(new ValidationIssue(
                    $"Task command references undefined parameter '{{{{{parameter}}}}}'.",
                    ValidationSeverity.Error,
                    taskId));
            }
        }

        // Defined but unused parameters produce only a warning.
        foreach (var parameter in definitions.Keys)
        {
            if (!referencedParameters.Contains(parameter, StringComparer.OrdinalIgnoreCase))
            {
                issues.Add(new ValidationIssue(
                    $"Task parameter '{parameter}' is not referenced by an SSH or RDP command.",
                    ValidationSeverity.Warning,
                    taskId));
            }
        }

        // Any placeholder in an RDP command run by cmd is an error, whether or not it is defined.
        if (string.Equals(task.Rdp?.Shell?.Trim(), "cmd", StringComparison.OrdinalIgnoreCase) &&
            SavedTaskParameterExpander.ContainsParameterPlaceholders(task.Rdp?.Command))
        {
            issues.Add(new ValidationIssue(
                "Task input parameters are not supported in RDP cmd commands. Use powershell or pwsh.",
                ValidationSeverity.Error,
                taskId));
        }

        // The SSH command is always checked against the POSIX placeholder rules, whatever the RDP
        // shell is.
        var sshPlaceholderError = SavedTaskParameterExpander.GetPosixParameterPlaceholderError(task.Ssh?.Command);
        if (sshPlaceholderError is not null)
        {
            issues.Add(new ValidationIssue(
                sshPlaceholderError,
                ValidationSeverity.Error,
                taskId));
        }

        // The PowerShell rules run for every shell other than cmd, including a blank shell. The
        // cmd case was already rejected above.
        if (!string.Equals(task.Rdp?.Shell?.Trim(), "cmd", StringComparison.OrdinalIgnoreCase))
        {
            var powerShellPlaceholderError = SavedTaskParameterExpander.GetPowerShellParameterPlaceholderError(task.Rdp?.Command);
            if (powerShellPlaceholderError is not null)
            {
                issues.Add(new ValidationIssue(
                    powerShellPlaceholderError,
                    ValidationSeverity.Error,
                    taskId));
            }
        }
    }

    /// <summary>
    /// A blank shell is accepted. Names match ignoring case but are not trimmed here, unlike the
    /// "cmd" checks in ValidateTaskParameters.
    /// </summary>
    private static bool IsSupportedRdpShell(string? shell) =>
        string.IsNullOrWhiteSpace(shell) ||
        string.Equals(shell, "powershell", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(shell, "pwsh", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(shell, "cmd", StringComparison.OrdinalIgnoreCase);
}
