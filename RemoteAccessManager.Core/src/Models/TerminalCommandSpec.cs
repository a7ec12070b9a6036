/*
 * An immutable record naming an executable and its arguments, plus a host command string and a
 * window title.
 */
namespace RemoteAccessManager.Core.Models;

public sealed record TerminalCommandSpec(
    string Executable,
    IReadOnlyList<string> Arguments,
    string HostCommand,
    string Title);
