/*
 * Reports whether a named tool is available, the path it resolved to if any, and a message. Every
 * member except the path must be set on creation.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class ToolDetectionResult
{
    public required string Name { get; init; }

    public string? ResolvedPath { get; init; }

    public required bool IsAvailable { get; init; }

    public required string Message { get; init; }
}
