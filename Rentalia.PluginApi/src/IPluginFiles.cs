using System.Threading;
using System.Threading.Tasks;

namespace Rentalia.PluginApi;

/// <summary>Files the host makes available to a plugin operation.</summary>
public interface IPluginFiles {
   Task<PluginFile> ReadAsync(string path, CancellationToken cancellationToken);
   Task<PluginFileAccess> GetAccessAsync(string path, CancellationToken cancellationToken);
   /// <summary>
   /// The write takes the PluginFile that was read earlier, not a path.
   /// </summary>
   Task WriteAsync(PluginFile expected, byte[] bytes, CancellationToken cancellationToken);
}
