// Stand-in for the SplitPay websocket server: prints what the plugin sends and sends it each line
// typed on standard input. Usage: dotnet run --project stubs/SplitPayServer -- http://127.0.0.1:5080/
using System;
using SplitPay.Server;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using var server = new SplitPayServer(prefix, Console.WriteLine);
Console.WriteLine("listening on " + prefix);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length > 0)
        await server.SendAsync(line);
}
