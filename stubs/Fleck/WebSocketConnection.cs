// Stand-in replacement for Fleck, written for this project: only the members the plug-in calls.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// A server-side connection over the framework's WebSocket: raises OnOpen, then OnMessage for
    /// each text message, then OnClose once the peer closes or the connection breaks.
    /// </summary>
    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly WebSocket _socket;
        // The framework's WebSocket allows one send at a time; Send is called without waiting.
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private volatile bool _closing;

        public WebSocketConnection(WebSocket socket, string origin)
        {
            _socket = socket;
            Origin = origin;
        }

        public IWebSocketConnectionInfo ConnectionInfo => this;
        public string Origin { get; }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = _ => { };

        public async Task Send(string message)
        {
            await _sendLock.WaitAsync();
            try
            {
                if (_socket.State == WebSocketState.Open)
                    await _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception) { } // the connection is gone; Run raises OnClose
            finally { _sendLock.Release(); }
        }

        public void Close()
        {
            _closing = true;
            _ = SendClose();
        }

        private async Task SendClose()
        {
            await _sendLock.WaitAsync();
            try { await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
            catch (Exception) { } // the connection is gone; Run raises OnClose
            finally { _sendLock.Release(); }
        }

        internal void Abort() => _socket.Abort();

        internal async Task Run()
        {
            OnOpen();
            var buffer = new byte[8192];
            try
            {
                while (true)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    if (result.MessageType == WebSocketMessageType.Text && !_closing)
                        OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                }
            }
            catch (Exception) { } // broken or aborted connection
            OnClose();
        }
    }
}
