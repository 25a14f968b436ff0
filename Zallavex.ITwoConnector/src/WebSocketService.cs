/*
 * Maintains one WebSocketSharp connection to the backend and turns its callbacks into
 * MessageReceived and ConnectionStatusChanged events. ConnectToServer drops any prior socket,
 * builds a new one with the token as credentials and a version cookie, wires the handlers and
 * connects. On open it starts a 15-second ping timer and sends an initialization response; a
 * missed pong closes the socket. A close that DisconnectFromServer did not start schedules a
 * reconnect of the same socket after five seconds. That reconnect is skipped if a disconnect came
 * first or the socket field no longer points at that instance.
 */
using System;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Timers;
using Newtonsoft.Json;
using WebSocketSharp;
using Zallavex.ITwoConnector.Models;
using WebSocketSharp.Net;

namespace Zallavex.ITwoConnector
{
    public class WebSocketService
    {
        /// <summary>
        /// Replaced on each ConnectToServer and set to null by DisconnectFromServer.
        /// WaitAndReconnect compares against it to detect a replacement.
        /// </summary>
        private WebSocket webSocket;
        /// <summary>
        /// DisconnectFromServer sets this to true, and ConnectToServer resets it to false; OnClose
        /// and WaitAndReconnect read it to decide whether to reconnect.
        /// </summary>
        private bool manualDisconnect = false;
        private Timer pingTimer;
        private readonly int pingIntervalMs = 15000;
        /// <summary>
        /// Set just before a ping and cleared when Ping returns. A timer tick that finds it still
        /// set means a ping has blocked for a whole interval.
        /// </summary>
        private bool awaitingPong = false;

        // Events
        public event EventHandler<WebSocketMessageEventArgs> MessageReceived;
        public event EventHandler<ConnectionStatusChangedEventArgs> ConnectionStatusChanged;

        public void ConnectToServer(string authToken, string serverUrl, string ITwoVersion)
        {
            // Disconnect first if already connected
            DisconnectFromServer();
            // DisconnectFromServer just set this to true; without resetting it, OnClose would
            // never reconnect the new socket.
            manualDisconnect = false;

            LoggingService.Log($"Connecting to WebSocket server: {serverUrl}");

            // Create and configure WebSocket
            webSocket = new WebSocket(serverUrl);
            // For a secure URL, only TLS 1.2 and 1.3 are offered in the handshake.
            webSocket.SslConfiguration.EnabledSslProtocols = 
                System.Security.Authentication.SslProtocols.Tls12 | 
                System.Security.Authentication.SslProtocols.Tls13;
            // The token is passed as the password under the user name "authorization". Passing
            // true sends the credentials with the first handshake request instead of waiting for a
            // challenge.
            webSocket.SetCredentials("authorization", authToken, true);
            
            webSocket.SetCookie(new Cookie("Zallavex-Connector-Version", Program.ConnectorVersion));


            // Set up event handlers
            webSocket.OnOpen += (sender, e) =>
            {
                LoggingService.Log("Connected to Zallavex backend");
                // The status is raised before the ping timer starts and before the greeting is
                // sent.
                OnConnectionStatusChanged("Connected", ConnectionStatusType.Connected);
                
                // Start ping timer to keep connection alive
                StartPingTimer();

                // Send ITwoConnector version information
                var response = new CommandResponse
                {
                    Status = "success",
                    Message = $"iTWO Connector v{Program.ConnectorVersion} initialized",
                    Payload = new { 
                        ITwoVersion = ITwoVersion
                    },
                    RequestId = null
                };
                // The greeting answers no request, so RequestId stays null. SendMessage succeeds
                // here because ReadyState is already Open inside OnOpen.
                var responseJson = JsonConvert.SerializeObject(response);
                SendMessage(responseJson);
            };

            webSocket.OnMessage += (sender, e) =>
            {
                LoggingService.Log($"WebSocket message received");
                // The raw text is passed on unparsed; subscribers decide what it means.
                OnMessageReceived(e.Data);
            };

            webSocket.OnError += (sender, e) =>
            {
                LoggingService.LogError("WebSocket error", new Exception(e.Message));
                // Errors only report a status; any reconnect is left to OnClose.
                OnConnectionStatusChanged($"Error: {e.Message}", ConnectionStatusType.Error);
            };

            webSocket.OnClose += (sender, e) =>
            {
                LoggingService.Log($"Connection closed: Code={e.Code}, Reason={e.Reason}");
                // Stops pings against a socket that is already closed.
                StopPingTimer(); // Stop ping timer when connection closes
                
                // Attempt reconnect if not closed manually
                if (!manualDisconnect)
                {
                    // The closed instance is captured so WaitAndReconnect can tell, after the
                    // delay, whether a newer socket has replaced this one.
                    var closedWebSocket = (WebSocket)sender; // Capture WebSocket instance
                    // Fire-and-forget. WaitAndReconnect catches its own Connect failures, so
                    // nothing is lost by discarding the task.
                    _ = WaitAndReconnect(closedWebSocket);
                }
            };

            // Connect to WebSocket server
            try
            {
                LoggingService.Log("Initiating WebSocket connection...");
                // A failure thrown here only reports an Error status; no reconnect is scheduled
                // from this path.
                webSocket.Connect();
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Connection failed", ex);
                OnConnectionStatusChanged($"Connection Failed", ConnectionStatusType.Error);
            }
        }

