using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ForeverLauncher.Tests
{
    /// <summary>The community jobs against the hub stand-in (started by stubs/test.sh), then the rules they rest on.</summary>
    public class CommunityTests
    {
        private static void SignIn(LauncherHarness h, string login, string password)
        {
            h.Find<TextBox>("login").Text = login;
            h.Find<TextBox>("password").Text = password;
            h.Click("refresh-community");
            // The wait ends on any outcome other than loading, so both the success and the failure
            // tests can use this helper.
            h.WaitFor(() => h.Text("community-status") != "Loading your profile and servers…");
        }

        [Fact]
        public void ServiceStatusShowsWhenTheWindowOpens()
        {
            using (var h = new LauncherHarness())
                Assert.Equal("Online service available", h.Text("service-status"));
        }

        [Fact]
        public void RefreshShowsProfileServersAndLeaderboard()
        {
            using (var h = new LauncherHarness())
            {
                SignIn(h, "racer_one", "correct-horse-1");
                Assert.Equal("Signed in as Racer One.", h.Text("community-status"));
                Assert.Equal("Racer One", h.Text("profile-nickname"));
                // Points are shown in the current culture, so the expected text follows the
                // machine's decimal separator.
                Assert.Equal(11570.5.ToString(System.Globalization.CultureInfo.CurrentCulture), h.Text("profile-points"));
                Assert.Equal("2", h.Text("profile-rank"));
                ServerCard[] servers = h.Find<ListView>("servers").Items.Cast<ListViewItem>().Select(i => (ServerCard)i.Tag).ToArray();
                Assert.Equal(new[] { "Forever Race #1", "Forever Cup Night", "Forever Stunts" }, servers.Select(s => s.Name));
                Assert.Equal(new[] { true, true, false }, servers.Select(s => s.Online));
                Assert.Equal(new[] { false, true, false }, servers.Select(s => s.Event));
                Assert.Equal(new[] { "Drift Queen", "Racer One", "Night Owl", "Pit Crew" }, h.Find<ListView>("leaderboard").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            }
        }

        [Fact]
        public void WrongPasswordShowsTheErrorView()
        {
            using (var h = new LauncherHarness())
            {
                SignIn(h, "racer_one", "wrong-horse");
                Assert.Equal("Sign-in failed. Check your login and game password.", h.Text("community-status"));
                // A failed sign-in resets the profile to the dash placeholder and empties the
                // server list.
                Assert.Equal("–", h.Text("profile-nickname"));
                Assert.Empty(h.Find<ListView>("servers").Items);
            }
        }

        [Fact]
        public void SecondRefreshReusesTheSession()
        {
            using (var h = new LauncherHarness())
            {
                SignIn(h, "night_owl", "late-laps-77");
                // With an empty password this passes only if the first call's session is reused.
                SignIn(h, "night_owl", "");
                Assert.Equal("Signed in as Night Owl.", h.Text("community-status"));
            }
        }

        [Fact]
        public void PlayOnlineSignsInThroughTheHubBeforeTheGameStarts()
        {
            using (var h = new LauncherHarness())
            {
                h.Find<TextBox>("login").Text = "drift_queen";
                h.Find<TextBox>("password").Text = "sideways-all-day";
                h.Click("play-online");
                h.WaitFor(() => h.Text("status") == "Game closed. Your local progress has been saved.");
                Assert.Equal("Signed in as Drift Queen.", h.Text("community-status"));
            }
        }

        [Fact]
        public void JoinServerRefusesAnOfflineServer()
        {
            using (var h = new LauncherHarness())
            {
                SignIn(h, "racer_one", "correct-horse-1");
                // Index 2 is Forever Stunts, the server listed as offline above.
                h.Find<ListView>("servers").Items[2].Selected = true;
                h.Click("join-server");
                Assert.Equal("Refresh Servers and select an online server.", h.Text("status"));
                // No Players folder shows the game was not started for the join.
                Assert.False(Directory.Exists(Path.Combine(h.State, "Players")));
            }
        }

        [Fact]
        public void SessionRefusedByTheHubSignsInAgainWithThePassword()
        {
            var first = new CommunityService();
            first.Refresh("pit_crew", "fresh-tyres-22");
            // A new sign-in of the same account ends the first session at the hub.
            new CommunityService().Refresh("pit_crew", "fresh-tyres-22");
            // first still holds a session that the hub has ended, so this passes only if it signs
            // in again with the password.
            CommunityView view = first.Refresh("pit_crew", "fresh-tyres-22");
            Assert.False(view.IsError);
            Assert.Equal("pit_crew", view.Profile.Login);
        }

        [Fact]
        public void SessionOfAnotherLoginIsNotReused()
        {
            var service = new CommunityService();
            service.Refresh("racer_one", "correct-horse-1");
            // A session for racer_one must not be used for drift_queen, so an empty password fails
            // here.
            CommunityView view = service.Refresh("drift_queen", "");
            Assert.True(view.IsError);
            Assert.Equal("Enter your game password and refresh to load your community.", view.Status);
            Assert.Equal("drift_queen", service.Refresh("drift_queen", "sideways-all-day").Profile.Login);
        }

        /// <summary>
        /// ThreadStatic, so the redirect only applies on a thread that set target; on any other
        /// thread target is null and the request goes to the real address.
        /// </summary>
        [ThreadStatic] private static Uri target;
        /// <summary>
        /// WebRequest calls Create on the thread that makes the request, so a thread's own target
        /// decides where its request goes.
        /// </summary>
        private sealed class Redirect : IWebRequestCreate { public WebRequest Create(Uri uri) { return WebRequest.CreateDefault(target ?? uri); } }

        [Fact]
        public void NonJsonOrOversizedAnswerIsRefused()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so
            // HttpListener can take the same port.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/"; free.Stop();
            var listener = new HttpListener(); listener.Prefixes.Add(prefix); listener.Start();
            // Only this test's thread is sent to the local listener instead of the hub.
            WebRequest.RegisterPrefix(HttpsCommunityTransport.Endpoint, new Redirect());
            target = new Uri(prefix);
            try
            {
                foreach (var answer in new[] { Tuple.Create("text/html", "<p>Sign in</p>", "Community response is not JSON."),
                    Tuple.Create("application/json", "{\"x\":\"" + new string('x', HttpsCommunityTransport.MaximumResponseBytes) + "\"}", "Community response is too large.") })
                {
                    var serve = new Thread(delegate ()
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(answer.Item2);
                        context.Response.ContentType = answer.Item1;
                        // The client may stop reading once it refuses the answer, so a failed
                        // write is ignored and this thread still ends.
                        try { context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } catch (Exception) { }
                    });
                    serve.Start();
                    Assert.Equal(answer.Item3, Assert.Throws<InvalidDataException>(() => new CommunityService().Refresh("racer_one", "correct-horse-1")).Message);
                    // Joining keeps the next answer's GetContext from running while the previous
                    // server thread is still alive.
                    serve.Join();
                }
            }
            finally { target = null; listener.Close(); }
        }
    }
}
