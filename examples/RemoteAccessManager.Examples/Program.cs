using RemoteAccessManager.Examples;

switch (args.FirstOrDefault())
{
    case "core":
        CoreExample.Run();
        return 0;
    case "protocol":
        await ProtocolExample.RunAsync();
        return 0;
    case "plugins":
        await PluginsExample.RunAsync();
        return 0;
    default:
        Console.Error.WriteLine("usage: RemoteAccessManager.Examples core|protocol|plugins");
        return 1;
}
