// The host's part and no more: fills the stand-in terminal from a data file, sets PluginContext,
// creates the plugin as the host does, opens the file's new orders once the plugin has connected,
// and disposes the plugin at the end of standard input.
// Usage: dotnet run --project example -- example/terminal.json
using System;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.SplitPayPlugin;

var terminal = Terminal.Load(args.Length > 0 ? args[0] : "example/terminal.json");
PluginContext.Operations = terminal;
PluginContext.Notifications = terminal;
PluginContext.Log = terminal;

var plugin = new SplitPayPlugin();
_ = Task.Run(async () =>
{
    while (!terminal.HasLine("Notification: SplitPay: Соединение установлено"))
        await Task.Delay(200);
    foreach (var order in terminal.NewOrders)
        terminal.OpenOrder(order);
});

while (Console.ReadLine() != null) { }
plugin.Dispose();
