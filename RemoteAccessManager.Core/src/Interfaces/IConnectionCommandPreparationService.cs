/*
 * Contract that asynchronously produces an IConnectionCommandService instance for command
 * execution.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionCommandPreparationService
{
    Task<IConnectionCommandService> PrepareAsync(CancellationToken cancellationToken);
}
