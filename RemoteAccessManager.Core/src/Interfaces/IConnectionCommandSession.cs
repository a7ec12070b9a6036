/*
 * Command service extended with flags for a Windows target and for being current.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface IConnectionCommandSession : IConnectionCommandService
{
    bool IsWindows { get; }

    bool IsCurrent { get; }
}
