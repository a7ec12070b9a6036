using RemoteAccessManager.Core.Models;
using RemoteAccessManager.Core.Services;

namespace RemoteAccessManager.Examples;

public static class CoreExample
{
    public static void Run()
    {
        var configuration = new AppConfiguration
        {
            Connections =
            [
                new() { Id = "web-ssh", Name = "Web", Type = "ssh", Host = "web.example", Port = 2222, Group = "Prod", Tags = ["linux"] },
                new() { Id = "web-rdp", Name = "Web", Type = "rdp", Host = "web.example", Group = "Prod" },
                new() { Id = "db", Name = "Database", Type = "ssh", Host = "", Group = "Prod/Data", PasswordRef = "kv/db#password" },
            ],
            Tasks =
            [
                new()
                {
                    Id = "logs", Name = "Tail logs", TargetTags = ["linux"],
                    Parameters = [new() { Name = "file", DefaultValue = "/var/log/syslog" }],
                    Ssh = new() { Command = "tail -n 20 {{file}}" },
                },
            ],
        };

        Console.WriteLine("Connection tree:");
        PrintTree(new ConnectionTreeBuilder().BuildTree(configuration.Connections), "  ");

        Console.WriteLine("Validation issues:");
        foreach (var issue in new ConnectionConfigurationValidator().Validate(configuration))
        {
            Console.WriteLine($"  {issue.DisplayMessage}");
        }

        var expanded = SavedTaskParameterExpander.Expand(
            configuration.Tasks[0],
            new Dictionary<string, string> { ["file"] = "/var/log/auth.log" });
        Console.WriteLine($"Expanded task 'logs':{Environment.NewLine}{expanded.Ssh.Command}");

        var ssh = SshCommandBuilder.BuildConnectionCommand(configuration.Connections[0], "admin", new SshRuntimeSettings());
        Console.WriteLine($"SSH command for 'web-ssh': {ssh.ToSanitizedCommandLine()}");
    }

    private static void PrintTree(IEnumerable<ConnectionTreeNode> nodes, string indent)
    {
        foreach (var node in nodes)
        {
            Console.WriteLine($"{indent}{node.DisplayName}{(string.IsNullOrEmpty(node.SecondaryText) ? "" : $" ({node.SecondaryText})")}");
            PrintTree(node.Children, indent + "  ");
        }
    }
}
