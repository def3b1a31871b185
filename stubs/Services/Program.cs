// Stand-in for the two web services that can't be had here (MMS service, shot-counter service).
// Usage: dotnet run --project stubs/Services -- [port (default 5080)]
using System;
using System.Threading;

namespace ServicesStandIn;
public static class Program
{
    public static int Main(string[] args)
    {
        int port = 5080;
        if (args.Length > 0 && (!int.TryParse(args[0], out port) || port < 0 || port > 65535))
        {
            Console.Error.WriteLine("usage: ServicesStandIn [port]");
            return 2;
        }
        using var server = new ServicesServer();
        server.Start(port);
        Console.WriteLine("MMS service:          " + server.MmsBaseUrl);
        Console.WriteLine("Shot-counter service: " + server.ShotCounterBaseUrl);
        Console.WriteLine("Serving until stdin closes or Ctrl+C.");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
        new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();
        done.Wait();
        return 0;
    }
}
