using RemoteAccessManager.Core.Models;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Tests.Core;

public sealed class SavedTaskTests
{
    private static SavedTaskDefinition Task(string? ssh = null, string? rdp = null, string? shell = null) => new()
    {
        Id = "task",
        Name = "Task",
        Parameters = [new() { Name = "name", DefaultValue = "it's" }],
        Ssh = new() { Command = ssh },
        Rdp = new() { Command = rdp, Shell = shell },
    };

    [Fact]
    public void ResolverSelectsByIdAndTagAndSortsOutTheRest()
    {
        var ssh = new ConnectionDefinition { Id = "a", Type = "ssh", Tags = ["web"] };
        var rdp = new ConnectionDefinition { Id = "b", Type = "rdp", Tags = ["web"] };
        var plugin = new ConnectionDefinition { Id = "c", Type = "plugin.s3", Tags = ["WEB"] };
        var other = new ConnectionDefinition { Id = "d", Type = "ssh" };
        var task = Task(ssh: "uptime");
        task.TargetConnectionIds = ["A", "missing"];
        task.TargetTags = ["web"];

        var resolution = SavedTaskTargetResolver.Resolve(task, [ssh, rdp, plugin, other, ssh]);

        Assert.Equal([ssh, rdp, plugin], resolution.SelectedConnections);
        var target = Assert.Single(resolution.Targets);
        Assert.Equal((ssh, ConnectionType.Ssh, task.Ssh), (target.Connection, target.ConnectionType, target.Transport));
        Assert.Equal([rdp, plugin], resolution.UnsupportedConnections);
        Assert.Equal(["missing"], resolution.MissingConnectionIds);
    }

    [Fact]
    public void ExpanderQuotesValuesForEachShell()
    {
        var expanded = SavedTaskParameterExpander.Expand(
            Task(ssh: "echo {{ name }} '{{name}}'", rdp: "Write-Output {{name}}"),
            new Dictionary<string, string>());

        Assert.Equal("__rentalia_task_input_0='it'\"'\"'s'\necho \"${__rentalia_task_input_0}\" ''\"${__rentalia_task_input_0}\"''", expanded.Ssh.Command);
        Assert.Equal("$__rentalia_task_input_0 = 'it''s'\nWrite-Output ${__rentalia_task_input_0}", expanded.Rdp.Command);

        var supplied = SavedTaskParameterExpander.Expand(Task(ssh: "ls {{NAME}}"), new Dictionary<string, string> { ["name"] = "/tmp" });
        Assert.StartsWith("__rentalia_task_input_0='/tmp'\n", supplied.Ssh.Command);

        var typographic = SavedTaskParameterExpander.Expand(Task(rdp: "Write-Output {{name}}"), new Dictionary<string, string> { ["name"] = "it’s; ‘x‛" });
        Assert.StartsWith("$__rentalia_task_input_0 = 'it’’s; ‘‘x‛‛'\n", typographic.Rdp.Command);
    }

    [Theory]
    [InlineData("echo $(date) {{name}}", null, null)]
    [InlineData("let x={{name}}", null, null)]
    [InlineData("echo \\{{name}}", null, null)]
    [InlineData("# {{name}}", null, null)]
    [InlineData("echo ${{name}}", null, null)]
    [InlineData("echo arr[{{name}}]", null, null)]
    [InlineData("echo {{undefined}}", null, null)]
    [InlineData(null, "Write-Output '{{name}}'", null)]
    [InlineData(null, "Write-Output `{{name}}", null)]
    [InlineData(null, "param($x) {{name}}", null)]
    [InlineData(null, "<# {{name}} #>", null)]
    [InlineData(null, "echo {{name}}", "cmd")]
    public void ExpanderRefusesUnsafeTemplates(string? ssh, string? rdp, string? shell)
    {
        Assert.Throws<InvalidOperationException>(() =>
            SavedTaskParameterExpander.Expand(Task(ssh, rdp, shell), new Dictionary<string, string>()));
    }

    [Fact]
    public void ExpanderRefusesMissingRequiredValues()
    {
        var task = Task(ssh: "echo {{name}}");
        task.Parameters[0].Required = true;
        task.Parameters[0].DefaultValue = null;

        Assert.Throws<InvalidOperationException>(() => SavedTaskParameterExpander.Expand(task, new Dictionary<string, string>()));
        Assert.Equal(["name", "other"], SavedTaskParameterExpander.GetReferencedParameterNames("{{name}} {{ other }} {{NAME}}"));
        Assert.False(SavedTaskParameterExpander.IsValidParameterName("1st"));
    }

    [Fact]
    public void HotKeysParseNormalizeAndFormat()
    {
        Assert.True(SavedTaskHotKeyParser.TryParse(" control + shift + f5 ", out var gesture, out _));
        Assert.Equal(new SavedTaskHotKeyGesture(SavedTaskHotKeyModifiers.Ctrl | SavedTaskHotKeyModifiers.Shift, "F5"), gesture);
        Assert.Equal("Ctrl+Shift+F5", gesture.CanonicalText);
        Assert.True(SavedTaskHotKeyParser.TryNormalize("shift+cmd+alt+k", out var normalized, out _));
        Assert.Equal("Alt+Shift+Meta+K", normalized);
        Assert.True(SavedTaskHotKeyParser.TryNormalize(" ", out normalized, out _));
        Assert.Null(normalized);

        Assert.False(SavedTaskHotKeyParser.TryParse("Shift+A", out _, out var error));
        Assert.Equal("Hot key must include Ctrl, Alt, or Meta. Shift alone is not sufficient.", error);
        Assert.False(SavedTaskHotKeyParser.TryParse("Ctrl+Control+A", out _, out error));
        Assert.Equal("Hot key contains the 'Ctrl' modifier more than once.", error);
        Assert.False(SavedTaskHotKeyParser.TryParse("Ctrl+A+B", out _, out error));
        Assert.Equal("Hot key must contain exactly one non-modifier key.", error);
        Assert.False(SavedTaskHotKeyParser.TryParse("Ctrl+F25", out _, out _));
        Assert.False(SavedTaskHotKeyParser.TryParse("Ctrl++A", out _, out _));
        Assert.Throws<ArgumentException>(() => SavedTaskHotKeyParser.Format(new(SavedTaskHotKeyModifiers.Shift, "A")));
    }
}
