using System.Linq;
using Rentalia.PluginApi;

namespace Rentalia.Plugins;

public sealed record PluginPanelAvailability(
    PluginExtension Extension,
    PluginAvailability Availability);

public static class PluginAvailabilityEvaluator
{
    public static PluginAvailability CheckRequirements(
        PluginRequirements requirements,
        PluginTarget? target)
    {
        if (requirements.Context == "none")
            return PluginAvailability.Available;

        if (target is null)
            return new PluginAvailability(PluginAvailabilityState.Unavailable, "Select a target computer.");

        var reason = target.UnavailableReason;
        if (reason is not null)
            return new PluginAvailability(PluginAvailabilityState.Unavailable, reason);

        if (requirements.OperatingSystems.Length > 0
            && !requirements.OperatingSystems.Contains(target.OperatingSystem, StringComparer.OrdinalIgnoreCase))
        {
            return new PluginAvailability(
                PluginAvailabilityState.Unavailable,
                $"Requires {string.Join(" / ", requirements.OperatingSystems)}; target OS is {target.OperatingSystem}.");
        }

        var missing = requirements.Requires.Except(target.Capabilities, StringComparer.Ordinal).ToArray();
        if (missing.Length > 0)
        {
            return new PluginAvailability(
                PluginAvailabilityState.Unavailable,
                "Missing capabilities: " + string.Join(", ", missing));
        }

        if (requirements.Optional.Contains("files.writeConditional")
            && !target.Capabilities.Contains("files.writeConditional"))
        {
            return new PluginAvailability(
                PluginAvailabilityState.ReadOnly,
                "This connection does not support version-checked file writes.");
        }

        return PluginAvailability.Available;
    }

    public static async Task<PluginAvailability> CheckProviderAsync(
        PluginRequirements requirements,
        FilePanelProvider provider,
        PluginContext context,
        CancellationToken ct)
    {
        var baseline = CheckRequirements(requirements, context.Target);
        if (!baseline.CanOpen || provider.CheckAvailabilityAsync is null)
            return baseline;

        try
        {
            var providerResult = await provider.CheckAvailabilityAsync(context, ct);
            return baseline.State > providerResult.State
                ? baseline
                : providerResult;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new PluginAvailability(PluginAvailabilityState.Unavailable, ex.Message);
        }
    }

    public static async Task<IReadOnlyList<PluginPanelAvailability>> EvaluateAsync(
        PluginCatalog catalog,
        PluginPackage package,
        Func<PluginRequirements, string, CancellationToken, Task<PluginContext>> contextFactory,
        CancellationToken ct)
    {
        var result = new List<PluginPanelAvailability>();
        LoadedPlugin? loaded = null;
        try
        {
            foreach (var extension in package.FilePanels)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    if (package.Error is not null || !package.Enabled)
                    {
                        result.Add(new PluginPanelAvailability(
                            extension,
                            new PluginAvailability(
                                PluginAvailabilityState.Unavailable,
                                package.Error ?? "Enable this plugin first.")));
                        continue;
                    }

                    var dataDirectory = Path.Combine(catalog.RootDirectory, "plugin-data", package.Id);
                    var context = await contextFactory(extension.Requirements, dataDirectory, ct);
                    var availability = CheckRequirements(extension.Requirements, context.Target);
                    if (availability.CanOpen)
                    {
                        loaded ??= await catalog.LoadAsync(package, ct);
                        var provider = loaded.FilePanels.Single(panel => panel.Id == extension.Id);
                        availability = await CheckProviderAsync(extension.Requirements, provider, context, ct);
                    }
                    result.Add(new PluginPanelAvailability(extension, availability));
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    result.Add(new PluginPanelAvailability(
                        extension,
                        new PluginAvailability(PluginAvailabilityState.Unavailable, ex.Message)));
                }
            }
        }
        finally
        {
            loaded?.Dispose();
        }
        return result;
    }
}
