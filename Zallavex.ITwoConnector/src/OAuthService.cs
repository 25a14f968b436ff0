/*
 * Signs the user in through the browser with an authorization-code flow built on Duende OidcClient
 * and a loopback redirect. LoginAsync picks a free local port, configures the client with
 * endpoints given by hand, and prepares the login state. StartAuthenticationFlow then starts an
 * HttpListener on that port and opens the browser. A background loop waits for the callback,
 * exchanges the code, saves the access token to settings and redirects the browser. Whichever
 * comes first of the callback, a listener error, the 10-minute timeout or CancelActiveFlow sets
 * the single result. LogoutAsync posts the token for revocation and clears it whatever the server
 * answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zallavex.ITwoConnector.Models;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;

namespace Zallavex.ITwoConnector
{
    public class OAuthService
    {
        /// <summary>
        /// Replaced on each LoginAsync. ProcessOAuthCallback uses the same instance because the
        /// callback must be checked with the options that prepared the login.
        /// </summary>
        private OidcClient oidcClient;
        /// <summary>
        /// Non-null only while StartAuthenticationFlow runs, and its finally block resets it to
        /// null; IsOAuthFlowActive is based on it.
        /// </summary>
        private CancellationTokenSource oauthCancellation;
        /// <summary>
        /// Holds the URL of the flow in progress so ReopenSignInPage can open it again; cleared
        /// when the flow ends.
        /// </summary>
        private string activeAuthorizationUrl;
        /// <summary>
        /// Lets the cancellation callback tell a user cancel from the timeout: CancelActiveFlow
        /// sets it, and each LoginAsync resets it.
        /// </summary>
        private bool wasCancelledByUser = false;

        /// <summary>
        /// Gets whether an OAuth sign-in flow is currently in progress.
        /// </summary>
        public bool IsOAuthFlowActive
        {
            // Becomes false as soon as cancel or the timeout fires, and stays false once the flow
            // has ended and the field is null.
            get { return oauthCancellation != null && !oauthCancellation.IsCancellationRequested; }
        }

        /// <summary>
        /// Cancels any active OAuth flow. Called when settings dialog opens while sign-in is pending.
        /// </summary>
        public void CancelActiveFlow()
        {
            // After a flow has ended the field is null, so the call does nothing.
            if (oauthCancellation != null)
            {
                LoggingService.Log("Cancelling active OAuth flow");
                // The flag must be set before Cancel, because Cancel runs the registered callbacks
                // on this thread straight away and they read it.
                wasCancelledByUser = true;
                oauthCancellation.Cancel();
            }
        }

        /// <summary>
        /// Reopens the browser to the last authorization URL.
        /// Used when user clicks the sign-in button while a flow is already active.
        /// </summary>
        public void ReopenSignInPage(Action<string> onBrowserLaunchFailed)
        {
            // An empty URL means no flow is active: either none has started or the finally block
            // has already cleared it.
            if (string.IsNullOrEmpty(activeAuthorizationUrl))
            {
                LoggingService.Log("No active authorization URL to reopen");
                MessageBox.Show("Something went wrong. Please try again.",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            OpenBrowser(activeAuthorizationUrl, onBrowserLaunchFailed);
        }

        /// <summary>
        /// Any exception from the launch is logged and handed to the optional callback with the
        /// URL, so the user can open the URL by hand.
        /// </summary>
        private void OpenBrowser(string url, Action<string> onBrowserLaunchFailed)
        {
            LoggingService.Log("Opening browser to: " + url);
            try
            {
                // With UseShellExecute the URL opens in the default browser. Process.Start returns
                // null when an already running browser takes the URL, so only an exception counts
                // as a failed launch.
                var processInfo = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };

                Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to open browser", ex);
                if (onBrowserLaunchFailed != null)
                {
                    onBrowserLaunchFailed(url);
                }
            }
        }

        /// <summary>
        /// Returns the flow's result, with every exception reported as Failed. A
        /// TaskCanceledException that escapes is reported as TimedOut; the listener's own timeout
        /// and a user cancel normally come back as return values instead.
        /// </summary>
        public async Task<OAuthResult> LoginAsync(string webAppUrl, string apiUrl, Action<string> onBrowserLaunchFailed)
        {
            try
            {
                LoggingService.Log("Starting OAuth authentication flow");
                // Reset so that an earlier user cancel does not make this flow's timeout show up
                // as Cancelled.
                wasCancelledByUser = false;

                // Get an available port for the loopback server
                var port = GetAvailablePort();
                // The path must match the "/callback" check in the listener loop, and the port
                // must match the listener prefix.
                var redirectUri = $"http://localhost:{port}/callback";
                LoggingService.Log($"Using redirect URI: {redirectUri}");

                // Configure the OIDC client
                var options = new OidcClientOptions
                {
                    ClientId = "itwo_connector",
                    Authority = apiUrl,
                    RedirectUri = redirectUri,
                    ProviderInformation = new ProviderInformation
                    {
                        IssuerName = apiUrl,
                        AuthorizeEndpoint = $"{webAppUrl}/authorize-itwo-connector",
                        TokenEndpoint = $"{apiUrl}/internal/oauth/token",
                        KeySet = new Duende.IdentityModel.Jwk.JsonWebKeySet() // Empty keyset - no signing keys used
                    },
                    Policy = new Policy
                    {
                        Discovery = new DiscoveryPolicy
                        {
                            RequireHttps = true,
                            ValidateIssuerName = false,
                            ValidateEndpoints = false          // Authorize endpoint lives on the web app, not the authority
                        },
                        RequireIdentityTokenSignature = false  // No identity token - using access token only
                    },
                    LoadProfile = false  // No userinfo endpoint - no user data needed
                };

                // A new client is built for each sign-in because its redirect URI contains this
                // attempt's port.
                oidcClient = new OidcClient(options);

                // Prepare the authorization request manually for control flow
                LoggingService.Log("Preparing login state");
                // The prepared state holds the start URL and the values that ProcessResponseAsync
                // later checks the callback against, so this same object is passed through to the
                // callback.
                var state = await oidcClient.PrepareLoginAsync();

                // Start listening for the callback
                return await StartAuthenticationFlow(state, webAppUrl, port, onBrowserLaunchFailed);
            }
            catch (TaskCanceledException)
            {
                LoggingService.Log("Authentication timeout - user did not complete login within 10 minutes");
                return OAuthResult.TimedOut;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Authentication error", ex);
                return OAuthResult.Failed;
            }
        }

        /// <summary>
        /// The order of steps matters: the listener starts and the timeout is armed before the
        /// receive loop begins. The browser opens only once the loop is waiting for a request, and
        /// the method then awaits the one result. The finally block releases the listener and
        /// clears the flow state on every exit path.
        /// </summary>
        private async Task<OAuthResult> StartAuthenticationFlow(AuthorizeState state, string webAppUrl, int port, Action<string> onBrowserLaunchFailed)
        {
            var authorizationUrl = state.StartUrl;
            // Saved so the sign-in page can be reopened while this flow is still waiting.
            activeAuthorizationUrl = authorizationUrl;

            // Only the first TrySetResult counts. For example, a timeout that fires just after a
            // successful callback leaves the result as Success.
            var oauthFlowResult = new TaskCompletionSource<OAuthResult>();

            var listener = new HttpListener();
            // Completed once the loop has started its first GetContextAsync, so the browser cannot
            // send the redirect before anything is listening.
            var listenerReady = new TaskCompletionSource<bool>();

            try
            {
                // Start listening on the loopback address with the dynamic port
                listener.Prefixes.Add($"http://localhost:{port}/");
                // If another process has taken the port since GetAvailablePort, Start throws.
                // LoginAsync then catches the exception and returns Failed.
                listener.Start();
                LoggingService.Log($"Started HTTP listener on port {port}");

                // Create cancellation token with 10-minute timeout
                oauthCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));

                // Runs once, either when the 10-minute timer expires or when CancelActiveFlow
                // calls Cancel. It picks Cancelled or TimedOut from the flag and stops the
                // listener so the loop's IsListening check fails.
                oauthCancellation.Token.Register(() =>
                {
                    if (wasCancelledByUser)
                    {
                        LoggingService.Log("OAuth flow cancelled by user");
                        oauthFlowResult.TrySetResult(OAuthResult.Cancelled);
                    }
                    else
                    {
                        LoggingService.Log("OAuth callback timeout");
                        oauthFlowResult.TrySetResult(OAuthResult.TimedOut);
                    }
                    // On the success path the loop has usually stopped the listener already.
                    if (listener.IsListening)
                    {
                        listener.Stop();
                    }
                });

                // Start handling the callback
                Task.Run(async () =>
                {
                    // This task is not awaited, so its outcome reaches the caller only through
                    // oauthFlowResult, and any exception inside it becomes Failed.
                    try
                    {
                        // Serves requests until the callback arrives. Other paths, such as a
                        // browser's favicon request, get a 404 and the loop keeps waiting.
                        while (listener.IsListening && !oauthCancellation.Token.IsCancellationRequested)
                        {
                            // Use a timeout or cancellation on GetContextAsync to avoid indefinite blocking
                            var getContextTask = listener.GetContextAsync();
                            // Checked first because SetResult throws if the task is already
                            // complete, and this runs on every pass through the loop.
                            if (!listenerReady.Task.IsCompleted)
                            {
                                listenerReady.SetResult(true);
                            }

                            // Wait for either a context, or cancellation
                            await Task.WhenAny(getContextTask, Task.Delay(Timeout.Infinite, oauthCancellation.Token));
                            // The infinite delay finishes only when the token is cancelled, so
                            // WhenAny returns either for a request or for cancel or timeout. This
                            // check tells the two apart.
                            if (oauthCancellation.Token.IsCancellationRequested)
                            {
                                break; // Exit loop due to cancellation
                            }

                            var context = await getContextTask; // this now returns quickly due to Task.WhenAny
                            var request = context.Request;
                            var response = context.Response;

                            LoggingService.Log($"Received callback: {request.Url.LocalPath}");

                            // The path is matched exactly against the redirect URI's "/callback".
                            if (request.Url.LocalPath == "/callback")
                            {
                                // Convert the request URL to a string
                                var callbackUrl = request.Url.ToString();
                                // ProcessOAuthCallback writes and closes the browser's response
                                // itself, and returns true only when the token has been saved.
                                var success = await ProcessOAuthCallback(callbackUrl, state, webAppUrl, response);

                                // Give browser time to receive the success redirect response before stopping listener
                                await Task.Delay(500);

                                // Success is reported only when the token was stored; any other
                                // callback outcome ends the flow as Failed.
                                oauthFlowResult.TrySetResult(success ? OAuthResult.Success : OAuthResult.Failed);
                                listener.Stop();
                                break;
                            }
                            else
                            {
                                // Setting the status and closing the response answers that
                                // request, and the loop then waits for the next one.
                                response.StatusCode = 404;
                                response.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggingService.LogError("Error in OAuth callback listener", ex);
                        // Any exception in the loop or in callback handling ends the flow as
                        // Failed, unless a result has already been set.
                        oauthFlowResult.TrySetResult(OAuthResult.Failed);
                    }
                });

                // Wait for the listener to be ready before opening the browser
                var readyTask = await Task.WhenAny(listenerReady.Task, oauthFlowResult.Task);
                // If the loop failed before it started listening, its result arrives first and the
                // browser is never opened.
                if (readyTask == oauthFlowResult.Task)
                {
                    // Listener died before ready - return the actual result
                    return await oauthFlowResult.Task;
                }

                // Now open the browser
                OpenBrowser(authorizationUrl, onBrowserLaunchFailed);

                // Waits for the callback, an error, a user cancel or the 10-minute timeout.
                return await oauthFlowResult.Task;
            }
            finally
            {
                // Closing releases the port, and clearing the fields makes IsOAuthFlowActive
                // false. Disposing the token source also stops its timer, so a timeout can no
                // longer fire after the flow has ended.
                listener.Close();
                activeAuthorizationUrl = null;
                oauthCancellation?.Dispose();
                oauthCancellation = null;
            }
        }

        /// <summary>
        /// Uses the prepared state to check the callback and exchange the code for a token at the
        /// token endpoint. On error it serves a failure page and returns false. On success it saves
        /// the access token, which MainForm picks up through LoadSettings, and redirects the
        /// browser. An exception produces a 500 response.
        /// </summary>
        private async Task<bool> ProcessOAuthCallback(string callbackUrl, AuthorizeState state, string webAppUrl, HttpListenerResponse response)
        {
            try
            {
                LoggingService.Log("Processing OAuth callback and exchanging code for token");

                // Process the callback response and exchange authorization code for token
                var loginResult = await oidcClient.ProcessResponseAsync(callbackUrl, state);

                // IsError covers both a rejected callback and a failed token request; the error
                // and description are only logged.
                if (loginResult.IsError)
                {
                    LoggingService.LogError("Token exchange failed", new Exception($"{loginResult.Error} - {loginResult.ErrorDescription}"));

                    // Show a failure page that tries to close itself
                    var html = @"
                        <html>
                        <head><title>Authentication failed</title></head>
                        <body>
                            <script>
                                // Try to close the window
                                window.close();
                                // If that doesn't work, show a message
                                setTimeout(function() {
                                    document.getElementById('message').style.display = 'block';
                                }, 100);
                            </script>
                            <div id='message' style='display:none; font-family: sans-serif; padding: 20px;'>
                                <h2>Authentication failed</h2>
                                <p>You can close this window.</p>
                            </div>
                        </body>
                        </html>";
                    // The length is set before the body is written because the headers are sent
                    // with the first write.
                    var buffer = System.Text.Encoding.UTF8.GetBytes(html);
                    response.ContentType = "text/html";
                    response.ContentLength64 = buffer.Length;
                    response.OutputStream.Write(buffer, 0, buffer.Length);
                    response.Close();
                    return false;
                }

                // Store the access token
                LoggingService.Log("Token exchange successful");
                // Only the access token is kept. It is written straight to settings, which is why
                // MainForm must reload its copy afterwards.
                Properties.Settings.Default.AuthToken = loginResult.AccessToken;
                Properties.Settings.Default.Save();

                // Redirect browser to success page
                response.StatusCode = 302;
                response.Headers.Add("Location", $"{webAppUrl}/authorize-itwo-connector-success");
                // Closing the response sends the 302 with an empty body, and the browser follows
                // the Location header to the web app's success page.
                response.Close();

                LoggingService.Log("Redirecting browser to success page");
                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error processing OAuth callback", ex);
                response.StatusCode = 500;
                response.Close();
                return false;
            }
        }

        /// <summary>
        /// Returns true when there is no stored token, or after a revocation attempt whatever its
        /// HTTP status or network errors. It returns false only on some other exception, and clears
        /// the stored token on that path too.
        /// </summary>
        public async Task<bool> LogoutAsync(string apiUrl)
        {
            try
            {
                LoggingService.Log("Starting logout process");

                // Get the current token
                var token = Properties.Settings.Default.AuthToken;
                if (string.IsNullOrEmpty(token))
                {
                    LoggingService.Log("No token to revoke, already logged out");
                    return true;
                }

                // Call the revocation endpoint (receives form body with token)
                var revokeUrl = $"{apiUrl}/internal/oauth/revoke";
                LoggingService.Log($"Revoking token at: {revokeUrl}");

                // A new client is created for this one request and disposed afterwards.
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    try
                    {
                        // The token goes as a single form-encoded "token" field in the request
                        // body.
                        var formData = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            { "token", token }
                        });

                        // Non-success status codes do not throw, so they are only logged. Only
                        // HttpRequestException is caught here; other exceptions, such as a timeout
                        // cancellation, reach the outer catch.
                        var response = await httpClient.PostAsync(revokeUrl, formData);

                        if (response.IsSuccessStatusCode)
                        {
                            LoggingService.Log("Token successfully revoked");
                        }
                        else
                        {
                            LoggingService.Log($"Token revocation returned {response.StatusCode}, continuing with logout");
                        }
                    }
                    catch (HttpRequestException httpEx)
                    {
                        // Continue with logout even if revocation fails
                        LoggingService.LogError("Failed to revoke token, continuing with logout", httpEx);
                    }
                }

                // Clear the token
                LoggingService.Log("Clearing authentication token");
                // After this, IsAuthenticated in MainForm reports signed out once it has reloaded
                // the settings.
                Properties.Settings.Default.AuthToken = string.Empty;
                Properties.Settings.Default.Save();

                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error during logout", ex);
                // Still clear the token even if there's an error
                Properties.Settings.Default.AuthToken = string.Empty;
                Properties.Settings.Default.Save();
                return false;
            }
        }

        /// <summary>
        /// Binding to port 0 makes the OS assign a free loopback port; the number is read and the
        /// socket released at once. The port is free only at that moment, and HttpListener binds it
        /// later.
        /// </summary>
        private int GetAvailablePort()
        {
            // Get a dynamic port to avoid conflicts
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
