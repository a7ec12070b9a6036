using Rentalia.PluginApi;

namespace RemoteAccessManager.Tests.Plugins;

public sealed class PluginFormTests
{
    [Fact]
    public async Task FieldsValidateTheirValues()
    {
        var form = new FormModel();
        var name = form.AddText("name", "Name").Required();
        var url = form.AddUrl("url", "URL", "not a url");
        var port = form.Add(new NumberField("port", "Port", "8.5") { Minimum = 1, Maximum = 65535, IntegerOnly = true });
        var mode = form.AddChoice("mode", "Mode", ["a", "b"], "c");

        async Task<string?> Error() => (await form.ValidateValuesAsync(default)).Error;

        Assert.Equal(new SubmitResult(false, "This field is required.", "name"), await form.ValidateValuesAsync(default));
        name.Value = "server";
        Assert.Equal("Enter an absolute URL.", await Error());
        url.Value = "https://example.org";
        Assert.Equal("Enter a whole number.", await Error());
        port.Value = "70000";
        Assert.Equal("Enter a value no greater than 65535.", await Error());
        port.Value = "1,5";
        Assert.Equal("Enter a number using a decimal point.", await Error());
        port.Value = "22";
        Assert.Equal("Choose one of the available values.", await Error());
        mode.Value = "b";

        form.ValidateAsync = (values, _) => Task.FromResult(SubmitResult.Failed(values["name"] + ":" + values["port"] + ":" + values.AsSettings()["mode"]));
        Assert.Equal("server:22:b", await Error());
    }

    [Fact]
    public async Task ConditionsDecideWhatIsValidated()
    {
        var dialog = new FormDialog("Connect");
        var advanced = dialog.AddCheckbox("advanced", "Advanced");
        var section = dialog.AddSection("more", "More");
        var proxy = section.AddText("proxy", "Proxy").Required();
        section.VisibleWhen(() => advanced.Value);
        var user = dialog.AddText("user", "User");
        user.RequiredWhen(() => advanced.Value);
        user.EnabledWhen(() => !advanced.Value);
        var submitted = 0;
        dialog.AddSubmitButton("Connect", _ => Task.FromResult(SubmitResult.Success() with { Error = $"{++submitted}" }));

        Assert.Equal("1", (await dialog.TrySubmitAsync(default)).Error);
        Assert.False(section.IsVisible);

        advanced.Value = true;
        Assert.Equal(new SubmitResult(false, "This field is required.", "proxy"), await dialog.TrySubmitAsync(default));
        Assert.True(user.IsRequired);
        Assert.False(user.IsEnabled);
        Assert.Equal(1, submitted);

        new FormPatch().SetValue(proxy, "http://proxy").SetValue(advanced, false).SetLabel(user, "Login").Apply();
        Assert.Equal(("http://proxy", "Login", false), (proxy.Value, user.Label, advanced.Value));
        Assert.True((await dialog.TrySubmitAsync(default)).Succeeded);
        Assert.Equal(2, submitted);
    }

    [Fact]
    public void DefinitionsRefuseDuplicateIdsAndConnectionSecrets()
    {
        var duplicate = new FormModel();
        duplicate.AddSection("s", "S").AddText("id", "A");
        duplicate.AddText("id", "B");
        Assert.Throws<InvalidOperationException>(duplicate.ValidateDefinition);

        var connection = new ConnectionForm();
        var anonymous = connection.AddCheckbox("anonymous", "Anonymous");
        connection.UseCredentialsWhen(() => !anonymous.Value);
        anonymous.Value = true;
        connection.RefreshConditions();
        Assert.False(connection.UsesCredentials);
        connection.AddPassword("secret", "Secret");
        Assert.Equal(
            "Connection forms must use Rentalia's credential editor for secrets.",
            Assert.Throws<InvalidOperationException>(connection.ValidateDefinition).Message);
    }

    [Fact]
    public void PanelActionsExplainWhyTheyAreUnavailable()
    {
        var two = new PanelSelection(["a", "b"]);
        Assert.Null(new PanelAction("open", "Open", MinimumSelection: 1).GetUnavailableReason(two));
        Assert.Equal("Select at least 3 item(s).", new PanelAction("x", "X", MinimumSelection: 3).GetUnavailableReason(two));
        Assert.Equal("Select at most 1 item(s).", new PanelAction("x", "X", MaximumSelection: 1).GetUnavailableReason(two));
        Assert.Equal("Read-only", new PanelAction("x", "X", UnavailableReason: "Read-only").GetUnavailableReason(two));
    }
}
