// Stand-in replacement for Fleck, written for this project: only the members the plug-in calls.
using System;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// One client connection. The server calls the handlers; Send writes a text message.
    /// </summary>
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Task Send(string message);
        /// <summary>Starts the closing handshake; no message is handed on after it.</summary>
        void Close();
        IWebSocketConnectionInfo ConnectionInfo { get; }
    }

    /// <summary>What the client's upgrade request told: its Origin header, or null.</summary>
    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
    }
}