        private async Task WaitAndReconnect(WebSocket closedWebSocket)
        {
            OnConnectionStatusChanged("Waiting to reconnect...", ConnectionStatusType.Connecting);
            // If ConnectToServer runs during these 5000 ms (5 seconds), webSocket then points at
            // the new socket, and the check below returns without touching it.
            await Task.Delay(5000);

            // Only reconnect if the WebSocket hasn't been replaced or reopened meanwhile
            if (manualDisconnect || webSocket != closedWebSocket || (webSocket != null && webSocket.ReadyState == WebSocketState.Open))
            {
                return;
            }

            LoggingService.Log($"Attempting to reconnect...");
            OnConnectionStatusChanged("Reconnecting...", ConnectionStatusType.Connecting);
            try
            {
                // Reusing the closed instance keeps its handlers. A successful open therefore
                // restarts the ping timer and resends the greeting.
                closedWebSocket.Connect();
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Reconnection failed", ex);
                OnConnectionStatusChanged("Connection Failed", ConnectionStatusType.Error);
            }
        }

        /// <summary>
        /// ConnectToServer also calls this first, so every connect begins from a closed or empty
        /// state.
        /// </summary>
        public void DisconnectFromServer()
        {
            manualDisconnect = true;
            // An open socket, or one still connecting (Close waits for its handshake to end), is
            // closed and dropped. A closed one is left; setting manualDisconnect still cancels
            // any pending reconnect.
            if (webSocket != null && (webSocket.ReadyState == WebSocketState.Open || webSocket.ReadyState == WebSocketState.Connecting))
            {
                try
                {
                    LoggingService.Log("Disconnecting from WebSocket server");
                    webSocket.Close();
                    // Disconnected is raised only when there was an open or connecting socket to
                    // close.
                    OnConnectionStatusChanged("Disconnected", ConnectionStatusType.Disconnected);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Error closing WebSocket", ex);
                }
                finally
                {
                    // Cleared in finally so that even a failed Close drops the reference. A
                    // pending WaitAndReconnect then sees a mismatch and gives up.
                    webSocket = null;
                }
            }
        }

        /// <summary>
        /// Never throws: a closed socket only logs a warning. A null message fails at the Length
        /// read, so the catch logs it instead.
        /// </summary>
        public void SendMessage(string message)
        {
            try
            {
                LoggingService.Log($"Sending WebSocket message (length: {message.Length})");
                if (webSocket != null && webSocket.ReadyState == WebSocketState.Open)
                {
                    webSocket.Send(message);
                }
                else
                {
                    LoggingService.Log($"Warning: WebSocket not connected, cannot send message");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error sending message", ex);
            }
        }

        private void StartPingTimer()
        {
            // Stop existing timer if any
            StopPingTimer();

            LoggingService.Log($"Starting client-side ping timer (interval: {pingIntervalMs}ms)");
            // System.Timers.Timer raises Elapsed on thread-pool threads. A tick can therefore fire
            // while an earlier Ping is still blocking.
            pingTimer = new Timer(pingIntervalMs);
            pingTimer.Elapsed += OnPingTimerElapsed;
            pingTimer.AutoReset = true;
            pingTimer.Start();
        }

        private void StopPingTimer()
        {
            if (pingTimer != null)
            {
                pingTimer.Stop();
                pingTimer.Dispose();
                pingTimer = null;
            }
            // Cleared even when no timer existed, so a fresh connection never starts out as if a
            // pong were overdue.
            awaitingPong = false;
        }

        private void OnPingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // For example, a ping sent at 15 s that is still blocked at 30 s makes the 30 s
                // tick close the connection.
                if (awaitingPong)
                {
                    // Previous ping didn't get a pong - connection is dead
                    LoggingService.Log($"No pong received from previous ping - connection appears dead");
                    HandleDeadConnection();
                    return;
                }

                LoggingService.Log($"Sending client-side ping to server");
                awaitingPong = true;
                
                // Send ping and check if pong is received
                bool pongReceived = webSocket.Ping();
                awaitingPong = false;

                if (!pongReceived)
                {
                    LoggingService.Log($"No pong received from ping - connection appears dead");
                    HandleDeadConnection();
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error during client-side ping", ex);
                // Cleared so the next connection's first tick does not read it as a missed pong.
                awaitingPong = false;
                HandleDeadConnection();
            }
        }

        private void HandleDeadConnection()
        {
            // Closing triggers OnClose, which stops the timer and, since manualDisconnect is
            // false, schedules a reconnect. The socket is gone when a disconnect came first.
            webSocket?.Close();
        }


        /// <summary>
        /// Handlers run on the socket's callback thread, not the thread that called
        /// ConnectToServer.
        /// </summary>
        protected virtual void OnMessageReceived(string message)
        {
            MessageReceived?.Invoke(this, new WebSocketMessageEventArgs(message));
        }

        /// <summary>
        /// Handlers may run on a socket callback thread, a timer thread or a thread-pool thread
        /// after the reconnect delay.
        /// </summary>
        protected virtual void OnConnectionStatusChanged(string status, ConnectionStatusType statusType)
        {
            ConnectionStatusChanged?.Invoke(this, new ConnectionStatusChangedEventArgs(status, statusType));
        }
    }
}
