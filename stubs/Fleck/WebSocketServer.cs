// Stand-in replacement for Fleck, written for this project: only the members the plug-in calls.
// The WebSocket protocol itself is the framework's (WebSocket.CreateFromStream); this file binds
// the port, answers the HTTP upgrade and hands each connection to the configuration delegate.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly Uri _location;
        private readonly bool _supportDualStack;
        private readonly List<WebSocketConnection> _connections = new List<WebSocketConnection>();
        private TcpListener _listener;

        public WebSocketServer(string location, bool supportDualStack)
        {
            _location = new Uri(location);
            _supportDualStack = supportDualStack;
        }

        /// <summary>
        /// Binds and listens at once, so a taken port throws here; connections are then accepted
        /// in the background.
        /// </summary>
        public void Start(Action<IWebSocketConnection> config)
        {
            var address = _location.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(_location.Host);
            _listener = new TcpListener(address, _location.Port);
            if (_supportDualStack && address.AddressFamily == AddressFamily.InterNetworkV6)
                _listener.Server.DualMode = true;
            _listener.Start();
            _ = AcceptLoop(_listener, config);
        }

        /// <summary>Closes the listening socket, which frees the port, and every open connection.</summary>
        public void Dispose()
        {
            _listener?.Stop();
            _listener = null;
            lock (_connections)
            {
                foreach (var connection in _connections) connection.Abort();
                _connections.Clear();
            }
        }

        private async Task AcceptLoop(TcpListener listener, Action<IWebSocketConnection> config)
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // the listener was stopped
                _ = Serve(client, config);
            }
        }

        private async Task Serve(TcpClient client, Action<IWebSocketConnection> config)
        {
            using (client)
            {
                var stream = client.GetStream();
                var headers = await ReadUpgradeHeaders(stream);
                if (headers == null || !headers.TryGetValue("Sec-WebSocket-Key", out string key)) return;

                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + AcceptGuid)));
                byte[] response = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    $"Sec-WebSocket-Accept: {accept}\r\n\r\n");
                await stream.WriteAsync(response);

                var socket = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
                var connection = new WebSocketConnection(socket, headers.GetValueOrDefault("Origin"));
                lock (_connections) _connections.Add(connection);
                config(connection);
                await connection.Run();
                lock (_connections) _connections.Remove(connection);
            }
        }

        /// <summary>
        /// Reads the request head byte by byte (nothing past it) and returns its header fields, or
        /// null when it ends early.
        /// </summary>
        private static async Task<Dictionary<string, string>> ReadUpgradeHeaders(NetworkStream stream)
        {
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0 || head.Length > 16384) return null;
                head.Append((char)one[0]);
            }
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in head.ToString().Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return headers;
        }
    }
}
