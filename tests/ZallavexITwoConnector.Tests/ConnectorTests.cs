using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zallavex.ITwoConnector.Properties;
using Zallavex.Stubs;
using static Zallavex.ITwoConnector.Tests.TestSupport;

namespace Zallavex.ITwoConnector.Tests
{
    public class ConnectorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh backend with its
        /// own ports, codes and tokens.
        /// </summary>
        private readonly ZallavexBackend backend = StartBackend();
        private readonly ITwoConnectorService connector = new ITwoConnectorService();
        /// <summary>
        /// Filled by the ConnectionStatusChanged handler on whatever thread raises it. The blocking
        /// collection lets the test thread wait for a status.
        /// </summary>
        private readonly BlockingCollection<string> statuses = new BlockingCollection<string>();

        public ConnectorTests()
        {
            connector.ConnectionStatusChanged += (sender, e) => statuses.Add(e.Status);
        }

        public void Dispose()
        {
            connector.StopConnector();
            backend.Dispose();
        }

        /// <summary>Signs in through the stand-in and connects with the stored token.</summary>
        private async Task<string> ConnectAsync()
        {
            var token = await SignedInTokenAsync(backend);
            Settings.Default.ApiUrl = backend.HttpUrl;
            await connector.StartConnectorAsync(token, backend.ServerUrl, "V25");
            Take(statuses, s => s == "Connected");
            return Take(backend.Received, m => m.Contains("initialized"));
        }

        private JObject Command(string message)
        {
            backend.Send(message);
            return JObject.Parse(Take(backend.Received, m => m.Contains("\"error\"") || m.Contains("\"success\"")));
        }

        [Fact]
        public async Task ConnectSendsInitAndStopDisconnects()
        {
            var init = JObject.Parse(await ConnectAsync());
            Assert.Equal("success", (string)init["Status"]);
            Assert.Equal("V25", (string)init["Payload"]["ITwoVersion"]);

            connector.StopConnector();
            Take(statuses, s => s == "Disconnected");
        }

        [Fact]
        public async Task RefusedTokenIsNotConnected()
        {
            await connector.StartConnectorAsync("not-issued", backend.ServerUrl, "V25");
            // websocket-sharp reports a refused handshake as a closed connection, not an error.
            Assert.Equal("Connecting...", Take(statuses, s => true));
            Assert.Equal("Waiting to reconnect...", Take(statuses, s => true));
            // No session was ever opened, so nothing reached OnMessage and Received stays empty.
            Assert.Empty(backend.Received);
        }

        [Fact]
        public async Task DroppedConnectionReconnects()
        {
            await ConnectAsync();
            // DropConnections closes every active session from the server side. The service is
            // then expected to report waiting and to connect again by itself.
            backend.DropConnections();
            Take(statuses, s => s == "Waiting to reconnect...");
            Take(statuses, s => s == "Connected");
        }

        /// <summary>Relays one connection from 127.0.0.2 to the stand-in's wss port (the stand-in
        /// wants its own port in the Host header); the stand-in's side of the handshake is held
        /// back until released, so the connector stays in its connecting state. clientClosed is set
        /// when the connector has closed its end.</summary>
        private string HeldRelay(ManualResetEventSlim accepted, ManualResetEventSlim released, ManualResetEventSlim clientClosed)
        {
            var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), backend.WssPort);
            listener.Start();
            Task.Run(() =>
            {
                var client = listener.AcceptTcpClient().GetStream();
                // Only one connection is relayed, because the listener stops right after the first
                // accept.
                listener.Stop();
                var server = new TcpClient("localhost", backend.WssPort).GetStream();
                accepted.Set();
                Task.Run(() => client.CopyTo(server)).ContinueWith(t => clientClosed.Set());
                released.Wait();
                // Server-to-client bytes, the handshake response among them, are held until
                // released is set.
                server.CopyTo(client);
            });
            return $"wss://127.0.0.2:{backend.WssPort}{ZallavexBackend.ConnectorPath}";
        }

        [Fact]
        public async Task StopWhileConnectingClosesTheSocket()
        {
            var token = await SignedInTokenAsync(backend);
            var accepted = new ManualResetEventSlim();
            var released = new ManualResetEventSlim();
            var clientClosed = new ManualResetEventSlim();
            var start = connector.StartConnectorAsync(token, HeldRelay(accepted, released, clientClosed), "V25");
            Assert.True(accepted.Wait(TimeSpan.FromSeconds(10)));

            // The release comes a second later, so StopConnector is called while the handshake
            // response is still held back.
            _ = Task.Delay(1000).ContinueWith(t => released.Set());
            connector.StopConnector();
            // The start task is awaited only after the stop; an exception from the interrupted
            // start would fail the test here.
            await start;
            // The handshake ends while the stop waits for it, so the socket may report itself open
            // (and its init send interrupted) around the stop's own statuses; what must hold is
            // that the socket is closed, not left open.
            Assert.True(clientClosed.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task RemoteCommandErrorsAreAnswered()
        {
            await ConnectAsync();

            // A request without ITwoCommand is expected to be answered with an error that keeps
            // its RequestId.
            var missing = Command("{\"RequestId\":\"r1\"}");
            Assert.Equal("error", (string)missing["Status"]);
            Assert.Equal("iTWO command is required", (string)missing["Message"]);
            Assert.Equal("r1", (string)missing["RequestId"]);

            var notJson = Command("not json");
            // Input that is not JSON still gets an error answer; only the message prefix is
            // checked.
            Assert.StartsWith("Error processing command: ", (string)notJson["Message"]);

            var unknownBoq = Command("{\"RequestId\":\"r2\",\"ITwoCommand\":\"Export\",\"BoqId\":\"missing\"}");
            Assert.Equal("Failed to download BoQ: missing", (string)unknownBoq["Message"]);
        }

        [Fact]
        public async Task RemoteCommandFetchesBoqThenNeedsChannelToITwo()
        {
            File.WriteAllText(Path.Combine(backend.BoqFolder, "b1.x84"), "<GAEB/>");
            await ConnectAsync();

            var answer = Command("{\"RequestId\":\"r3\",\"ITwoCommand\":\"Import\",\"BoqId\":\"b1\"}");
            // No iTWO runs here, so the command is expected to fail when it opens the channel,
            // after the BoQ was fetched.
            Assert.Equal("Could not open channel to iTWO", (string)answer["Message"]);
            Assert.Equal("r3", (string)answer["RequestId"]);
            // The downloaded BoQ in the temp folder is expected to be deleted. The check is
            // repeated through WaitFor because the deletion may come after the answer.
            Assert.True(WaitFor(() => !File.Exists(BoqDownloadService.GetBoqFilePath("b1"))));
        }
    }
}
