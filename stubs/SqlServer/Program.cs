// Stand-in for SQL Server (which can't be had here): listens on 127.0.0.1 at the port given first on the
// command line, runs the .sql files named after it (batches split on GO lines), then answers Mono's
// System.Data.SqlClient over TDS, running every request on one in-memory SQLite database.
// Usage: dotnet SqlServerStandIn.dll PORT [script.sql ...]
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

Engine engine = new Engine();
foreach (string file in args.Skip(1))
{
    try
    {
        engine.RunScript(File.ReadAllText(file));
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(file + ": " + ex.Message);
        return 1;
    }
}
TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, engine).Run()) { IsBackground = true }.Start();
}
