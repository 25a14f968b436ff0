/*
 * A small fixed-size window that shows the connector's connection state and hands its four buttons
 * to the owning MainForm, which holds the connection and sign-in logic. MainForm pushes changes in
 * through UpdateConnectionStatus and UpdateAuthButton. Both can be called from non-UI threads and
 * move themselves onto the UI thread. The Connect button's label and enabled state come from the
 * status type plus MainForm.IsAuthenticated, so a change in sign-in state shows on that button
 * only after UpdateConnectionStatus runs again.
 */
using Zallavex.ITwoConnector.Models;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Zallavex.ITwoConnector
{
    public class DashboardForm : Form
    {
        private MainForm mainForm;
        private Label lblConnectionStatusTitle;
        private Label lblConnectionStatus;
        private Button btnViewLogs;
        private Button btnConnect;
        private Button btnSettings;
        private Button btnAuth;

        /// <summary>
        /// Controls are created first because the update calls below write to them. The initial
        /// label and button state are copied from MainForm's current status.
        /// </summary>
        public DashboardForm(MainForm owner)
        {
            mainForm = owner;
            this.InitializeComponent();
            this.UpdateWindowTitle();
            this.UpdateConnectionStatus(mainForm.ConnectionStatus, mainForm.ConnectionStatusType);
            this.UpdateAuthButton();
        }

        /// <summary>
        /// Maps status to the Connect button. Connected enables it as Disconnect. Disconnected and
        /// Error enable it only when signed in. Connecting and SigningIn disable it. A status type
        /// not listed still sets the label text but leaves the colour and the button unchanged.
        /// </summary>
        public void UpdateConnectionStatus(string status, ConnectionStatusType statusType)
        {
            // When called from a non-UI thread, it re-invokes itself synchronously on the label's
            // thread and returns, so the assignments below always run on the UI thread.
            if (lblConnectionStatus.InvokeRequired)
            {
                lblConnectionStatus.Invoke(new Action<string, ConnectionStatusType>(UpdateConnectionStatus), status, statusType);
                return;
            }

            lblConnectionStatus.Text = status;

            switch (statusType)
            {
                case ConnectionStatusType.Connected:
                    lblConnectionStatus.ForeColor = Color.Green;
                    btnConnect.Text = "Disconnect";
                    btnConnect.Enabled = true;
                    break;
                case ConnectionStatusType.Disconnected:
                    lblConnectionStatus.ForeColor = Color.Red;
                    btnConnect.Text = "Connect";
                    btnConnect.Enabled = mainForm.IsAuthenticated();
                    break;
                case ConnectionStatusType.Connecting:
                    lblConnectionStatus.ForeColor = Color.Orange;
                    btnConnect.Text = "Connect";
                    btnConnect.Enabled = false;
                    break;
                case ConnectionStatusType.Error:
                    lblConnectionStatus.ForeColor = Color.Red;
                    btnConnect.Text = "Connect";
                    btnConnect.Enabled = mainForm.IsAuthenticated();
                    break;
                case ConnectionStatusType.SigningIn:
                    lblConnectionStatus.ForeColor = Color.Orange;
                    btnConnect.Text = "Connect";
                    btnConnect.Enabled = false;
                    break;
            }
        }

        /// <summary>
        /// Builds the controls by hand at fixed pixel positions. Layout is suspended while they are
        /// added and resumed once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblConnectionStatusTitle = new Label();
            this.lblConnectionStatus = new Label();
            this.btnViewLogs = new Button();
            this.btnAuth = new Button();
            this.btnConnect = new Button();
            this.btnSettings = new Button();
            this.SuspendLayout();

            // Status title
            this.lblConnectionStatusTitle.AutoSize = true;
            this.lblConnectionStatusTitle.Location = new Point(12, 15);
            this.lblConnectionStatusTitle.Name = "lblConnectionStatusTitle";
            this.lblConnectionStatusTitle.Size = new Size(47, 16);
            this.lblConnectionStatusTitle.TabIndex = 0;
            this.lblConnectionStatusTitle.Text = "Status:";

            // Status value
            this.lblConnectionStatus.AutoSize = true;
            this.lblConnectionStatus.ForeColor = Color.Red;
            this.lblConnectionStatus.Location = new Point(105, 15);
            this.lblConnectionStatus.Name = "lblConnectionStatus";
            this.lblConnectionStatus.Size = new Size(90, 16);
            this.lblConnectionStatus.TabIndex = 1;
            this.lblConnectionStatus.Text = "Disconnected";

            // View Logs button
            this.btnViewLogs.Location = new Point(12, 45);
            this.btnViewLogs.Name = "btnViewLogs";
            this.btnViewLogs.Size = new Size(85, 23);
            this.btnViewLogs.TabIndex = 2;
            this.btnViewLogs.Text = "View Logs";
            this.btnViewLogs.UseVisualStyleBackColor = true;
            this.btnViewLogs.Click += new EventHandler(this.btnViewLogs_Click);

            // Auth button
            this.btnAuth.Location = new Point(180, 45);
            this.btnAuth.Name = "btnAuth";
            this.btnAuth.Size = new Size(120, 23);
            this.btnAuth.TabIndex = 3;
            this.btnAuth.Text = "Sign in to Zallavex";
            this.btnAuth.UseVisualStyleBackColor = true;
            this.btnAuth.Click += new EventHandler(this.btnAuth_Click);

            // Connect button
            this.btnConnect.Location = new Point(306, 45);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(85, 23);
            this.btnConnect.TabIndex = 4;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = true;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);

            // Settings button
            this.btnSettings.Location = new Point(397, 45);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new Size(75, 23);
            this.btnSettings.TabIndex = 5;
            this.btnSettings.Text = "Settings";
            this.btnSettings.UseVisualStyleBackColor = true;
            this.btnSettings.Click += new EventHandler(this.btnSettings_Click);

            // Dashboard form
            this.ClientSize = new Size(484, 80);
            this.Controls.Add(this.btnSettings);
            this.Controls.Add(this.btnConnect);
            this.Controls.Add(this.btnAuth);
            this.Controls.Add(this.btnViewLogs);
            this.Controls.Add(this.lblConnectionStatus);
            this.Controls.Add(this.lblConnectionStatusTitle);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DashboardForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Zallavex iTWO Connector";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void btnViewLogs_Click(object sender, EventArgs e)
        {
            string logDir = LoggingService.GetLogDirectory();
            try
            {
                // Opens the log folder in Windows Explorer. A failure to start the process is
                // shown to the user in a dialog rather than thrown.
                Process.Start("explorer.exe", logDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening log directory: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Chooses between stop and start from MainForm's current status type, not from the
        /// button's text.
        /// </summary>
        private async void btnConnect_Click(object sender, EventArgs e)
        {
            if (mainForm.ConnectionStatusType == ConnectionStatusType.Connected)
            {
                mainForm.StopConnector();
            }
            else
            {
                await mainForm.StartConnectorAsync();
            }
        }

        private void btnSettings_Click(object sender, EventArgs e)
        {
            mainForm.ShowSettings();
        }

        /// <summary>
        /// Makes a three-way choice. When signed in, it signs out. When a sign-in is already in
        /// progress, it reopens that sign-in page instead of starting another. Otherwise it starts
        /// a new sign-in.
        /// </summary>
        private async void btnAuth_Click(object sender, EventArgs e)
        {
            if (mainForm.IsAuthenticated())
            {
                await mainForm.SignOut();
            }
            else if (mainForm.IsOAuthFlowActive)
            {
                mainForm.ReopenSignInPage();
            }
            else
            {
                await mainForm.SignIn();
            }
        }

        /// <summary>
        /// Moves onto the UI thread in the same way as UpdateConnectionStatus; only the Sign in /
        /// Sign out text changes here.
        /// </summary>
        public void UpdateAuthButton()
        {
            if (btnAuth.InvokeRequired)
            {
                btnAuth.Invoke(new Action(UpdateAuthButton));
                return;
            }

            if (mainForm.IsAuthenticated())
            {
                btnAuth.Text = "Sign out";
            }
            else
            {
                btnAuth.Text = "Sign in to Zallavex";
            }
        }

        /// <summary>
        /// The title is set once, at construction, from MainForm.connectorVersion and is not
        /// refreshed later.
        /// </summary>
        private void UpdateWindowTitle()
        {
            this.Text = $"Zallavex iTWO Connector {mainForm.connectorVersion}";
        }
    }
}
