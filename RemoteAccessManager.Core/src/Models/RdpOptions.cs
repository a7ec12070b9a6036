/*
 * Option classes for RDP sessions, nested from RdpOptions down to the file browser and its SMB
 * settings. String constants and helpers cover the file browser transport name. For the nullable
 * booleans, null leaves the setting unset rather than forcing it on or off.
 */
namespace RemoteAccessManager.Core.Models;

public sealed class RdpOptions
{
    public bool HiDpi { get; set; }

    public bool MapMacShortcuts { get; set; }

    public bool IgnoreCertificate { get; set; }

    public bool? ClipboardEnabled { get; set; }

    public bool? AudioPlayback { get; set; }

    public bool? StartFullscreen { get; set; }

    /// <summary>
    /// Unlike the other plain flags, dynamic resolution defaults to on.
    /// </summary>
    public bool DynamicResolution { get; set; } = true;

    public bool? MultiMonitor { get; set; }

    public string? Scaling { get; set; }

    public RdpVirtualFilesystemOptions VirtualFilesystem { get; set; } = new RdpVirtualFilesystemOptions();

    public RdpFileBrowserOptions FileBrowser { get; set; } = new RdpFileBrowserOptions();
}

public sealed class RdpFileBrowserOptions
{
    /// <summary>
    /// Defaults to auto. Normalize maps any stored text to one of the three mode constants.
    /// </summary>
    public string DefaultTransport { get; set; } = RdpFileBrowserTransportModes.Auto;

    public RdpSmbFileBrowserOptions Smb { get; set; } = new RdpSmbFileBrowserOptions();
}

public sealed class RdpSmbFileBrowserOptions
{
    /// <summary>
    /// Standard SMB port, used as the initial value of Port.
    /// </summary>
    public const int DefaultPort = 445;

    public bool Enabled { get; set; } = true;

    public int Port { get; set; } = DefaultPort;

    public string? Domain { get; set; }
}

public static class RdpFileBrowserTransportModes
{
    public const string Auto = "auto";
    public const string RentaliaAgent = "rentaliaAgent";
    public const string Smb = "smb";

    /// <summary>
    /// Trims and lower-cases the input, then maps the agent aliases to rentaliaAgent and smb to
    /// Smb. Null, blank or any other text, including auto itself, becomes Auto. Examples: " Agent "
    /// gives rentaliaAgent, and "ftp" gives auto.
    /// </summary>
    public static string Normalize(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "rentalia" or "rentaliaagent" or "ramuxagent" or "rentalia-agent" or "agent" => RentaliaAgent,
            Smb => Smb,
            _ => Auto
        };
    }

    /// <summary>
    /// Blank input counts as supported. Otherwise it accepts auto plus every alias Normalize
    /// recognizes, so "ftp" returns false even though Normalize would quietly turn it into auto.
    /// This alias list must be kept in step with the one in Normalize.
    /// </summary>
    public static bool IsSupported(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        var normalized = value.Trim().ToLowerInvariant();
        return normalized is Auto or "rentalia" or "rentaliaagent" or "ramuxagent" or "rentalia-agent" or "agent" or Smb;
    }
}
