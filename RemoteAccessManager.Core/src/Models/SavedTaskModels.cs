/*
 * Shapes of a saved task: its definition with parameters, target connection ids or tags, run
 * limits, and one command set each for SSH and RDP. A snapshot type pairs a task id with its YAML
 * source and a revision string.
 */
namespace RemoteAccessManager.Core.Models;

public sealed record SavedTaskSourceSnapshot(
    string TaskId,
    string? SourceYaml,
    string Revision);

public sealed class SavedTaskDefinition
{
    public string? Id { get; set; }

    public List<SavedTaskParameterDefinition> Parameters { get; set; } = new();

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? HotKey { get; set; }

    public List<string> TargetConnectionIds { get; set; } = new();

    public List<string> TargetTags { get; set; } = new();

    /// <summary>
    /// By default a task runs on one target at a time, with a 60-second timeout.
    /// </summary>
    public int MaxParallelism { get; set; } = 1;

    public int TimeoutSeconds { get; set; } = 60;

    public bool ContinueOnError { get; set; }

    public SavedTaskTransportDefinition Ssh { get; set; } = new();

    public SavedTaskTransportDefinition Rdp { get; set; } = new();
}

public sealed class SavedTaskParameterDefinition
{
    public string? Name { get; set; }

    public string? Prompt { get; set; }

    public string? DefaultValue { get; set; }

    public bool Required { get; set; }
}

public sealed class SavedTaskTransportDefinition
{
    /// <summary>
    /// Each transport holds its own shell, working directory, command and administrator flag. Both
    /// Ssh and Rdp start as empty instances rather than null.
    /// </summary>
    public string? Shell { get; set; }

    public string? WorkingDirectory { get; set; }

    public string? Command { get; set; }

    public bool RunAsAdministrator { get; set; }
}
