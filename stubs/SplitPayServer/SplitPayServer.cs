// Stand-in for the SplitPay websocket server: listens on a loopback prefix, accepts the plugin's
// websocket, hands on the connect line and every text message it gets, and sends what it is given.
// It makes up no answers of its own.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SplitPay.Server
{
    public class SplitPayServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Action<string> output;
        private WebSocket socket;

        /// <param name="prefix">e.g. http://127.0.0.1:5080/</param>
        /// <param name="output">gets the connect line and each message, one per call</param>
        public SplitPayServer(string prefix, Action<string> output)
        {
            this.output = output;
            listener.Prefixes.Add(prefix);
            listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    if (!context.Request.IsWebSocketRequest)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                        continue;
                    }
                    var webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                    output($"connect {context.Request.RawUrl} Authorization: {context.Request.Headers["Authorization"]}");
                    socket = webSocket;
                    _ = ReceiveAsync(webSocket);
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
                catch (Exception ex)
                {
                    output("accept failed: " + ex.Message);
                }
            }
        }

        private async Task ReceiveAsync(WebSocket webSocket)
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (webSocket.State == WebSocketState.Open)
                {
                    var result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (webSocket.State == WebSocketState.CloseReceived)
                            await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        output(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
                // the plugin went away without a close handshake
            }
            output("disconnect");
        }

        /// <summary>Sends one text message, waiting for a connection if none is open.</summary>
        public async Task SendAsync(string text)
        {
            while (socket?.State != WebSocketState.Open)
                await Task.Delay(100);
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        /// <summary>Closes the open connection, as a server going away does.</summary>
        public Task CloseAsync() =>
            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

        public void Dispose()
        {
            try
            {
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
                // a connection that the plugin was closing at the same time
            }
        }
    }
}
