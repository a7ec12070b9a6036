/*
 * Contract for remote command execution. Availability is queried synchronously, and ExecuteAsync
 * can stream output chunks through an optional progress sink before returning the result.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionCommandService
{
    ConnectionServiceAvailability GetAvailability();

    Task<RemoteCommandExecutionResult> ExecuteAsync(
        CommandExecutionRequest request,
        IProgress<RemoteCommandOutputChunk>? outputProgress,
        CancellationToken cancellationToken);
}
