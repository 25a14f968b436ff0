/*
 * Lets the user edit four connection settings held on MainForm: the server, API and web app URLs
 * and the iTWO version. Each text box starts with MainForm's current value, and Save stays
 * disabled until at least one box differs from that value. Saving writes all four values back and
 * calls MainForm.SaveSettings. Unless the connection status is Disconnected, it then stops and
 * restarts the connector so the new values take effect.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Zallavex.ITwoConnector.Models;

namespace Zallavex.ITwoConnector
{
    public class SettingsForm : Form
    {
        private MainForm mainForm;
        private System.Windows.Forms.Label lblWebsocketServerUrl;
        private System.Windows.Forms.TextBox txtWebsocketServerUrl;
        private System.Windows.Forms.Label lblApiUrl;
        private System.Windows.Forms.TextBox txtApiUrl;
        private System.Windows.Forms.Label lblWebAppUrl;
        private System.Windows.Forms.TextBox txtWebAppUrl;
        private System.Windows.Forms.Label lblITwoVersion;
        private System.Windows.Forms.TextBox txtITwoVersion;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;

        public SettingsForm(MainForm owner)
        {
            mainForm = owner;
            // The controls must exist before their Text is set below, so InitializeComponent has
            // to run first.
            InitializeComponent();
            
            // Load current settings
            txtWebsocketServerUrl.Text = mainForm.WebsocketServerUrl;
            txtApiUrl.Text = mainForm.ApiUrl;
            txtWebAppUrl.Text = mainForm.WebAppUrl;
            txtITwoVersion.Text = mainForm.ITwoVersion;
            // The handlers are attached only after the boxes are filled, so loading the current
            // values does not fire TextChanged. Save therefore starts disabled until the user
            // actually edits something.
            btnSave.Enabled = false;

            txtWebsocketServerUrl.TextChanged += TextBox_TextChanged;
            txtApiUrl.TextChanged += TextBox_TextChanged;
            txtWebAppUrl.TextChanged += TextBox_TextChanged;
            txtITwoVersion.TextChanged += TextBox_TextChanged;
        }

        private void InitializeComponent()
        {
            this.lblWebsocketServerUrl = new System.Windows.Forms.Label();
            this.txtWebsocketServerUrl = new System.Windows.Forms.TextBox();
            this.lblApiUrl = new System.Windows.Forms.Label();
            this.txtApiUrl = new System.Windows.Forms.TextBox();
            this.lblWebAppUrl = new System.Windows.Forms.Label();
            this.txtWebAppUrl = new System.Windows.Forms.TextBox();
            this.lblITwoVersion = new System.Windows.Forms.Label();
            this.txtITwoVersion = new System.Windows.Forms.TextBox();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // lblWebsocketServerUrl
            this.lblWebsocketServerUrl.AutoSize = true;
            this.lblWebsocketServerUrl.Location = new System.Drawing.Point(12, 15);
            this.lblWebsocketServerUrl.Name = "lblWebsocketServerUrl";
            this.lblWebsocketServerUrl.Size = new System.Drawing.Size(80, 16);
            this.lblWebsocketServerUrl.TabIndex = 0;
            this.lblWebsocketServerUrl.Text = "Server URL:";

            // txtWebsocketServerUrl
            this.txtWebsocketServerUrl.Location = new System.Drawing.Point(105, 12);
            this.txtWebsocketServerUrl.Name = "txtWebsocketServerUrl";
            this.txtWebsocketServerUrl.Size = new System.Drawing.Size(367, 22);
            this.txtWebsocketServerUrl.TabIndex = 1;

            // lblApiUrl
            this.lblApiUrl.AutoSize = true;
            this.lblApiUrl.Location = new System.Drawing.Point(12, 44);
            this.lblApiUrl.Name = "lblApiUrl";
            this.lblApiUrl.Size = new System.Drawing.Size(61, 16);
            this.lblApiUrl.TabIndex = 2;
            this.lblApiUrl.Text = "API URL:";

            // txtApiUrl
            this.txtApiUrl.Location = new System.Drawing.Point(105, 41);
            this.txtApiUrl.Name = "txtApiUrl";
            this.txtApiUrl.Size = new System.Drawing.Size(367, 22);
            this.txtApiUrl.TabIndex = 3;

            // lblWebAppUrl
            this.lblWebAppUrl.AutoSize = true;
            this.lblWebAppUrl.Location = new System.Drawing.Point(12, 73);
            this.lblWebAppUrl.Name = "lblWebAppUrl";
            this.lblWebAppUrl.Size = new System.Drawing.Size(97, 16);
            this.lblWebAppUrl.TabIndex = 4;
            this.lblWebAppUrl.Text = "Web App URL:";

            // txtWebAppUrl
            this.txtWebAppUrl.Location = new System.Drawing.Point(105, 70);
            this.txtWebAppUrl.Name = "txtWebAppUrl";
            this.txtWebAppUrl.Size = new System.Drawing.Size(367, 22);
            this.txtWebAppUrl.TabIndex = 5;

            // lblITwoVersion
            this.lblITwoVersion.AutoSize = true;
            this.lblITwoVersion.Location = new System.Drawing.Point(12, 102);
            this.lblITwoVersion.Name = "lblITwoVersion";
            this.lblITwoVersion.Size = new System.Drawing.Size(94, 16);
            this.lblITwoVersion.TabIndex = 6;
            this.lblITwoVersion.Text = "iTWO Version:";

            // txtITwoVersion
            this.txtITwoVersion.Location = new System.Drawing.Point(105, 99);
            this.txtITwoVersion.Name = "txtITwoVersion";
            this.txtITwoVersion.Size = new System.Drawing.Size(367, 22);
            this.txtITwoVersion.TabIndex = 7;

            // btnSave
            this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSave.Location = new System.Drawing.Point(397, 128);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 8;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);

            // btnCancel
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(315, 128);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 9;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);

            // SettingsForm
            this.AcceptButton = this.btnSave;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(484, 163);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.txtITwoVersion);
            this.Controls.Add(this.lblITwoVersion);
            this.Controls.Add(this.txtWebAppUrl);
            this.Controls.Add(this.lblWebAppUrl);
            this.Controls.Add(this.txtApiUrl);
            this.Controls.Add(this.lblApiUrl);
            this.Controls.Add(this.txtWebsocketServerUrl);
            this.Controls.Add(this.lblWebsocketServerUrl);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Zallavex iTWO Connector Settings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Compares every box against MainForm's stored value, not the previous text. Typing a
        /// change and then undoing it disables Save again.
        /// </summary>
        private void TextBox_TextChanged(object sender, EventArgs e)
        {
            btnSave.Enabled = txtWebsocketServerUrl.Text != mainForm.WebsocketServerUrl ||
                              txtApiUrl.Text != mainForm.ApiUrl ||
                              txtWebAppUrl.Text != mainForm.WebAppUrl ||
                              txtITwoVersion.Text != mainForm.ITwoVersion;
        }

        private async void btnSave_Click(object sender, EventArgs e)
        {
            // Save settings
            mainForm.WebsocketServerUrl = txtWebsocketServerUrl.Text;
            mainForm.ApiUrl = txtApiUrl.Text;
            mainForm.WebAppUrl = txtWebAppUrl.Text;
            mainForm.ITwoVersion = txtITwoVersion.Text;
            mainForm.SaveSettings();

            // If already connected, reconnect with new settings
            if (mainForm.ConnectionStatusType != ConnectionStatusType.Disconnected)
            {
                // The stop has to come first, so the old socket is closed before
                // StartConnectorAsync opens a new one.
                mainForm.StopConnector();
                await mainForm.StartConnectorAsync();
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
