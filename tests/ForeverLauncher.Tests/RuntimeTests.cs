/*
 * Runs the jobs that start outside programs, clicking controls and waiting on the status label
 * because these jobs finish after Click returns. The GAME_STUB_EXIT and GAME_STUB_SCORE
 * environment variables steer how the started game ends. Each test that sets them clears them in a
 * finally block, so later tests see the default run. The assertions read back the launched
 * profile's lines and the JSON records under the state folder, such as last-exit.json and
 * settings.json.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ForeverLauncher.Tests
{
    /// <summary>
    /// The jobs that run LauncherRuntime's scripts (through the PowerShell stand-in) and the game
    /// stand-ins of stubs/Game, then the rules they rest on. The stand-ins write what they were
    /// given to launch.txt or configurator.txt in their profile.
    /// </summary>
    public class RuntimeTests
    {
        /// <summary>
        /// The status after a normal game end that saved a new score; several tests wait for this
        /// text.
        /// </summary>
        private const string Saved = "Game closed. Your local progress has been saved.";
        private const string ImportFailed = "Campaign import failed. Check the campaign ZIP and try again.";

        /// <summary>
        /// Types the login, clicks the job, waits for the exact status text, then waits for the
        /// window to go idle so that later reads see the finished job.
        /// </summary>
        private static void Play(LauncherHarness h, string command, string login, string status)
        {
            h.Find<TextBox>("login").Text = login;
            h.Click(command);
            h.WaitFor(() => h.Text("status") == status);
            h.WaitIdle();
        }

        /// <summary>
        /// Each line is one launch fact, such as exe=, arg= or nice=.
        /// </summary>
        private static string[] Launch(string profile) { return File.ReadAllLines(Path.Combine(profile, "launch.txt")); }

        /// <summary>
        /// Reads one key of a JSON file in the state folder as text, so booleans come back as True
        /// or False.
        /// </summary>
        private static string Json(string state, string name, string key) { return Convert.ToString(LocalJson.Parse(File.ReadAllText(Path.Combine(state, name)))[key]); }

        /// <summary>
        /// A null value removes the variable, which Game(null, null) uses to restore the default
        /// run.
        /// </summary>
        private static void Game(string exit, string score)
        {
            Environment.SetEnvironmentVariable("GAME_STUB_EXIT", exit);
            Environment.SetEnvironmentVariable("GAME_STUB_SCORE", score);
        }

        /// <summary>
        /// Creates a zip in temp. With library set, it adds a library.json for id 12, revision 3,
        /// listing two files. Each named entry becomes a file holding the text GBX.
        /// </summary>
        private static string Zip(string temp, string name, bool library, params string[] entries)
        {
            string path = Path.Combine(temp, name);
            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                if (library)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("library.json").Open()))
                        writer.Write("{\"format\":\"trackmania-campaign-library\",\"id\":\"12\",\"revision\":\"3\",\"title\":\"Spring Cup\",\"files\":[\"A01.Challenge.Gbx\",\"A02.Challenge.Gbx\"]}");
                foreach (string entry in entries)
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write("GBX");
            }
            return path;
        }

        [Fact]
        public void PlayOfflineStartsTheGameWithLibraryAndSettings()
        {
            using (var h = new LauncherHarness())
            {
                // Two revisions of campaign 5; only r2 should reach the profile.
                foreach (string revision in new[] { "1", "2" })
                {
                    string campaign = Path.Combine(h.State, "CampaignLibrary", "campaign-5-r" + revision);
                    Directory.CreateDirectory(campaign);
                    File.WriteAllText(Path.Combine(campaign, "library.json"), "{\"format\":\"trackmania-campaign-library\",\"title\":\"Winter r" + revision + "\",\"files\":[\"A.Challenge.Gbx\"]}");
                }
                h.Find<CheckBox>("classic").Checked = true;
                h.Find<CheckBox>("cpuCompatibility").Checked = false;
                h.Find<CheckBox>("lowPriority").Checked = true;
                h.Find<CheckBox>("openHub").Checked = true;
                h.Find<CheckBox>("showPlayerPictures").Checked = false;
                h.Find<NumericUpDown>("cpuCores").Value = 1;
                h.Find<ComboBox>("language").SelectedItem = "de";
                // The settings are saved first, so the launch uses these values.
                h.Run("save-settings");
                Play(h, "play-offline", "Solo_Player", Saved);
                // The login Solo_Player is lower-cased for both the profile folder and the /login
                // argument.
                string profile = Path.Combine(h.State, "Players", "solo_player", "Offline-v1");
                // The checked boxes show up as the Classic executable, nice=10, /nopictures and
                // /openhub. With one core, the game is pinned to CPU list 0.
                Assert.Equal(new[] { "exe=TmForever-Classic.exe", "arg=/profile:" + profile, "arg=/login:solo_player", "arg=/lang:de", "arg=/nopictures", "arg=/openhub", "nice=10", "Cpus_allowed_list:\t0" }, Launch(profile));
                // The library is copied under Tracks/Campaigns/campaign-5 without the revision
                // suffix, carrying the r2 title.
                Assert.Contains("Winter r2", File.ReadAllText(Path.Combine(profile, "Tracks", "Campaigns", "campaign-5", "library.json")));
                Assert.Equal(profile, Json(h.State, "last-offline-launch.json", "profile"));
                Assert.Equal("0", Json(h.State, "last-exit.json", "exit_code"));
                // A completed play stores the lower-cased login as lastLogin.
                Assert.Equal("solo_player", Json(h.State, "settings.json", "lastLogin"));
            }
        }

        [Fact]
        public void PlayOnlineJoinsTheServerWithThePasswordOnStandardInput()
        {
            using (var h = new LauncherHarness())
            {
                h.Find<TextBox>("login").Text = "racer_one";
                h.Find<TextBox>("password").Text = "correct-horse-1";
                h.Find<CheckBox>("remember").Checked = true;
                // The sign-in must finish before a server can be selected and joined.
                h.Click("refresh-community");
                h.WaitFor(() => h.Text("community-status") == "Signed in as Racer One.");
                h.Find<ListView>("servers").Items[0].Selected = true;
                h.Click("join-server");
                h.WaitFor(() => h.Text("status") == Saved);
                h.WaitIdle();
                // There is exactly one online profile folder for this login, named by 32 hex
                // characters.
                string profile = Directory.GetDirectories(Path.Combine(h.State, "Players", "racer_one", "Online-v6")).Single();
                Assert.Matches("/Online-v6/[a-f0-9]{32}$", profile);
                string hash;
                // Lowercase hex SHA-256 of the password. The launch lines must carry this hash and
                // never the plain password, which reaches the game on standard input.
                using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("correct-horse-1"))).Replace("-", "").ToLowerInvariant();
                string[] launch = Launch(profile);
                Assert.Contains("password_sha256=" + hash, launch);
                Assert.Contains("arg=/join:forever_race_1", launch);
                Assert.DoesNotContain(launch, line => line.Contains("correct-horse-1"));
                Assert.Equal("True", Json(h.State, "last-launch.json", "automatic_login"));
                // pwsh has no DPAPI: the script warned and started the game without remembering.
                Assert.False(File.Exists(Path.Combine(h.State, "remembered-login.json")));
            }
        }

        [Fact]
        public void PlayRefusesABadLoginOrAnEmptyPasswordBeforeAnythingStarts()
        {
            using (var h = new LauncherHarness())
            {
                // The login "no" is refused before any profile is made.
                Play(h, "play-offline", "no", "Enter a valid player login. Offline play does not need a password.");
                h.Find<TextBox>("password").Text = "";
                Play(h, "play-online", "racer_one", "Enter the game password from your account, or choose Play offline.");
                // Neither refusal created the Players folder, so nothing was started.
                Assert.False(Directory.Exists(Path.Combine(h.State, "Players")));
            }
        }

        [Fact]
        public void GameEndReportsTheScoreFileTheExitCodeOrTheScriptError()
        {
            using (var h = new LauncherHarness())
            {
                try
                {
                    // The first run uses the default game behaviour and writes a score, whose
                    // content is kept for comparison.
                    Play(h, "play-offline", "solo_player", Saved);
                    string score = Path.Combine(h.State, "Players", "solo_player", "Offline-v1", "Scores", "solo_player.Scores.Gbx");
                    string kept = File.ReadAllText(score);
                    // Exit 0 with no new score leaves the existing score file unchanged.
                    Game("0", "0");
                    Play(h, "play-offline", "solo_player", "Game closed. No new matching score file was saved; existing progress was kept.");
                    Assert.Equal(kept, File.ReadAllText(score));
                    // Exit code 3 is reported on the label and recorded in last-exit.json.
                    Game("3", "1");
                    Play(h, "play-offline", "solo_player", "The game exited with code 3. Existing local files were kept.");
                    Assert.Equal("3", Json(h.State, "last-exit.json", "exit_code"));
                    // With the game executable gone, the script's error reaches the status label.
                    File.Delete(Path.Combine(h.GameRoot, "TmForever.exe"));
                    Play(h, "play-offline", "solo_player", "TmForever.exe is missing. Verify the game files in Support.");
                }
                finally { Game(null, null); }
            }
        }

        [Fact]
        public void ConfigureGameRunsTheConfiguratorInUserData()
        {
            using (var h = new LauncherHarness())
            {
                try
                {
                    // The configurator runs with the UserData profile and leaves a
                    // Config/Default.SystemConfig.Gbx file there.
                    h.Run("configure-game");
                    Assert.Equal("Advanced settings closed. Changes apply to online and offline play.", h.Text("status"));
                    string profile = Path.Combine(h.State, "UserData");
                    Assert.Equal(new[] { "arg=/profile:" + profile }, File.ReadAllLines(Path.Combine(profile, "configurator.txt")));
                    Assert.True(File.Exists(Path.Combine(profile, "Config", "Default.SystemConfig.Gbx")));
                    // A non-zero configurator exit gives the error status instead.
                    Game("2", null);
                    h.Run("configure-game");
                    Assert.Equal("The original configurator ended with an error. Check files in Support.", h.Text("status"));
                }
                finally { Game(null, null); }
            }
        }

        [Fact]
        public void ImportCampaignInstallsTheZipIntoTheLibrary()
        {
            using (var h = new LauncherHarness())
            {
                // Supplies the path that the import's file dialog will return.
                h.AnswerFileDialog(Zip(h.Temp, "spring.zip", true, "A01.Challenge.Gbx", "A02.Challenge.Gbx"));
                h.Run("import-campaign");
                Assert.Equal("Campaign installed. It will appear under Play Solo → Browse after the next game start.", h.Text("status"));
                // The zip is unpacked into campaign-<id>-r<revision>, built from library.json's id
                // 12 and revision 3.
                Assert.True(File.Exists(Path.Combine(h.State, "CampaignLibrary", "campaign-12-r3", "A02.Challenge.Gbx")));
                ListViewItem item = h.Find<ListView>("library").Items.Cast<ListViewItem>().Single();
                // The library row shows the title, and its second column shows 2, matching the two
                // listed files.
                Assert.Equal(new[] { "Spring Cup", "2" }, new[] { item.Text, item.SubItems[1].Text });
            }
        }

        [Fact]
        public void ImportCampaignRefusesAnEscapingEntryOrAMissingLibrary()
        {
            using (var h = new LauncherHarness())
            {
                // One zip has a ../ entry that would land outside the target folder; the other has
                // no library.json.
                foreach (string zip in new[] { Zip(h.Temp, "escape.zip", true, "A01.Challenge.Gbx", "A02.Challenge.Gbx", "../outside.txt"), Zip(h.Temp, "bare.zip", false, "A01.Challenge.Gbx") })
                {
                    h.AnswerFileDialog(zip);
                    h.Run("import-campaign");
                    Assert.Equal(ImportFailed, h.Text("status"));
                }
                // Neither failed import left a CampaignLibrary folder behind.
                Assert.False(Directory.Exists(Path.Combine(h.State, "CampaignLibrary")));
            }
        }
    }
}
