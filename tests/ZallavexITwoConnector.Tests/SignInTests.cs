using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using Zallavex.ITwoConnector.Models;
using Zallavex.ITwoConnector.Properties;
using static Zallavex.ITwoConnector.Tests.TestSupport;

namespace Zallavex.ITwoConnector.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task SignInStoresTokenAndSignOutRevokesIt()
        {
            using (var backend = StartBackend())
            {
                var oauth = new OAuthService();
                // Cleared first, so the token read below can only come from this sign-in.
                Settings.Default.AuthToken = "";

                Assert.Equal(OAuthResult.Success, await SignInAsync(oauth, backend));
                var token = Settings.Default.AuthToken;
                Assert.True(backend.Accepts(token));

                Assert.True(await oauth.LogoutAsync(backend.HttpUrl));
                Assert.False(backend.Accepts(token));
                Assert.Equal("", Settings.Default.AuthToken);
                // A second logout, made after the token is already revoked and cleared, still
                // reports true.
                Assert.True(await oauth.LogoutAsync(backend.HttpUrl));
            }
        }

        [Fact]
        public async Task PendingSignInReopensPageAndCancels()
        {
            using (var backend = StartBackend())
            {
                var oauth = new OAuthService();
                string reopened = null;
                // The callback runs on a thread-pool thread while LoginAsync is still waiting for
                // the redirect.
                var result = SignInAsync(oauth, backend, url =>
                {
                    Assert.True(oauth.IsOAuthFlowActive);
                    oauth.ReopenSignInPage(again => reopened = again);
                    // This holds only because ReopenSignInPage calls its callback with the URL
                    // before it returns.
                    Assert.Equal(url, reopened);
                    oauth.CancelActiveFlow();
                    return Task.CompletedTask;
                });

                Assert.Equal(OAuthResult.Cancelled, await result);
                Assert.NotNull(reopened);
                Assert.False(oauth.IsOAuthFlowActive);
            }
        }

        [Fact]
        public async Task CodeNotIssuedByBackendFails()
        {
            using (var backend = StartBackend())
            {
                var result = SignInAsync(new OAuthService(), backend, url =>
                {
                    // The browser comes back with a code of its own instead of the backend's.
                    var redirectUri = Uri.UnescapeDataString(Regex.Match(url, "redirect_uri=([^&]+)").Groups[1].Value);
                    // The real state is sent back so that only the code differs from a genuine
                    // redirect.
                    var state = Regex.Match(url, "state=([^&]+)").Groups[1].Value;
                    return Browse($"{redirectUri}?code=forged&state={state}");
                });

                Assert.Equal(OAuthResult.Failed, await result);
            }
        }
    }
}
