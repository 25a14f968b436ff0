/*
 * Wraps one received WebSocket text message so it can be raised as an event.
 */
using System;

namespace Zallavex.ITwoConnector.Models
{
    public class WebSocketMessageEventArgs : EventArgs
    {
        public string Message { get; }

        public WebSocketMessageEventArgs(string message)
        {
            Message = message;
        }
    }
}
