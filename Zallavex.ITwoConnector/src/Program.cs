/*
 * Starts the program and keeps it to one running instance with a named mutex. The first instance
 * sets up visual styles and logging, runs MainForm until exit, shows any fatal exception and
 * flushes the log. A later launch instead sets the named event that MainForm waits on, so the
 * running instance brings its dashboard forward, and then exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Zallavex.ITwoConnector.Properties;

namespace Zallavex.ITwoConnector
{
    static class Program
    {
        public const string ConnectorVersion = "1.0.10";
        private const string MutexName = "ZallavexITwoConnectorSingleInstanceMutex";
        public const string ShowDashboardEventName = "ZallavexITwoConnectorShowDashboardEvent";

        [STAThread]
        static void Main(string[] args)
        {
            // The process that creates the mutex gets isFirstInstance true. The using block keeps
            // the mutex for as long as Application.Run lasts.
            using (var mutex = new Mutex(true, MutexName, out bool isFirstInstance))
            {
                if (!isFirstInstance)
                {
                    NotifyRunningInstance();
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                LoggingService.Initialize();
                LoggingService.Log($"Starting Zallavex iTWO Connector v{ConnectorVersion}");

                try
                {
                    // The version string is handed to MainForm.
                    Application.Run(new MainForm(ConnectorVersion));
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Fatal error", ex);
                    // An exception that escapes the message loop is shown with its stack trace
                    // before the log is flushed.
                    MessageBox.Show($"Fatal error: {ex.Message}\n\n{ex.StackTrace}", "Zallavex iTWO Connector Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    LoggingService.CloseAndFlush();
                }
            }
        }

        private static void NotifyRunningInstance()
        {
            try
            {
                // OpenExisting throws if no instance has created the event yet, for example while
                // the first instance is still starting, and the catch below absorbs that.
                using (var eventHandle = EventWaitHandle.OpenExisting(ShowDashboardEventName))
                {
                    eventHandle.Set();
                }
            }
            catch
            {
                // If signaling fails, just exit silently - user attempted to start duplicate
            }
        }
    }
}
