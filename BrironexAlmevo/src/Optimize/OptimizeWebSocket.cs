using Brironex.Almevo.Utility;
using System;
using WebSocketSharp;

namespace Brironex.Almevo.Optimize
{
    /// <summary>
    /// The optimiser's socket (WebConfig.OPTIMIZE_SOCKET_URL). Its callbacks arrive off the host's
    /// thread; Connect returns at once and OnOpen follows.
    /// </summary>
    class OptimizeWebSocket
    {
        private WebSocket webSocket = new WebSocket(WebConfig.OPTIMIZE_SOCKET_URL);

        public void RegisterOpen(EventHandler onOpen)
        {
            webSocket.OnOpen += onOpen;
        }

        public void RegisterMessage(EventHandler<MessageEventArgs> onMessage)
        {
            webSocket.OnMessage += onMessage;
        }

        public void RegisterError(EventHandler<ErrorEventArgs> onError)
        {
            webSocket.OnError += onError;
        }

        public void Connect()
        {
            webSocket.ConnectAsync();
        }

        public void Send(string message)
        {
            webSocket.Send(message);
        }

        public void Close()
        {
            webSocket.CloseAsync();
        }
    }
}
