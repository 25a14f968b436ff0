using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using Zallavex.ITwoConnector.Models;
using Zallavex.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zallavex.ITwoConnector.Tests
{
    /// <summary>
    /// What Program.Main sets up for the program: logging, and one thread with a message loop for
    /// every form, onto which the connector's background threads marshal their status updates.
    /// Also the backend stand-in, and a sign-in through it as the user's browser would do it.
    /// </summary>
    static class TestSupport
    {
        private static readonly Control invoker;
        private static readonly HttpClient browser = new HttpClient();

        static TestSupport()
        {
            LoggingService.Initialize();
            var ready = new ManualResetEventSlim();
            Control control = null;
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            invoker = control;
        }

        public static T OnUi<T>(Func<T> action)
        {
            return (T)invoker.Invoke(action);
        }

        public static void OnUi(Action action)
        {
            invoker.Invoke(action);
        }

        /// <summary>Starts the stand-in on free ports, with a BoQ folder of its own.</summary>
        public static ZallavexBackend StartBackend()
        {
            var boqFolder = Path.Combine(Path.GetTempPath(), "boq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(boqFolder);
            var backend = new ZallavexBackend(boqFolder);
            backend.Start();
            return backend;
        }

        /// <summary>Signs in with the program's OAuthService; the browser follows the URL that
        /// the connector hands over when it can't start one.</summary>
        public static Task<OAuthResult> SignInAsync(OAuthService oauth, ZallavexBackend backend, Func<string, Task> browse = null)
        {
            return oauth.LoginAsync(backend.HttpUrl, backend.HttpUrl, url => Task.Run(() => (browse ?? Browse)(url)));
        }

        /// <summary>Signs in as above and returns the token that the connector stored.</summary>
        public static async Task<string> SignedInTokenAsync(ZallavexBackend backend)
        {
            Assert.Equal(OAuthResult.Success, await SignInAsync(new OAuthService(), backend));
            return Properties.Settings.Default.AuthToken;
        }

        public static Task Browse(string url)
        {
            return browser.GetAsync(url);
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        public static string Take(System.Collections.Concurrent.BlockingCollection<string> messages, Func<string, bool> wanted)
        {
            string message;
            while (messages.TryTake(out message, TimeSpan.FromSeconds(20)))
            {
                if (wanted(message))
                {
                    return message;
                }
            }
            throw new TimeoutException("no such message");
        }
    }
}
