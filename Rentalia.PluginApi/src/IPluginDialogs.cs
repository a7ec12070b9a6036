using System.Threading;
using System.Threading.Tasks;

namespace Rentalia.PluginApi;

/// <summary>Host-owned presentation for plugin-declared data, not plugin-owned UI controls.</summary>
public interface IPluginDialogs {
    Task<bool> ShowAsync(FormDialog dialog, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both calls return only a bool; ConfirmAsync takes plain text rather than a FormDialog.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, CancellationToken cancellationToken = default);
}
