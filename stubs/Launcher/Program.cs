// The stand-in host's launcher: does the host's part in text. It starts DLPlayer (or Garteria's example)
// out of browser or in the browser, prints the screen and what happens, and takes one command a line
// (README lists them). "licence-server PORT" runs the licence server stand-in instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "licence-server") {
            var server = new LicenseServer(args.Length > 1 ? int.Parse(args[1]) : 0, Console.Out);
            Console.WriteLine("[licence server] listening on 127.0.0.1:" + server.Port);
            // Serves until the process is ended (Ctrl+C, kill); it reads no input, so it can run in the background.
            Thread.Sleep(Timeout.Infinite);
        }
        bool browser = false;
        Type app = typeof(DLPlayer.App);
        var source = new Uri(Path.Combine(AppContext.BaseDirectory, "DLPlayer.dll"));
        string query = "";
        var initParams = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++) {
            switch (args[i]) {
            case "--browser": browser = true; break;
            case "--example": app = typeof(GarteriaExample.App); break;
            case "--source": source = new Uri(args[++i]); break;
            case "--query": query = args[++i]; break;
            case "--param":
                var kv = args[++i].Split('=', 2);
                initParams[kv[0]] = kv[1];
                break;
            default:
                Console.Error.WriteLine("usage: Launcher [--browser] [--example] [--source URI] [--query ?QUERY] [--param KEY=VALUE]... | licence-server [PORT]");
                return 2;
            }
        }
        var host = Host.Start(app, !browser, new Uri(source.GetLeftPart(UriPartial.Path) + query), initParams, Console.Out);
        new Thread(() => {
            string line;
            while (!host.IsClosed && (line = Console.ReadLine()) != null) {
                host.Print("> " + line);
                host.Command(line);
            }
            host.Command("close");
        }) { IsBackground = true }.Start();
        host.ClosedHandle.WaitOne();
        // The application's own threads (the beacon loop) end with the host, as the plug-in's did.
        Environment.Exit(0);
        return 0;
    }
}
