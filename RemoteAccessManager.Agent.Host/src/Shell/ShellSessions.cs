using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace RemoteAccessManager.Agent.Shell;

/// <summary>A running shell: its standard input, its merged standard output and error, and its exit.</summary>
public interface IShellSession : IAsyncDisposable
{
    ValueTask WriteInputAsync(ReadOnlyMemory<byte> input, CancellationToken cancellationToken);

    IAsyncEnumerable<byte[]> ReadOutputAsync(CancellationToken cancellationToken);

    Task<int> WaitForExitAsync(CancellationToken cancellationToken);
}

public interface IShellSessionFactory
{
    IShellSession Start();
}

/// <summary>Starts the system's shell (cmd.exe on Windows, /bin/sh elsewhere) with redirected streams.</summary>
public sealed class ShellSessionFactory : IShellSessionFactory
{
    public IShellSession Start() => new ProcessShellSession(new ProcessStartInfo(OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh")
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
    });
}

/// <summary>A shell process behind pipes; it has no terminal, so there is no size to change.</summary>
public sealed class ProcessShellSession(ProcessStartInfo startInfo) : IShellSession
{
    private readonly Process _process = Process.Start(startInfo) ?? throw new InvalidOperationException($"'{startInfo.FileName}' did not start.");

    public async ValueTask WriteInputAsync(ReadOnlyMemory<byte> input, CancellationToken cancellationToken)
    {
        try
        {
            await _process.StandardInput.BaseStream.WriteAsync(input, cancellationToken);
            await _process.StandardInput.BaseStream.FlushAsync(cancellationToken);
        }
        catch (IOException)
        {
            // The shell has exited; its remaining output and its exit still come back.
        }
    }

    public async IAsyncEnumerable<byte[]> ReadOutputAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var output = Channel.CreateUnbounded<byte[]>();
        async Task PumpAsync(Stream source)
        {
            var buffer = new byte[4096];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await output.Writer.WriteAsync(buffer[..read], cancellationToken);
            }
        }

        _ = Task.WhenAll(PumpAsync(_process.StandardOutput.BaseStream), PumpAsync(_process.StandardError.BaseStream))
            .ContinueWith(pumps => output.Writer.TryComplete(pumps.Exception), TaskScheduler.Default);
        await foreach (var chunk in output.Reader.ReadAllAsync(cancellationToken))
        {
            yield return chunk;
        }
    }

    public async Task<int> WaitForExitAsync(CancellationToken cancellationToken)
    {
        await _process.WaitForExitAsync(cancellationToken);
        return _process.ExitCode;
    }

    public ValueTask DisposeAsync()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The shell has exited already.
        }

        _process.Dispose();
        return ValueTask.CompletedTask;
    }
}
