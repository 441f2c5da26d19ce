// Stand-in for the maker's game server (GamingCloud API, not available here): starts GameServer from the command line.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port = -1;
        string dir = null;
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--assets") dir = args[++i];
        }
        for (var d = new DirectoryInfo(Directory.GetCurrentDirectory()); dir == null && d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "src", "StreamingAssets"))) dir = Path.Combine(d.FullName, "src", "StreamingAssets");
        if (dir == null) { Console.Error.WriteLine("No --assets given and no src/StreamingAssets found."); return 1; }
        if (port < 0)
        {
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "workspace_settings.json")));
            port = new Uri((string)settings[0]["servers"]["PRODUCTION"]).Port;
        }
        var done = new ManualResetEventSlim();
        using var server = new GameServer(port, dir);
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
        server.Start();
        Console.WriteLine("Game server stand-in listening on http://127.0.0.1:" + server.Port);
        done.Wait();
        return 0;
    }
}
