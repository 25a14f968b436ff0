/*
 * Runs the connector as a hidden window with a tray icon. It copies stored settings into
 * properties, then starts the connector service if a token is stored, or opens the dashboard so
 * the user can sign in. Sign-in and sign-out go through OAuthService, which writes the token
 * straight to settings, so the properties are reloaded after each. Status changes raised by the
 * connector service are moved onto the UI thread and passed to the dashboard and the tray tooltip.
 * A named event lets a second launch of the program bring this instance's dashboard forward.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Zallavex.ITwoConnector.Models;
using Serilog;
using Duende.IdentityModel.OidcClient;

namespace Zallavex.ITwoConnector
{
    public class MainForm : Form
    {
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private SettingsForm settingsForm;
        /// <summary>
        /// Created lazily by ShowDashboard and recreated once disposed, so every use first checks
        /// for null and IsDisposed.
        /// </summary>
        private DashboardForm dashboardForm;
        private readonly ITwoConnectorService connectorService;
        private readonly OAuthService oauthService;
        private EventWaitHandle showDashboardEvent;
        private RegisteredWaitHandle registeredWaitHandle;
        public readonly string connectorVersion;

        /// <summary>
        /// These five properties are in-memory copies of the stored settings: LoadSettings fills
        /// them and SaveSettings writes them back. OAuthService changes the stored token directly,
        /// so AuthToken is only current after the next LoadSettings.
        /// </summary>
        public string AuthToken { get; set; }
        public string WebsocketServerUrl { get; set; }
        public string ApiUrl { get; set; }
        public string WebAppUrl { get; set; }
        public string ITwoVersion { get; set; }
        /// <summary>
        /// The starting value matters to SignOut, which calls StopConnector only once the service
        /// has reported some status other than Disconnected.
        /// </summary>
        public string ConnectionStatus { get; set; } = "Disconnected";
        public ConnectionStatusType ConnectionStatusType { get; set; } = ConnectionStatusType.Disconnected;

        public MainForm(string connectorVersion)
        {
            // Settings are loaded first, so the properties are already filled when the Load
            // handler checks IsAuthenticated and passes them to the connector.
            LoadSettings();
            this.connectorVersion = connectorVersion;
            connectorService = new ITwoConnectorService();
            oauthService = new OAuthService();

            // Set up event handlers for connector service
            connectorService.ConnectionStatusChanged += ConnectorService_ConnectionStatusChanged;

            InitializeComponent();
            SetupTrayIcon();
            // The wait is registered last, because its callback invokes onto this form and opens
            // the dashboard.
            SetupSingleInstanceEventMonitoring();
        }

        private void SetupSingleInstanceEventMonitoring()
        {
            // A second launch signals this event by its name. AutoReset means each signal wakes
            // exactly one wait callback.
            showDashboardEvent = new EventWaitHandle(false, EventResetMode.AutoReset, Program.ShowDashboardEventName);

            // Because executeOnlyOnce is false and the timeout is infinite, the wait stays
            // registered after each signal. Every later launch therefore runs the callback again
            // on a thread-pool thread, until MainForm_FormClosing unregisters it.
            registeredWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                showDashboardEvent,
                OnShowDashboardEventSignaled,
                null,
                Timeout.Infinite,
                false);
        }

        /// <summary>
        /// Runs on a thread-pool thread, and timedOut is never true here because the wait has no
        /// timeout. Invoke moves ShowDashboard onto the UI thread and blocks this thread until it
        /// returns.
        /// </summary>
        private void OnShowDashboardEventSignaled(object state, bool timedOut)
        {
            this.Invoke(new Action(() => ShowDashboard(this, EventArgs.Empty)));
        }

        public bool IsAuthenticated()
        {
            // An empty token counts as signed out, which is the state LogoutAsync leaves behind.
            return !string.IsNullOrEmpty(AuthToken);
        }

        public bool IsOAuthFlowActive
        {
            get { return oauthService.IsOAuthFlowActive; }
        }

        public void ReopenSignInPage()
        {
            // When no flow is active, OAuthService shows its own error message and opens no
            // browser.
            oauthService.ReopenSignInPage(OnBrowserLaunchFailed);
        }

        /// <summary>
        /// Receives the authorization URL only when Process.Start throws. The URL is copied to the
        /// clipboard and also shown in a read-only box, so the user can still finish signing in by
        /// hand.
        /// </summary>
        private void OnBrowserLaunchFailed(string authorizationUrl)
        {
            LoggingService.Log("Browser launch failed, showing manual URL to user");
            Clipboard.SetText(authorizationUrl);

            // The using block disposes the dialog and the controls it contains after ShowDialog
            // returns.
            using (var manualForm = new Form())
            {
                manualForm.Text = "Browser Error";
                manualForm.Width = 500;
                manualForm.Height = 200;
                manualForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                manualForm.StartPosition = FormStartPosition.CenterScreen;
                manualForm.MaximizeBox = false;
                manualForm.MinimizeBox = false;

                var label = new Label()
                {
                    Text = "Could not open browser automatically. The login URL has been copied to your clipboard.\n\nPlease paste it into your browser to continue authentication.",
                    Left = 15,
                    Top = 15,
                    Width = 455,
                    Height = 50
                };

                var textBox = new TextBox()
                {
                    Text = authorizationUrl,
                    Left = 15,
                    Top = 70,
                    Width = 455,
                    ReadOnly = true
                };

                // Setting DialogResult on the button closes the modal dialog when it is clicked,
                // and AcceptButton lets Enter do the same.
                var okButton = new Button()
                {
                    Text = "OK",
                    DialogResult = DialogResult.OK,
                    Left = 395,
                    Top = 110,
                    Width = 75
                };

                manualForm.Controls.Add(label);
                manualForm.Controls.Add(textBox);
                manualForm.Controls.Add(okButton);
                manualForm.AcceptButton = okButton;

                // This blocks the caller until the user closes the dialog. During sign-in, the
                // callback listener keeps running on its background task in the meantime.
                manualForm.ShowDialog();
            }
        }

        /// <summary>
        /// Runs the browser sign-in and then starts the connector with the new token. LoginAsync
        /// reports every outcome as an OAuthResult, so the catch here mostly covers starting the
        /// connector and the UI calls. The finally block always restores the dashboard's real
        /// status.
        /// </summary>
        public async Task SignIn()
        {
            try
            {
                LoggingService.Log("Starting OAuth sign in process");
                if (dashboardForm != null && !dashboardForm.IsDisposed)
                {
                    // This placeholder status is replaced in the finally block, whatever the
                    // outcome.
                    dashboardForm.UpdateConnectionStatus("Waiting for sign-in...", ConnectionStatusType.SigningIn);
                }

                var result = await oauthService.LoginAsync(WebAppUrl, ApiUrl, OnBrowserLaunchFailed);

                switch (result)
                {
                    case OAuthResult.Success:
                        LoggingService.Log("Authentication successful");
                        // ProcessOAuthCallback saved the new token to settings. Reloading copies
                        // it into AuthToken; otherwise StartConnectorAsync would send the old
                        // value.
                        LoadSettings();

                        if (dashboardForm != null && !dashboardForm.IsDisposed)
                        {
                            dashboardForm.UpdateAuthButton();
                            dashboardForm.UpdateConnectionStatus(ConnectionStatus, ConnectionStatusType);
                        }

                        // Any exception from starting the connector is caught below and shown as
                        // an authentication error.
                        await StartConnectorAsync();
                        break;

                    case OAuthResult.Cancelled:
                        LoggingService.Log("Authentication cancelled by user");
                        // Don't show error dialog - user cancelled intentionally
                        break;

                    case OAuthResult.TimedOut:
                        LoggingService.Log("Authentication timed out");
                        MessageBox.Show("Sign-in timed out. Please try again.",
                            "Sign-in Timeout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;

                    case OAuthResult.Failed:
                        LoggingService.Log("Authentication failed");
                        MessageBox.Show("Authentication failed. Please try again.",
                            "Authentication Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        break;
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error during authentication", ex);
                MessageBox.Show("An error occurred during authentication. Please check the logs for details.",
                    "Authentication Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after every result, including cancel and timeout, so "Waiting for
                // sign-in..." never stays on screen. If the connector raised status events
                // meanwhile, ConnectionStatus already holds the latest one.
                if (dashboardForm != null && !dashboardForm.IsDisposed)
                {
                    dashboardForm.UpdateConnectionStatus(ConnectionStatus, ConnectionStatusType);
                    dashboardForm.BringToFront();
                }
            }
        }

        /// <summary>
        /// Stops the connector, revokes the token, then reloads settings so AuthToken reflects the
        /// cleared stored token. The dashboard is disabled while the revocation request is in
        /// progress.
        /// </summary>
        public async Task SignOut()
        {
            LoggingService.Log("Signing out");

            if (ConnectionStatusType != ConnectionStatusType.Disconnected)
            {
                StopConnector();
            }

            if (dashboardForm != null && !dashboardForm.IsDisposed)
            {
                // Disabling the dashboard blocks further clicks during the await below, and the
                // form is enabled again after the settings reload.
                dashboardForm.Enabled = false;
            }

            try
            {
                var success = await oauthService.LogoutAsync(ApiUrl);
                if (!success)
                {
                    // LogoutAsync returns false only when it hit an unexpected error, and it
                    // clears the stored token in that case too.
                    LoggingService.Log("Token revocation may have failed, but local logout will proceed");
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Error during token revocation", ex);
            }

            // LogoutAsync cleared the stored token, so after this reload IsAuthenticated is false
            // and UpdateAuthButton shows the signed-out state.
            LoadSettings();

            if (dashboardForm != null && !dashboardForm.IsDisposed)
            {
                dashboardForm.Enabled = true;
                dashboardForm.UpdateAuthButton();
                dashboardForm.UpdateConnectionStatus(ConnectionStatus, ConnectionStatusType);
            }
        }

        /// <summary>
        /// Overwrites all five properties with the stored values, so any unsaved changes to them
        /// are lost.
        /// </summary>
        private void LoadSettings()
        {
            AuthToken = Properties.Settings.Default.AuthToken;
            WebsocketServerUrl = Properties.Settings.Default.WebsocketServerUrl;
            ApiUrl = Properties.Settings.Default.ApiUrl;
            WebAppUrl = Properties.Settings.Default.WebAppUrl;
            ITwoVersion = Properties.Settings.Default.ITwoVersion;
        }

        private void ConnectorService_ConnectionStatusChanged(object sender, ConnectionStatusChangedEventArgs e)
        {
            // The service may raise this event on a worker thread; UpdateConnectionStatus moves
            // the work onto the UI thread.
            UpdateConnectionStatus(e.Status, e.StatusType);
        }

        /// <summary>
        /// Makes the form invisible in several ways at once: zero size, no border, opacity 0,
        /// minimized and kept out of the taskbar. The tray icon and the dashboard are therefore the
        /// only visible UI, while Application.Run still runs this form's message loop.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.Opacity = 0;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.WindowState = FormWindowState.Minimized;
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }

        private void SetupTrayIcon()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("Open", null, ShowDashboard);
            // A "-" item becomes a separator in a ContextMenuStrip.
            trayMenu.Items.Add("-");
            trayMenu.Items.Add("Exit", null, Exit);

            trayIcon = new NotifyIcon
            {
                Text = "Zallavex iTWO Connector",
                Icon = LoadIconFromResources() ?? SystemIcons.Application,
                ContextMenuStrip = trayMenu,
                Visible = true
            };

            trayIcon.DoubleClick += ShowDashboard;
        }

        /// <summary>
        /// Returns null when the manifest resource stream is not found or when reading it throws.
        /// The resource name must match the icon's embedded name exactly.
        /// </summary>
        private Icon LoadIconFromResources()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Zallavex.ITwoConnector.AppIcon.ico"))
                {
                    if (stream != null)
                    {
                        return new Icon(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading icon: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Declared async void because it is an event handler. With a stored token the connector
        /// starts without showing any window; otherwise the dashboard opens so the user can sign
        /// in.
        /// </summary>
        private async void MainForm_Load(object sender, EventArgs e)
        {
            this.Hide();

            if (IsAuthenticated())
            {
                await StartConnectorAsync();
            }
            else
            {
                ShowDashboard(this, EventArgs.Empty);
            }
        }

        public async Task StartConnectorAsync()
        {
            // Passes the current property values, so LoadSettings must run first if the stored
            // token has changed.
            await connectorService.StartConnectorAsync(AuthToken, WebsocketServerUrl, ITwoVersion);
        }

        public void StopConnector()
        {
            connectorService.StopConnector();
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread, Invoke calls this same method again on
        /// the UI thread with the same arguments, and the first call returns.
        /// </summary>
        public void UpdateConnectionStatus(string status, ConnectionStatusType statusType)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string, ConnectionStatusType>(UpdateConnectionStatus), status, statusType);
                return;
            }

            ConnectionStatus = status;
            ConnectionStatusType = statusType;

            if (dashboardForm != null && !dashboardForm.IsDisposed)
            {
                dashboardForm.UpdateConnectionStatus(ConnectionStatus, ConnectionStatusType);
            }

            if (trayIcon != null)
            {
                // NotifyIcon.Text accepts at most 63 characters, so a longer text is cut to that.
                var trayText = $"Zallavex iTWO Connector - {status}";
                // The fixed prefix is 26 characters, so statuses of up to 37 characters fit. For
                // example, "Connected" gives 35 characters unchanged, while a 45-character status
                // gives 71 and loses its last 8 characters.
                trayIcon.Text = trayText.Length > 63 ? trayText.Substring(0, 63) : trayText;
            }
        }

        /// <summary>
        /// Reuses one dashboard and creates a new one only after the last one was disposed. Turning
        /// TopMost on and then off again pulls the window in front of other applications without
        /// leaving it always on top.
        /// </summary>
        public void ShowDashboard(object sender, EventArgs e)
        {
            if (dashboardForm == null || dashboardForm.IsDisposed)
            {
                dashboardForm = new DashboardForm(this);
                dashboardForm.Show();
            }

            dashboardForm.TopMost = true;
            dashboardForm.BringToFront();
            dashboardForm.Activate();
            dashboardForm.TopMost = false;
        }

        private void Exit(object sender, EventArgs e)
        {
            connectorService.CleanupResources();
            // Application.Exit raises FormClosing on the open forms, so MainForm_FormClosing
            // disposes the tray icon and the named event after this.
            Application.Exit();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (registeredWaitHandle != null)
            {
                // The wait is unregistered before the event is disposed, so no callback is left
                // waiting on a disposed handle.
                registeredWaitHandle.Unregister(null);
            }

            if (showDashboardEvent != null)
            {
                showDashboardEvent.Dispose();
            }

            if (trayIcon != null)
            {
                // Hiding the icon before disposing it removes it from the tray at once.
                trayIcon.Visible = false;
                trayIcon.Dispose();
            }
        }

        /// <summary>
        /// AuthToken is written too, so if the stored token may have changed since the last
        /// LoadSettings, the value held in memory replaces it.
        /// </summary>
        public void SaveSettings()
        {
            Properties.Settings.Default.AuthToken = AuthToken;
            Properties.Settings.Default.WebsocketServerUrl = WebsocketServerUrl;
            Properties.Settings.Default.ApiUrl = ApiUrl;
            Properties.Settings.Default.WebAppUrl = WebAppUrl;
            Properties.Settings.Default.ITwoVersion = ITwoVersion;
            Properties.Settings.Default.Save();
        }

        public void ShowSettings()
        {
            ShowSettings(this, EventArgs.Empty);
        }

        /// <summary>
        /// Any pending sign-in is cancelled first, which stops its loopback listener and lets
        /// SignIn finish as Cancelled. A new modal settings form is then created each time.
        /// </summary>
        private void ShowSettings(object sender, EventArgs e)
        {
            // Cancel any active OAuth flow before showing settings
            if (oauthService.IsOAuthFlowActive)
            {
                oauthService.CancelActiveFlow();

                // Update dashboard to reflect the cancelled state
                if (dashboardForm != null && !dashboardForm.IsDisposed)
                {
                    dashboardForm.UpdateConnectionStatus(ConnectionStatus, ConnectionStatusType);
                }
            }

            if (settingsForm != null && !settingsForm.IsDisposed)
            {
                // Any previous settings form is disposed before it is replaced.
                settingsForm.Dispose();
            }

            settingsForm = new SettingsForm(this);
            // ShowDialog blocks until the user closes the settings form.
            settingsForm.ShowDialog();
        }
    }
}
