using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// WebSocket client: Open connects and reads in the background and reports through the
    /// events; each whole binary message goes to onBytesReceived.
    /// </summary>
    public class CPLLCWS : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onOpened;
        public Action<byte[]> onBytesReceived;
        public Action onClosed;
        public Action<string> onError;

        /// <summary>
        /// The subprotocol asked for; none is sent when empty.
        /// </summary>
        public string SubProtocol = string.Empty;

        /// <summary>
        /// Connects directly, without the system's proxy settings.
        /// </summary>
        public bool UseOwnClient;

        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object sendLock = new object();
        private string url = string.Empty;
        private volatile bool disposed;

        public void Link(string url)
        {
            onConsole?.Invoke("CPLLCWS link " + url);
            this.url = url ?? string.Empty;
        }

        /// <summary>
        /// Returns at once; onOpened follows a connection, onError a failure, and onClosed the end
        /// of the link, unless the client was disposed.
        /// </summary>
        public void Open()
        {
            onConsole?.Invoke("CPLLCWS open");
            Task.Run(Run);
        }

        public void SendBytes(byte[] bytes)
        {
            lock (sendLock)
                socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, stop.Token).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            disposed = true;
            stop.Cancel();
            socket.Dispose();
        }

        private async Task Run()
        {
            try
            {
                if (!string.IsNullOrEmpty(SubProtocol)) socket.Options.AddSubProtocol(SubProtocol);
                if (UseOwnClient) socket.Options.Proxy = null;
                await socket.ConnectAsync(new Uri(url), stop.Token).ConfigureAwait(false);
                onOpened?.Invoke();
                var chunk = new byte[8192];
                using (var message = new MemoryStream())
                {
                    while (true)
                    {
                        WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(chunk), stop.Token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        message.Write(chunk, 0, result.Count);
                        if (!result.EndOfMessage) continue;
                        if (result.MessageType == WebSocketMessageType.Binary) onBytesReceived?.Invoke(message.ToArray());
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!disposed) onError?.Invoke(ex.Message);
            }

            if (!disposed) onClosed?.Invoke();
        }
    }
}
