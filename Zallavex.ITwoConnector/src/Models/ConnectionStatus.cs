/*
 * Defines the connection states and the event args that WebSocketService raises, pairing a display
 * text with a ConnectionStatusType, whenever the connection state changes.
 */
using System;

namespace Zallavex.ITwoConnector.Models
{
    public enum ConnectionStatusType
    {
        Connected,
        Disconnected,
        Connecting,
        SigningIn,
        Error
    }

    public class ConnectionStatusChangedEventArgs : EventArgs
    {
        public string Status { get; }
        public ConnectionStatusType StatusType { get; }

        public ConnectionStatusChangedEventArgs(string status, ConnectionStatusType statusType)
        {
            Status = status;
            StatusType = statusType;
        }
    }
}
