namespace RemoteAccessManager.Agent.Diagnostics;

/// <summary>
/// Writes timestamped lines to the console and appends them to the agent's log file.
/// </summary>
public static class AgentConsoleLog
{
    private static readonly object Gate = new();

    public static string LogFilePath { get; } = Path.Combine(Path.GetTempPath(), "RemoteAccessManager.Agent.Host.log");

    public static void Write(string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}";
        lock (Gate)
        {
            Console.WriteLine(line);
            try
            {
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The console line stands even when the log file cannot be written.
            }
        }
    }
}
