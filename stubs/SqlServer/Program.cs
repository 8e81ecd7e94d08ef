// The SQL Server stand-in for runs and tests here: listens on 127.0.0.1 and serves each TDS client on its own thread.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: SqlServer DATA_FOLDER [port]"); return 2; }
        var dir = Path.GetFullPath(args[0]); Directory.CreateDirectory(dir);
        int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
        var listener = new TcpListener(IPAddress.Loopback, port);
        try { listener.Start(64); }
        catch (SocketException e) { Console.Error.WriteLine($"cannot listen on 127.0.0.1:{port}: {e.Message}"); return 1; }
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {dir}");
        while (true)
        {
            var sock = listener.AcceptSocket();
            sock.NoDelay = true;
            new Thread(() => new TdsConnection(sock, dir).Run()) { IsBackground = true }.Start();
        }
    }
}
