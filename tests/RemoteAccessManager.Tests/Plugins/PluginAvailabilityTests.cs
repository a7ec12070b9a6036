using Rentalia.PluginApi;
using Rentalia.Plugins;

namespace RemoteAccessManager.Tests.Plugins;

public sealed class PluginAvailabilityTests
{
    private static readonly PluginTarget Linux = new("t", "Target", false, "Linux", [PluginCapabilities.ReadFiles]);

    private static readonly PluginRequirements Files = new()
    {
        Context = "target",
        Requires = [PluginCapabilities.ReadFiles],
        OperatingSystems = ["Linux"],
    };

    private static PluginAvailability Check(PluginRequirements requirements, PluginTarget? target) =>
        PluginAvailabilityEvaluator.CheckRequirements(requirements, target);

    [Fact]
    public void RequirementsAreCheckedAgainstTheTarget()
    {
        Assert.Equal(PluginAvailability.Available, Check(new PluginRequirements { Context = "none" }, null));
        Assert.Equal(PluginAvailability.Available, Check(Files, Linux));
        Assert.Equal(new(PluginAvailabilityState.Unavailable, "Select a target computer."), Check(Files, null));
        Assert.Equal(new(PluginAvailabilityState.Unavailable, "Offline"), Check(Files, Linux with { UnavailableReason = "Offline" }));
        Assert.Equal(
            new(PluginAvailabilityState.Unavailable, "Requires Windows / macOS; target OS is Linux."),
            Check(Files with { OperatingSystems = ["Windows", "macOS"] }, Linux));
        Assert.Equal(new(PluginAvailabilityState.Unavailable, "Missing capabilities: files.read"), Check(Files, Linux with { Capabilities = [] }));

        var readOnly = Check(Files with { Optional = [PluginCapabilities.WriteFilesConditionally] }, Linux);
        Assert.Equal(PluginAvailabilityState.ReadOnly, readOnly.State);
        Assert.True(readOnly.CanOpen);
    }

    [Fact]
    public async Task ProviderCheckCanOnlyWorsenTheBaseline()
    {
        var context = new PluginContext(Linux, null!, null!, "");
        var calls = 0;
        Task<IFilePanelSession> Open(PluginContext _, CancellationToken __) => throw new NotSupportedException();
        FilePanelProvider Provider(Func<PluginAvailability> check) =>
            new("p", "P", Open, (_, _) => { calls++; return Task.FromResult(check()); });

        var readOnly = new PluginAvailability(PluginAvailabilityState.ReadOnly, "provider");
        Assert.Equal(readOnly, await PluginAvailabilityEvaluator.CheckProviderAsync(Files, Provider(() => readOnly), context, default));

        var withOptional = Files with { Optional = [PluginCapabilities.WriteFilesConditionally] };
        var baseline = await PluginAvailabilityEvaluator.CheckProviderAsync(withOptional, Provider(() => PluginAvailability.Available), context, default);
        Assert.Equal(PluginAvailabilityState.ReadOnly, baseline.State);

        var thrown = await PluginAvailabilityEvaluator.CheckProviderAsync(Files, Provider(() => throw new IOException("gone")), context, default);
        Assert.Equal(new(PluginAvailabilityState.Unavailable, "gone"), thrown);

        calls = 0;
        await PluginAvailabilityEvaluator.CheckProviderAsync(Files, Provider(() => PluginAvailability.Available), context with { Target = null! }, default);
        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task EvaluateLoadsEnabledPackagesOnly()
    {
        using var root = new PluginRoot();
        var package = await root.DiscoverAsync("sample.notes");
        Task<PluginContext> Context(PluginRequirements _, string data, CancellationToken __) =>
            Task.FromResult(new PluginContext(Linux, null!, null!, data));

        var available = Assert.Single(await PluginAvailabilityEvaluator.EvaluateAsync(root.Catalog, package, Context, default));
        Assert.Equal(("notes", PluginAvailability.Available), (available.Extension.Id, available.Availability));

        var disabled = Assert.Single(await PluginAvailabilityEvaluator.EvaluateAsync(root.Catalog, package with { Enabled = false }, Context, default));
        Assert.Equal(new(PluginAvailabilityState.Unavailable, "Enable this plugin first."), disabled.Availability);
    }
}
