/*
 * Result and streaming types for a command run remotely. They carry the final exit code, timeout
 * flag, duration and captured output, each output piece tagged with its stream name, and an
 * exception type that carries a character limit.
 */
namespace RemoteAccessManager.Core.Models;

public sealed record RemoteCommandExecutionResult
{
    public int ExitCode { get; init; }

    public bool TimedOut { get; init; }

    public TimeSpan Duration { get; init; }

    public string StandardOutput { get; init; } = string.Empty;

    public string StandardError { get; init; } = string.Empty;
}

public sealed record RemoteCommandOutputChunk(
    string Stream,
    string Text);

public sealed class RemoteCommandOutputLimitExceededException : InvalidOperationException
{
    public int MaximumCharacters { get; }
}
