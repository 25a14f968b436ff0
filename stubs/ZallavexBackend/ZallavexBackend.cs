// Stand-in for the Zallavex backend, which can't be had here. It is not the real service: it
// serves just what the connector calls, on this machine only:
// - wss://localhost:<wssPort>/iwo-connector, the connector's WebSocket link (TLS 1.2, the
//   self-signed localhost.pfx beside it), open only to a token it issued and has not revoked;
// - http://localhost:<httpPort>, the web app's sign-in pages, the OAuth token and revoke
//   endpoints, the GraphQL query for a BoQ download URL and the BoQ files of one folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;
using AuthenticationSchemes = WebSocketSharp.Net.AuthenticationSchemes;
using HttpBasicIdentity = WebSocketSharp.Net.HttpBasicIdentity;
using NetworkCredential = WebSocketSharp.Net.NetworkCredential;

namespace Zallavex.Stubs
{
    public class ZallavexBackend : IDisposable
    {
        public const string ConnectorPath = "/iwo-connector";
        private const string BoqFilesPath = "/boq-files/";

        private readonly ConcurrentDictionary<string, KeyValuePair<string, string>> codes = new ConcurrentDictionary<string, KeyValuePair<string, string>>();
        private readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();
        private WebSocketServer webSocketServer;
        private HttpListener httpListener;

        /// <summary>Every message a connector has sent, in the order received.</summary>
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();
        public string BoqFolder { get; }
        public int WssPort { get; private set; }
        public int HttpPort { get; private set; }
        public string ServerUrl => $"wss://localhost:{WssPort}{ConnectorPath}";
        /// <summary>Both the API URL and the web app URL of the connector's settings.</summary>
        public string HttpUrl => $"http://localhost:{HttpPort}";

        public ZallavexBackend(string boqFolder)
        {
            BoqFolder = boqFolder;
        }

        /// <summary>Starts both servers; a port of 0 takes a free one.</summary>
        public void Start(int wssPort = 0, int httpPort = 0)
        {
            WssPort = wssPort != 0 ? wssPort : FreePort();
            HttpPort = httpPort != 0 ? httpPort : FreePort();

            webSocketServer = new WebSocketServer(IPAddress.Loopback, WssPort, true);
            var certificate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx");
            webSocketServer.SslConfiguration.ServerCertificate = new X509Certificate2(certificate, "");
            webSocketServer.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            webSocketServer.AuthenticationSchemes = AuthenticationSchemes.Basic;
            webSocketServer.UserCredentialsFinder = identity =>
            {
                var password = (identity as HttpBasicIdentity)?.Password;
                return identity.Name == "authorization" && Accepts(password) ? new NetworkCredential(identity.Name, password) : null;
            };
            webSocketServer.AddWebSocketService<ConnectorSession>(ConnectorPath, session => session.Backend = this);
            webSocketServer.Start();

            httpListener = new HttpListener();
            httpListener.Prefixes.Add(HttpUrl + "/");
            httpListener.Start();
            new Thread(ServeHttp) { IsBackground = true }.Start();
        }

        public bool Accepts(string token)
        {
            return token != null && tokens.ContainsKey(token);
        }

        /// <summary>Sends a message (a CommandRequest JSON) to every connected connector.</summary>
        public void Send(string message)
        {
            webSocketServer.WebSocketServices[ConnectorPath].Sessions.Broadcast(message);
        }

        /// <summary>Closes every connector's connection from the server side.</summary>
        public void DropConnections()
        {
            var sessions = webSocketServer.WebSocketServices[ConnectorPath].Sessions;
            foreach (var id in sessions.ActiveIDs)
            {
                sessions.CloseSession(id);
            }
        }

