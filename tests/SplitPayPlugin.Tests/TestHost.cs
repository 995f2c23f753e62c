/*
 * Sets up each test. It points PluginContext at a Terminal loaded from terminal.json, writes the
 * plugin settings, and starts the server on a free loopback port and then the plugin. The server's
 * lines go into Received under a lock, since they arrive from its receive loops rather than the
 * test thread. Ask, Count and WaitFor read those lines, and Until polls any probe against a
 * deadline.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.SplitPayPlugin;
using Resto.Front.Api.SplitPayPlugin.Properties;
using SplitPay.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SplitPayPlugin.Tests
{
    /// <summary>
    /// Does the host's part for a test: the example's terminal data in the stand-in terminal,
    /// the plugin's settings, and the server stand-in on a free loopback port.
    /// </summary>
    public sealed class TestHost : IDisposable
    {
        /// <summary>
        /// These ids and Table1 must match entries in terminal.json.
        /// </summary>
        public static readonly Guid Order1 = Guid.Parse("0de70000-0000-0000-0000-000000000001");
        public static readonly Guid Order2 = Guid.Parse("0de70000-0000-0000-0000-000000000002");
        public const string Table1 = "7ab1e000-0000-0000-0000-000000000001";

        /// <summary>
        /// Each host loads a fresh terminal, so orders changed by one test do not carry into the
        /// next.
        /// </summary>
        public readonly Terminal Terminal = Terminal.Load("terminal.json");
        public readonly int Port = FreePort();
        public readonly List<string> Received = new List<string>();
        public SplitPayServer Server;
        public Resto.Front.Api.SplitPayPlugin.SplitPayPlugin Plugin;

        public TestHost(bool startServer = true, bool startPlugin = true)
        {
            // The one Terminal serves the plugin as operations, notifications and log, so the
            // tests read its lines and orders.
            PluginContext.Operations = Terminal;
            PluginContext.Notifications = Terminal;
            PluginContext.Log = Terminal;
            var inns = new StringCollection();
            inns.AddRange(new[] { "Кухня|7701234567", "Бар|7707654321" });
            var settings = Settings.Default;
            // The plugin dials by ws the same port that the server listens on by http.
            settings["websocket_server"] = $"ws://127.0.0.1:{Port}/";
            settings["pos_id"] = "pos-1";
            settings["token"] = "secret-token";
            settings["pin"] = "1234";
            settings["payment_type"] = "SplitPay";
            settings["discount_type"] = "SplitPay скидка";
            settings["close_order"] = true;
            settings["pos_inn"] = inns;
            if (startServer)
                StartServer();
            if (startPlugin)
            {
                Plugin = new Resto.Front.Api.SplitPayPlugin.SplitPayPlugin();
                // Waiting for getTimeout means the plugin is connected before the test starts;
                // without a server, the constructor returns at once.
                if (startServer)
                    WaitFor("\"getTimeout\"");
            }
        }

        /// <summary>
        /// The callback locks Received because the server calls it from its own tasks.
        /// </summary>
        public void StartServer() => Server = new SplitPayServer($"http://127.0.0.1:{Port}/", line => { lock (Received) Received.Add(line); });

        /// <summary>Sends a request as the server does and returns the plugin's reply.</summary>
        public JObject Ask(string method, object data = null, string id = null)
        {
            id = id ?? Guid.NewGuid().ToString();
            // A reused id may already have replies, so WaitFor skips that many and returns the new
            // one.
            var before = Count(id);
            // Missing data is sent as an empty object, and info always names the sender as test.
            Server.SendAsync(JsonConvert.SerializeObject(new { id, method, data = data ?? new { }, info = new { from = "test" } })).Wait();
            return JObject.Parse(WaitFor($"\"id\":\"{id}\"", before));
        }

        public int Count(string text)
        {
            lock (Received)
                return Received.Count(l => l.Contains(text));
        }

        /// <summary>The next line that the server got containing text, after the first skip of them.</summary>
        public string WaitFor(string text, int skip = 0) =>
            Until(() => { lock (Received) return Received.Where(l => l.Contains(text)).Skip(skip).FirstOrDefault(); });

        public static T Until<T>(Func<T> probe, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            T result;
            // Polling goes on while the probe gives null or false; any other value, such as true
            // or a found line, ends it.
            while ((result = probe()) == null || result.Equals(false))
            {
                // The test fails with "timed out" once the deadline passes, 20 seconds by default.
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(50);
            }
            return result;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port, and the listener is stopped so the server can
            // take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // The plugin is disposed before the server, and either may be null when it was never
            // started.
            Plugin?.Dispose();
            Server?.Dispose();
        }
    }
}
