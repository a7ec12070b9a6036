using System.Diagnostics;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using RemoteAccessManager.Protocol.SystemManagement;

namespace RemoteAccessManager.Agent.SystemManagement;

public interface ISystemManagementProvider
{
    SystemSnapshotResponsePayload GetSnapshot(SystemSnapshotRequestPayload request);

    SystemActionResponsePayload Execute(SystemActionRequestPayload request);
}

/// <summary>
/// Lists this machine's processes, network endpoints and (on Windows) services, and acts on them.
/// </summary>
public sealed class SystemManagementProvider : ISystemManagementProvider
{
    private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

    public SystemSnapshotResponsePayload GetSnapshot(SystemSnapshotRequestPayload request)
    {
        var snapshot = new SystemSnapshotResponsePayload { RequestId = request.RequestId, Capabilities = GetCapabilities() };
        if (request.IncludeProcesses)
        {
            snapshot.Processes.AddRange(Process.GetProcesses().Select(ToProcessInfo));
        }

        if (request.IncludeNetwork)
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            snapshot.NetworkEndpoints.AddRange(properties.GetActiveTcpConnections().Select(connection => new SystemNetworkEndpoint
            {
                Protocol = "TCP",
                LocalAddress = connection.LocalEndPoint.Address.ToString(),
                LocalPort = connection.LocalEndPoint.Port,
                RemoteAddress = connection.RemoteEndPoint.Address.ToString(),
                RemotePort = connection.RemoteEndPoint.Port,
                State = connection.State.ToString(),
            }));
            snapshot.NetworkEndpoints.AddRange(properties.GetActiveTcpListeners().Select(endpoint => new SystemNetworkEndpoint
            {
                Protocol = "TCP", LocalAddress = endpoint.Address.ToString(), LocalPort = endpoint.Port, State = "Listen",
            }));
            if (request.IncludeUdp)
            {
                snapshot.NetworkEndpoints.AddRange(properties.GetActiveUdpListeners().Select(endpoint => new SystemNetworkEndpoint
                {
                    Protocol = "UDP", LocalAddress = endpoint.Address.ToString(), LocalPort = endpoint.Port,
                }));
            }
        }

        if (request.IncludeServices)
        {
            if (OperatingSystem.IsWindows())
            {
                snapshot.Services.AddRange(ListServices());
            }
            else
            {
                snapshot.Warnings.Add("Services are listed only on Windows.");
            }
        }

        return snapshot;
    }

    public SystemActionResponsePayload Execute(SystemActionRequestPayload request)
    {
        try
        {
            var message = request.Action switch
            {
                SystemActionKind.TerminateProcess or SystemActionKind.TerminateProcessTree => Terminate(request),
                _ when !OperatingSystem.IsWindows() => throw new PlatformNotSupportedException("Service control is not supported on this system."),
                _ => ControlService(request),
            };
            return new SystemActionResponsePayload { RequestId = request.RequestId, Succeeded = true, Message = message };
        }
        catch (Exception exception)
        {
            return new SystemActionResponsePayload { RequestId = request.RequestId, Message = exception.Message };
        }
    }

    private static SystemCapabilities GetCapabilities() => new()
    {
        OperatingSystem = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : Environment.OSVersion.Platform.ToString(),
        OperatingSystemVersion = Environment.OSVersion.VersionString,
        ServiceManager = OperatingSystem.IsWindows() ? "Service Control Manager" : string.Empty,
        IsElevated = Environment.IsPrivilegedProcess,
        CanListNetwork = true,
        CanListProcesses = true,
        CanListServices = OperatingSystem.IsWindows(),
        CanTerminateProcesses = true,
        CanControlServices = OperatingSystem.IsWindows(),
    };

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<SystemServiceInfo> ListServices() => ServiceController.GetServices().Select(service => new SystemServiceInfo
    {
        Name = service.ServiceName,
        DisplayName = service.DisplayName,
        Status = service.Status.ToString(),
        StartType = service.StartType.ToString(),
    });

    private static SystemProcessInfo ToProcessInfo(Process process)
    {
        using (process)
        {
            DateTimeOffset? started = null;
            try
            {
                started = process.StartTime.ToUniversalTime();
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                // Not every process lets this user read its start time.
            }

            return new SystemProcessInfo { ProcessId = process.Id, Name = process.ProcessName, WorkingSetBytes = process.WorkingSet64, StartTimeUtc = started };
        }
    }

    private static string Terminate(SystemActionRequestPayload request)
    {
        var processId = request.ProcessId ?? throw new ArgumentException("A process id is required.");
        using var process = Process.GetProcessById(processId);
        process.Kill(entireProcessTree: request.Action == SystemActionKind.TerminateProcessTree);
        process.WaitForExit(5_000);
        return $"Process {processId} was terminated.";
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string ControlService(SystemActionRequestPayload request)
    {
        var name = string.IsNullOrWhiteSpace(request.ServiceName) ? throw new ArgumentException("A service name is required.") : request.ServiceName;
        using var service = new ServiceController(name);
        switch (request.Action)
        {
            case SystemActionKind.StartService:
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                break;
            case SystemActionKind.StopService:
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                break;
            case SystemActionKind.RestartService:
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                break;
            case SystemActionKind.EnableService or SystemActionKind.DisableService:
                using (var configure = Process.Start("sc.exe", ["config", name, "start=", request.Action == SystemActionKind.EnableService ? "auto" : "disabled"]))
                {
                    configure.WaitForExit();
                    if (configure.ExitCode != 0)
                    {
                        throw new InvalidOperationException($"sc.exe config {name} exited with code {configure.ExitCode}.");
                    }
                }

                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(request), request.Action, "Unknown system action.");
        }

        return $"Service {name}: {request.Action} done.";
    }
}
