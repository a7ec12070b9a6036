/*
 * Clipboard text access with an availability flag; reads may yield null, and writes report
 * success.
 */
namespace RemoteAccessManager.Core.Interfaces;

public interface ITextClipboardService
{
    bool IsAvailable { get; }

    Task<string?> TryGetTextAsync(CancellationToken cancellationToken);

    Task<bool> TrySetTextAsync(string text, CancellationToken cancellationToken);
}
