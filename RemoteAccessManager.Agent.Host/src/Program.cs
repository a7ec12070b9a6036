/*
 * Runs a Windows console host that keeps an agent alive over an RDP dynamic virtual channel and
 * restarts it in a loop until the process is asked to stop. Startup installs fatal-exception
 * logging, rejects non-Windows systems, logs process identity, and kills other processes in the
 * same session whose names belong to this assembly's name family. Each attempt creates a
 * transport, waits for the channel to open, starts the agent host, and then waits for the first of
 * two events: the channel closing or faulting, or the multiplexer completing. One cancellation
 * source, cancelled by Ctrl+C or process exit, ends every wait and the loop, while failures are
 * logged and retried after a fixed delay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using RemoteAccessManager.Agent.Diagnostics;
using RemoteAccessManager.Agent.Hosting;
using RemoteAccessManager.Agent.Shell;
using RemoteAccessManager.Agent.SystemManagement;
using RemoteAccessManager.RdpNative.Transport;

internal class Program
{
    /// <summary>
    /// Exit codes are 0 after a requested stop, 1 when an exception escapes the loop, 2 when not
    /// running on Windows, and 3 when the transport reports itself unavailable.
    /// </summary>
    private static async Task<int> MainAsync(string[] args)
    {
        // These handlers are attached before any other work, so failures in the later startup
        // steps are still logged. This handler only logs and, when interactive, pauses the
        // console; it does not prevent termination.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            AgentConsoleLog.Write("[fatal] AppDomain.CurrentDomain.UnhandledException fired.");

            if (eventArgs.ExceptionObject is Exception exception)
            {
                AgentConsoleLog.Write(exception.ToString());
            }
            else
            {
                AgentConsoleLog.Write($"Unhandled exception object: {eventArgs.ExceptionObject ?? "<null>"}");
            }

            AgentConsoleLog.Write($"IsTerminating={eventArgs.IsTerminating}");
            AgentConsoleLog.Write($"LogFile={AgentConsoleLog.LogFilePath}");
            PauseOnAbnormalExitForDebugging();
        };

        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            AgentConsoleLog.Write("[fatal] TaskScheduler.UnobservedTaskException fired.");
            AgentConsoleLog.Write(eventArgs.Exception.ToString());
            AgentConsoleLog.Write($"LogFile={AgentConsoleLog.LogFilePath}");
            // Marking the exception observed means unawaited faulted tasks are only logged here.
            eventArgs.SetObserved();
        };

        try
        {
            if (!OperatingSystem.IsWindows())
            {
                AgentConsoleLog.Write("RemoteAccessManager.Agent.Host is supported only on Windows.");
                return 2;
            }

            // The source is disposed when MainAsync returns, but the Ctrl+C and ProcessExit
            // handlers stay registered. That is why CancelLifetime tolerates a disposed source.
            using var lifetimeCts = new CancellationTokenSource();

            Console.CancelKeyPress += (_, eventArgs) =>
            {
                // Setting Cancel stops the runtime from terminating the process at once, so the
                // loop can leave through cancellation and return 0.
                eventArgs.Cancel = true;
                AgentConsoleLog.Write("Ctrl+C received. Stopping RemoteAccessManager.Agent.Host...");
                CancelLifetime(lifetimeCts);
            };

            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                CancelLifetime(lifetimeCts);
            };

            var currentProcess = Process.GetCurrentProcess();
            var assembly = Assembly.GetExecutingAssembly();
            var assemblyName = assembly.GetName();
            var version =
                assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
                assemblyName.Version?.ToString() ??
                "unknown";
            var processFamilyName = assemblyName.Name ?? "RemoteAccessManager.Agent.Host";

            AgentConsoleLog.Write(
                $"RemoteAccessManager.Agent.Host starting. " +
                $"Version={version}, PID={Environment.ProcessId}, WindowsSessionId={currentProcess.SessionId}, " +
                $"User={Environment.UserDomainName}\\{Environment.UserName}, Machine={Environment.MachineName}.");
            AgentConsoleLog.Write($"ProcessPath={Environment.ProcessPath ?? "<unknown>"}");
            AgentConsoleLog.Write($"WorkingDirectory={Environment.CurrentDirectory}");
            AgentConsoleLog.Write($"BaseDirectory={AppContext.BaseDirectory}");
            AgentConsoleLog.Write($"LogFile={AgentConsoleLog.LogFilePath}");
            AgentConsoleLog.Write(args.Length == 0 ? "Arguments=<none>" : $"Arguments={string.Join(' ', args.Select(QuoteArgument))}");

            // Runs once before the first attempt, so other same-family instances in this session
            // are gone before this one opens the channel.
            StopPreviousInstances(currentProcess, processFamilyName);

            AgentConsoleLog.Write("Supervisor mode is enabled. The process will keep retrying and will restart the RENTALIA host after transport or handshake failures.");

            var attempt = 0;
            while (!lifetimeCts.IsCancellationRequested)
            {
                attempt++;
                var runLabel = $"attempt {attempt}";
                AgentConsoleLog.Write($"[{runLabel}] Initializing RENTALIA DVC transport.");

                try
                {
                    // A new transport is created for each attempt. Await using disposes it at the
                    // end of the iteration, including on the early return and on exceptions.
                    await using var dvcTransport = new RentaliaDvcTransport();
                    if (!dvcTransport.Status.IsAvailable)
                    {
                        AgentConsoleLog.Write($"[{runLabel}] {dvcTransport.Status.Message}");
                        // Returning here leaves the loop without retrying, unlike the failures
                        // that are caught below.
                        return 3;
                    }

                    // hostActive is read with Volatile in OnStatusChanged, which can run on a
                    // thread other than the loop's. Closed or Faulted statuses raised before the
                    // handshake completes are only logged and do not complete channelEndedTcs.
                    int hostActive = 0;
                    // RunContinuationsAsynchronously keeps the awaiting loop from resuming inline
                    // on the thread that raises StatusChanged.
                    TaskCompletionSource<RentaliaDvcAdapterStatus> channelEndedTcs =
                        new(TaskCreationOptions.RunContinuationsAsynchronously);
                    RentaliaDvcAdapterStatus lastStatus = dvcTransport.Status;

                    void OnStatusChanged(object? s, RentaliaDvcAdapterStatus status)
                    {
                        lastStatus = status;
                        AgentConsoleLog.Write($"[{runLabel}] [RENTALIA DVC:{status.State}] {status.Message}");

                        if (Volatile.Read(ref hostActive) != 0 &&
                            status.State is RentaliaDvcChannelState.Closed or RentaliaDvcChannelState.Faulted)
                        {
                            // TrySetResult ignores later calls, so only the first Closed or
                            // Faulted status after activation is kept.
                            channelEndedTcs.TrySetResult(status);
                        }
                    }

                    dvcTransport.StatusChanged += OnStatusChanged;

                    try
                    {
                        AgentConsoleLog.Write($"[{runLabel}] Initial transport state: {lastStatus.State}. {lastStatus.Message}");
                        AgentConsoleLog.Write($"[{runLabel}] Waiting for the RENTALIA Dynamic Virtual Channel in the current RDP session...");
                        // Lifetime cancellation surfaces here as OperationCanceledException, and
                        // the filtered catch below turns it into a clean break.
                        await dvcTransport.WaitForOpenAsync(lifetimeCts.Token).ConfigureAwait(false);

                        AgentConsoleLog.Write($"[{runLabel}] RENTALIA Dynamic Virtual Channel is open.");
                        AgentConsoleLog.Write($"[{runLabel}] Starting the RENTALIA agent host. Client handshake timeout is disabled for debugging.");
                        // The host is declared after the transport in an inner scope, so it is
                        // disposed first, at the end of this try block and before the handler is
                        // removed.
                        await using var agentHost = new RentaliaAgentHost(
                            dvcTransport,
                            sessionFactory: null,
                            healthProvider: null,
                            systemManagementProvider: null,
                            endpointInfo: null,
                            Timeout.InfiniteTimeSpan);

                        await agentHost.StartAsync(lifetimeCts.Token).ConfigureAwait(false);
                        // The flag is set only after StartAsync returns, so only channel endings
                        // after a completed handshake recycle the host.
                        Volatile.Write(ref hostActive, 1);
                        AgentConsoleLog.Write($"[{runLabel}] RENTALIA handshake completed. Agent host is ready and will stay alive until the DVC closes, faults, or the process is stopped.");

                        // WaitAsync cancels only this wait, not the two underlying tasks. If
                        // neither ends, Ctrl+C lands in the cancellation catch.
                        var finished = await Task.WhenAny(channelEndedTcs.Task, agentHost.Multiplexer.Completion)
                            .WaitAsync(lifetimeCts.Token)
                            .ConfigureAwait(false);

                        // When the protocol session ends, its result is wrapped as the inner
                        // exception of an IOException. The general catch logs it and the loop
                        // retries.
                        if (finished == agentHost.Multiplexer.Completion)
                        {
                            var protocolException = await agentHost.Multiplexer.Completion.ConfigureAwait(false);
                            throw new IOException(
                                "The RENTALIA protocol session ended. Recycling the agent host.",
                                protocolException);
                        }

                        var statusAtChannelEnd = await channelEndedTcs.Task.ConfigureAwait(false);
                        AgentConsoleLog.Write($"[{runLabel}] Transport transitioned to {statusAtChannelEnd.State}. Recycling the agent host.");
                    }
                    finally
                    {
                        // Unsubscribing stops later status events from this transport from
                        // reaching this attempt's captured state.
                        dvcTransport.StatusChanged -= OnStatusChanged;
                    }
                }
                catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception)
                {
                    AgentConsoleLog.Write($"[{runLabel}] RemoteAccessManager.Agent.Host run failed.");
                    AgentConsoleLog.Write(exception.ToString());
                }

                // Catches a stop request that arrived while a failure was being logged, before the
                // delay starts.
                if (lifetimeCts.IsCancellationRequested)
                {
                    break;
                }

                // The delay is fixed with no backoff. For example, if attempt 1 fails, attempt 2
                // starts about 3 seconds later.
                var reconnectDelayMs = 3_000;
                AgentConsoleLog.Write($"[{runLabel}] Restarting in {reconnectDelayMs} ms.");

                try
                {
                    await Task.Delay(reconnectDelayMs, lifetimeCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (lifetimeCts.IsCancellationRequested)
                {
                    break;
                }
            }

            AgentConsoleLog.Write("RemoteAccessManager.Agent.Host stopped.");
            return 0;
        }
        catch (Exception exception)
        {
            AgentConsoleLog.Write("[fatal] RemoteAccessManager.Agent.Host terminated because of an unhandled exception.");
            AgentConsoleLog.Write(exception.ToString());
            AgentConsoleLog.Write($"LogFile={AgentConsoleLog.LogFilePath}");
            PauseOnAbnormalExitForDebugging();
            return 1;
        }
    }

    private static int Main(string[] args)
    {
        // Blocks the main thread until the async body finishes and uses its result as the process
        // exit code.
        return MainAsync(args).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Formats an argument for the log only. Empty, whitespace-only or space-containing arguments
    /// are quoted with inner quotes escaped, so a "b becomes "a \"b". Arguments containing only
    /// tabs but other text are left unquoted.
    /// </summary>
    internal static string QuoteArgument(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument) ||
            argument.Contains(' '))
        {
            return "\"" + argument.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
        }

        return argument;
    }

    /// <summary>
    /// ProcessExit can fire after the using above has disposed the source, so
    /// ObjectDisposedException is swallowed rather than thrown from a shutdown handler.
    /// </summary>
    internal static void CancelLifetime(CancellationTokenSource cancellationTokenSource)
    {
        try
        {
            if (!cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Returns at once when there is no interactive console or input is redirected. Otherwise it
    /// waits up to 15 seconds for Enter. Any exception is swallowed because callers are already on
    /// fatal paths.
    /// </summary>
    internal static void PauseOnAbnormalExitForDebugging()
    {
        try
        {
            if (!Environment.UserInteractive || Console.IsInputRedirected)
            {
                return;
            }

            AgentConsoleLog.Write("Fatal exit detected. Press Enter to close now, or wait up to 15 seconds.");
            _ = Task.Run(Console.ReadLine).Wait(TimeSpan.FromSeconds(15));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches case-insensitively on the exact family name or the family name plus "-". For family
    /// "RemoteAccessManager.Agent.Host", the name "RemoteAccessManager.Agent.Host-2" matches but
    /// "RemoteAccessManager.Agent.Hostx" does not. Each match has its whole process tree killed and
    /// gets a 5 second exit wait.
    /// </summary>
    internal static void StopPreviousInstances(Process currentProcess, string processFamilyName)
    {
        try
        {
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    // Reading SessionId or ProcessName of another process can throw. The
                    // per-process catch logs the error and moves on to the next process.
                    if (process.Id == currentProcess.Id ||
                        process.SessionId != currentProcess.SessionId)
                    {
                        continue;
                    }

                    var processName = process.ProcessName;
                    if (!processName.Equals(processFamilyName, StringComparison.OrdinalIgnoreCase) &&
                        !processName.StartsWith(processFamilyName + "-", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    AgentConsoleLog.Write(
                        $"Stopping previous agent instance. PID={process.Id}, ProcessName={processName}, SessionId={process.SessionId}.");
                    process.Kill(entireProcessTree: true);
                    if (!process.WaitForExit(milliseconds: 5_000))
                    {
                        AgentConsoleLog.Write($"Previous agent instance PID={process.Id} did not exit within 5000 ms.");
                    }
                }
                catch (Exception exception)
                {
                    AgentConsoleLog.Write(
                        $"Stopping a previous agent instance failed for PID={SafeGetProcessId(process)}. {exception.GetType().Name}: {exception.Message}");
                }
                finally
                {
                    // Every Process object returned by GetProcesses is disposed, whether it was
                    // skipped, killed or failed.
                    process.Dispose();
                }
            }
        }
        catch (Exception exception)
        {
            AgentConsoleLog.Write($"Enumerating previous agent instances failed. {exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Process.Id can throw for some processes. This is used inside the catch above so that
    /// building the log message cannot raise a second exception.
    /// </summary>
    internal static string SafeGetProcessId(Process process)
    {
        try
        {
            return process.Id.ToString();
        }
        catch
        {
            return "<unknown>";
        }
    }
}
