/*
 * Contract for persisting connection and saved task definitions under a working directory. Updates
 * and task deletion identify their target by an existing id. That id is passed separately from any
 * replacement definition, so the lookup key does not depend on the new definition's contents.
 */
using RemoteAccessManager.Core.Models;

namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionConfigurationWriter
{
    Task AddConnectionAsync(string workingDirectory, ConnectionDefinition connection, CancellationToken cancellationToken);

    Task UpdateConnectionAsync(string workingDirectory, string existingConnectionId, ConnectionDefinition connection, CancellationToken cancellationToken);

    Task AddTaskAsync(string workingDirectory, SavedTaskDefinition task, CancellationToken cancellationToken);

    Task UpdateTaskAsync(string workingDirectory, string existingTaskId, SavedTaskDefinition task, CancellationToken cancellationToken);

    Task DeleteTaskAsync(string workingDirectory, string existingTaskId, CancellationToken cancellationToken);
}
