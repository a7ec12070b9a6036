using System.Diagnostics;
using RemoteAccessManager.Agent.Health;
using RemoteAccessManager.Agent.Shell;
using RemoteAccessManager.Agent.SystemManagement;
using RemoteAccessManager.Protocol;
using RemoteAccessManager.Protocol.Abstractions;
using RemoteAccessManager.Protocol.Control;
using RemoteAccessManager.Protocol.Multiplexing;

namespace RemoteAccessManager.Agent.Hosting;

/// <summary>
/// Who and where the agent runs, as its HelloAck reports it.
/// </summary>
public sealed record RentaliaAgentEndpointInfo(string WindowsUser, string MachineName, int SessionId, bool IsAdministrator)
{
    public static RentaliaAgentEndpointInfo Current
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return new($"{Environment.UserDomainName}\\{Environment.UserName}", Environment.MachineName, process.SessionId, Environment.IsPrivilegedProcess);
        }
    }
}

/// <summary>
/// Serves the shell, health and system protocols to the RENTALIA client on the other end of a transport.
/// </summary>
public sealed class RentaliaAgentHost : IAsyncDisposable
{
    public RentaliaAgentHost(
        IRentaliaTransport transport,
        IShellSessionFactory? sessionFactory,
        IHealthMetricsProvider? healthProvider,
        ISystemManagementProvider? systemManagementProvider,
        RentaliaAgentEndpointInfo? endpointInfo,
        TimeSpan handshakeTimeout)
    {
        var endpoint = endpointInfo ?? RentaliaAgentEndpointInfo.Current;
        var helloAck = new RentaliaHelloAckPayload
        {
            WindowsUser = endpoint.WindowsUser,
            MachineName = endpoint.MachineName,
            SessionId = endpoint.SessionId,
            IsAdministrator = endpoint.IsAdministrator,
        };
        Multiplexer = new RentaliaMultiplexer(transport, RentaliaEndpointRole.Agent, helloAck: helloAck, handshakeTimeout: handshakeTimeout);
        Multiplexer.RegisterProtocolHandler(RentaliaConstants.ShellProtocol, new ShellProtocolHandler(sessionFactory ?? new ShellSessionFactory()));
        Multiplexer.RegisterProtocolHandler(RentaliaConstants.HealthProtocol, new HealthProtocolHandler(healthProvider ?? new HealthMetricsProvider()));
        Multiplexer.RegisterProtocolHandler(RentaliaConstants.SystemProtocol, new SystemProtocolHandler(systemManagementProvider ?? new SystemManagementProvider()));
    }

    public RentaliaMultiplexer Multiplexer { get; }

    public Task StartAsync(CancellationToken cancellationToken) => Multiplexer.StartAsync(cancellationToken);

    public ValueTask DisposeAsync() => Multiplexer.DisposeAsync();
}
