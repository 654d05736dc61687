// Runs the server stand-ins named on the command line, each on its own fixed port on 127.0.0.1,
// until the process is stopped.
// Usage: dotnet StandIns.dll <data folder> <name> [<name> ...]
using System.Net;
using System.Net.Sockets;

var dataDir = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Directory.CreateDirectory(dataDir);
foreach (var name in args.Skip(1))
{
    switch (name)
    {
        case "epay": EpayTcpStandIn.Start(dataDir); break;
        case "sql": SqlServerStandIn.Start(dataDir); break;
        case "edpsjson": EdpsJsonStandIn.Start(dataDir); break;
        case "inss": InssStandIn.Start(dataDir); break;
        case "edps": EdpsSoapStandIn.Start(dataDir); break;
        case "updates": UpdateStandIn.Start(dataDir); break;
        case "webecr": WebEcrStandIn.Start(dataDir); break;
        case "viva": VivaStandIn.Start(dataDir); break;
        case "provider": ProviderStandIn.Start(dataDir); break;
        case "mail": MailStandIn.Start(dataDir); break;
        default: Console.Error.WriteLine("unknown stand-in: " + name); return 2;
    }
    Console.WriteLine("started " + name);
}
Console.WriteLine("ready");
Thread.Sleep(Timeout.Infinite);
return 0;

static class Listen
{
    /// <summary>Serves HTTP requests under prefix (http://127.0.0.1:port/...), each on a pool thread.</summary>
    public static void Http(string prefix, Action<HttpListenerContext> serve)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => serve(context));
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Accepts TCP clients on 127.0.0.1:port, each handled on its own thread.</summary>
    public static void Tcp(int port, Action<TcpClient> handle)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try { using (client) handle(client); }
                    catch (Exception ex) { Console.Error.WriteLine($"{port}: {ex.Message}"); }
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }
}
