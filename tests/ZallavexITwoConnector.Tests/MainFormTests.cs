/*
 * Drives the connector's Windows Forms UI. Each test starts a MainForm with the stored token
 * cleared, finds the visible DashboardForm among the open forms, and reads or clicks its controls
 * by name. All form work goes through OnUi. Each test closes the other open forms and then the
 * main form in a finally block, so the forms are closed even when an assertion fails. Covered are
 * the no-token dashboard, the second-launch signal, the connect button's state, the log folder
 * opening, long status texts and saving settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zallavex.ITwoConnector.Models;
using Zallavex.ITwoConnector.Properties;
using static Zallavex.ITwoConnector.Tests.TestSupport;

namespace Zallavex.ITwoConnector.Tests
{
    public class MainFormTests
    {
        /// <summary>Starts a MainForm as Program.Main does, with no stored token.</summary>
        private static MainForm Start()
        {
            // The stored token is cleared before the form is built, so the form starts with no
            // token.
            Settings.Default.AuthToken = "";
            return OnUi(() =>
            {
                var mainForm = new MainForm(Program.ConnectorVersion);
                mainForm.Show();
                return mainForm;
            });
        }

        private static Form Dashboard()
        {
            // With the Visible filter this gives null once the dashboard is closed or hidden, and
            // the second-launch test relies on that.
            return OnUi(() => Application.OpenForms.OfType<DashboardForm>().FirstOrDefault(f => f.Visible));
        }

        private static void Close(MainForm mainForm)
        {
            OnUi(() =>
            {
                // ToList copies the open forms first, because closing a form changes
                // Application.OpenForms while the loop runs.
                foreach (var form in Application.OpenForms.OfType<Form>().Where(f => f != mainForm).ToList())
                {
                    form.Close();
                }
                mainForm.Close();
            });
        }

        [Fact]
        public void StartWithoutTokenOpensDashboardToSignIn()
        {
            var mainForm = Start();
            try
            {
                var dashboard = Dashboard();
                Assert.NotNull(dashboard);
                OnUi(() =>
                {
                    // With no token the dashboard is expected to show Disconnected, disable
                    // connect and offer sign-in on the auth button.
                    Assert.Equal("Disconnected", dashboard.Controls["lblConnectionStatus"].Text);
                    Assert.False(dashboard.Controls["btnConnect"].Enabled);
                    Assert.Equal("Sign in to Zallavex", dashboard.Controls["btnAuth"].Text);
                });
            }
            finally
            {
                Close(mainForm);
            }
        }

        [Fact]
        public void SecondLaunchSignalShowsDashboard()
        {
            var mainForm = Start();
            try
            {
                // The dashboard is closed first, so that its return can come only from the signal.
                OnUi(() => Dashboard().Close());
                Assert.Null(Dashboard());

                // OpenExisting throws if no event of that name exists, so MainForm must already
                // have created it. Setting it, with no second process, is expected to bring the
                // dashboard back.
                using (var signal = EventWaitHandle.OpenExisting(Program.ShowDashboardEventName))
                {
                    signal.Set();
                }

                Assert.True(WaitFor(() => Dashboard() != null));
            }
            finally
            {
                Close(mainForm);
            }
        }

        [Fact]
        public void DashboardFollowsConnectionState()
        {
            var mainForm = Start();
            try
            {
                var dashboard = Dashboard();
                var connect = OnUi(() => dashboard.Controls["btnConnect"]);
                // Sets the token and the status and then reads the connect button's Enabled, all
                // within one OnUi call.
                bool ConnectEnabled(ConnectionStatusType type, string token)
                {
                    return OnUi(() =>
                    {
                        mainForm.AuthToken = token;
                        mainForm.UpdateConnectionStatus(type.ToString(), type);
                        return connect.Enabled;
                    });
                }

                // Connect is expected to be enabled when connected, where it reads Disconnect, and
                // when disconnected or in error with a token. It is expected to be disabled while
                // connecting or signing in, and whenever the token is empty.
                Assert.True(ConnectEnabled(ConnectionStatusType.Connected, "token"));
                Assert.Equal("Disconnect", OnUi(() => connect.Text));
                Assert.False(ConnectEnabled(ConnectionStatusType.Connecting, "token"));
                Assert.Equal("Connect", OnUi(() => connect.Text));
                Assert.False(ConnectEnabled(ConnectionStatusType.SigningIn, "token"));
                Assert.True(ConnectEnabled(ConnectionStatusType.Disconnected, "token"));
                Assert.False(ConnectEnabled(ConnectionStatusType.Disconnected, ""));
                Assert.True(ConnectEnabled(ConnectionStatusType.Error, "token"));
                Assert.False(ConnectEnabled(ConnectionStatusType.Error, ""));
            }
            finally
            {
                Close(mainForm);
            }
        }

        [Fact]
        public void ViewLogsOpensLogFolderInExplorer()
        {
            // An explorer.exe of the test's own, first on PATH, notes the folder it is given.
            var bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var opened = Path.Combine(bin, "opened");
            Directory.CreateDirectory(bin);
            // The fake explorer.exe is a shell script that writes its first argument and a newline
            // into opened. chmod makes it executable, so this test needs sh and chmod on the
            // machine.
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
            Process.Start("chmod", $"+x {Path.Combine(bin, "explorer.exe")}").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // The old PATH is kept so finally can restore it, because an environment variable
            // change holds for the whole test process.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            var mainForm = Start();
            try
            {
                OnUi(() => ((Button)Dashboard().Controls["btnViewLogs"]).PerformClick());
                // The file exists as soon as the shell opens it, before the folder is written.
                Assert.True(WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n")));
                // Trim drops the newline that echo adds after the folder.
                Assert.Equal(LoggingService.GetLogDirectory(), File.ReadAllText(opened).Trim());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Close(mainForm);
                Directory.Delete(bin, true);
            }
        }

        [Fact]
        public void TooLongStatusForTrayTooltipIsStillShown()
        {
            var mainForm = Start();
            try
            {
                // The status is 87 characters, 7 of prefix and 80 of x. ConnectionStatus and the
                // dashboard label are both expected to keep all of it.
                var status = "Error: " + new string('x', 80);
                OnUi(() => mainForm.UpdateConnectionStatus(status, ConnectionStatusType.Error));
                Assert.Equal(status, mainForm.ConnectionStatus);
                Assert.Equal(status, OnUi(() => Dashboard().Controls["lblConnectionStatus"].Text));
            }
            finally
            {
                Close(mainForm);
            }
        }

        [Fact]
        public void SettingsSaveFollowsEditsAndStoresValues()
        {
            var mainForm = Start();
            try
            {
                OnUi(() =>
                {
                    var settings = new SettingsForm(mainForm);
                    settings.Show();
                    var apiUrl = settings.Controls["txtApiUrl"];
                    var save = (Button)settings.Controls["btnSave"];
                    var original = apiUrl.Text;
                    // Save is expected to start disabled and to be enabled only while a field
                    // differs from its stored value. Putting the original text back disables it
                    // again.
                    Assert.False(save.Enabled);

                    apiUrl.Text = "http://localhost:1";
                    Assert.True(save.Enabled);
                    apiUrl.Text = original;
                    Assert.False(save.Enabled);

                    apiUrl.Text = "http://localhost:2";
                    settings.Controls["txtITwoVersion"].Text = "V99";
                    // Clicking Save is expected to store both edits on the main form and in
                    // Settings.Default.
                    save.PerformClick();
                    settings.Close();
                });

                Assert.Equal("http://localhost:2", mainForm.ApiUrl);
                Assert.Equal("V99", mainForm.ITwoVersion);
                // Reload rereads the persisted settings, so these checks show that the values were
                // saved and not just held in memory.
                Settings.Default.Reload();
                Assert.Equal("http://localhost:2", Settings.Default.ApiUrl);
                Assert.Equal("V99", Settings.Default.ITwoVersion);
            }
            finally
            {
                Close(mainForm);
            }
        }
    }
}