        public void Dispose()
        {
            webSocketServer?.Stop();
            httpListener?.Close();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void ServeHttp()
        {
            while (httpListener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = httpListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Answer(context);
                    }
                    catch (Exception ex)
                    {
                        // The listener may already have answered and closed the response itself.
                        Console.Error.WriteLine($"{context.Request.Url}: {ex.Message}");
                    }
                });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = request.Url.AbsolutePath;
                if (request.HttpMethod == "GET" && path == "/authorize-itwo-connector")
                {
                    Authorize(request.QueryString, response);
                }
                else if (request.HttpMethod == "GET" && path == "/authorize-itwo-connector-success")
                {
                    Write(response, 200, "text/html", "<html><body><h2>Signed in to Zallavex</h2><p>You can close this window.</p></body></html>");
                }
                else if (request.HttpMethod == "POST" && path == "/internal/oauth/token")
                {
                    IssueToken(HttpUtility.ParseQueryString(ReadBody(request)), response);
                }
                else if (request.HttpMethod == "POST" && path == "/internal/oauth/revoke")
                {
                    var token = HttpUtility.ParseQueryString(ReadBody(request))["token"];
                    tokens.TryRemove(token ?? "", out _);
                    Write(response, 200, "text/plain", "");
                }
                else if (request.HttpMethod == "POST" && path == "/internal/graphql")
                {
                    GraphQL(request, response);
                }
                else if (request.HttpMethod == "GET" && path.StartsWith(BoqFilesPath))
                {
                    var file = BoqFile(HttpUtility.UrlDecode(path.Substring(BoqFilesPath.Length)));
                    if (file == null)
                    {
                        Write(response, 404, "text/plain", "Not found");
                    }
                    else
                    {
                        Write(response, 200, "application/octet-stream", File.ReadAllBytes(file));
                    }
                }
                else
                {
                    Write(response, 404, "text/plain", "Not found");
                }
            }
            catch (Exception ex)
            {
                Write(response, 500, "text/plain", ex.Message);
            }
        }

        /// <summary>The web app's sign-in page: the user is taken as signed in, and the browser
        /// goes back to the redirect_uri with a new code and the same state.</summary>
        private void Authorize(NameValueCollection query, HttpListenerResponse response)
        {
            var redirectUri = query["redirect_uri"];
            if (string.IsNullOrEmpty(redirectUri))
            {
                Write(response, 400, "text/plain", "redirect_uri is required");
                return;
            }
            var code = NewSecret();
            codes[code] = new KeyValuePair<string, string>(redirectUri, query["code_challenge"]);
            response.Redirect($"{redirectUri}?code={code}&state={Uri.EscapeDataString(query["state"] ?? "")}");
            response.Close();
        }

        /// <summary>The authorization_code grant: a code is good once, for its redirect_uri and
        /// PKCE verifier.</summary>
        private void IssueToken(NameValueCollection form, HttpListenerResponse response)
        {
            if (form["grant_type"] != "authorization_code" ||
                !codes.TryRemove(form["code"] ?? "", out var issued) ||
                issued.Key != form["redirect_uri"] ||
                (issued.Value != null && issued.Value != Challenge(form["code_verifier"] ?? "")))
            {
                Write(response, 400, "application/json", "{\"error\":\"invalid_grant\"}");
                return;
            }
            var token = NewSecret();
            tokens[token] = true;
            Write(response, 200, "application/json", JsonConvert.SerializeObject(new { access_token = token, token_type = "Bearer", expires_in = 3600 }));
        }

        private void GraphQL(HttpListenerRequest request, HttpListenerResponse response)
        {
            var authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ") || !Accepts(authorization.Substring("Bearer ".Length)))
            {
                Write(response, 401, "text/plain", "Unauthorized");
                return;
            }
            var body = JObject.Parse(ReadBody(request));
            object answer;
            if (!(body["query"]?.ToString() ?? "").Contains("downloadURLForBillOfQuantities"))
            {
                answer = new { errors = new[] { new { message = "Unknown query" } } };
            }
            else
            {
                var id = body["variables"]?["id"]?.ToString() ?? "";
                answer = BoqFile(id + ".x84") == null
                    ? (object)new { errors = new[] { new { message = $"Bill of quantities {id} not found" } } }
                    : new { data = new { downloadURLForBillOfQuantities = $"{HttpUrl}{BoqFilesPath}{Uri.EscapeDataString(id)}.x84" } };
            }
            Write(response, 200, "application/json", JsonConvert.SerializeObject(answer));
        }

        /// <summary>The path of a file directly in the BoQ folder, or null.</summary>
        private string BoqFile(string name)
        {
            if (name.Length == 0 || Path.GetFileName(name) != name)
            {
                return null;
            }
            var file = Path.Combine(BoqFolder, name);
            return File.Exists(file) ? file : null;
        }

        private static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.ASCII.GetBytes(verifier));
                return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        private static string NewSecret()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, string text)
        {
            Write(response, status, contentType, Encoding.UTF8.GetBytes(text));
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private class ConnectorSession : WebSocketBehavior
        {
            public ZallavexBackend Backend;

            protected override void OnMessage(MessageEventArgs e)
            {
                Backend.Received.Add(e.Data);
            }
        }
    }
}
