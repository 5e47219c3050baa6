/*
 * Drives the launcher's local jobs through LauncherHarness, which builds a game root and a state
 * folder and shows the window. Each test sets controls by name, runs a job with Run and reads
 * labels back with Text. Each test opens its own harness in a using block. A harness may take a
 * delegate that writes files into the game root and the state folder before the window reads them.
 * Results are checked both on screen and in the files the jobs write under State, such as
 * settings.json and the game settings snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ForeverLauncher.Tests
{
    /// <summary>The jobs that need no other program, each through the window as a user runs it.</summary>
    public class LocalJobsTests
    {
        /// <summary>
        /// Path of the game settings snapshot that the settings page reads and writes, under the
        /// harness state folder. The start-up seed delegate writes the same location by hand.
        /// </summary>
        private static string Snapshot(LauncherHarness h) { return Path.Combine(h.State, "GameSettings", "Graphics.SystemConfig.Gbx"); }

        [Fact]
        public void StartShowsVersionsAndRefusesBadOptions()
        {
            // A harness with no seed delegate shows both installed versions at start.
            using (var h = new LauncherHarness())
                Assert.Equal("Launcher 2026.10.31.14 · Game 2026.10.31.14", h.Text("installed-version"));
            string message;
            // RunMain runs the launcher's entry point with the given arguments and returns the
            // exit code and the message, here 1 for an option it does not know.
            Assert.Equal(1, LauncherHarness.RunMain(new[] { "--fast" }, out message));
            Assert.Equal("Unknown launcher option.", message);
            // A fresh, unique folder name that does not exist yet, so the first --game-root run is
            // refused with the selection message.
            string other = Path.Combine(Path.GetTempPath(), "fl-other-" + Guid.NewGuid().ToString("N"));
            Assert.Equal(1, LauncherHarness.RunMain(new[] { "--game-root", other }, out message));
            Assert.Equal("Select the installed community game folder.", message);
            Directory.CreateDirectory(other);
            // A files manifest alone is not enough: with only this file present, the folder is
            // refused as not the community one.
            File.WriteAllText(Path.Combine(other, "EvnoZo-files.json"), "{\"master\":\"master.example.org\",\"version\":\"1.0.0.0\"}");
            Assert.Equal(1, LauncherHarness.RunMain(new[] { "--game-root", other }, out message));
            Assert.Equal("This is not the community game folder.", message);
            Directory.Delete(other, true);
            // A stored snapshot whose music volume no editor can hold: the start reports it and still checks the service.
            using (var h = new LauncherHarness(delegate (string root, string state)
            {
                // The seed is copied from the game root's default settings file, so the snapshot
                // stays valid apart from the one value overwritten below.
                byte[] seed = File.ReadAllBytes(Path.Combine(root, "LauncherRuntime", "Default.GameSettings.Gbx"));
                // Finds the first offset whose four bytes, read in platform byte order, equal this
                // id. The range stops at Length - 3 so that ToUInt32 never reads past the end.
                int audio = Enumerable.Range(0, seed.Length - 3).First(i => BitConverter.ToUInt32(seed, i) == 0x0B00504Fu);
                // Overwrites the four bytes 20 past the id with the float 1e30. Start must report
                // the bad snapshot on the status label rather than fail.
                BitConverter.GetBytes(1e30f).CopyTo(seed, audio + 20);
                Directory.CreateDirectory(Path.Combine(state, "GameSettings"));
                File.WriteAllBytes(Path.Combine(state, "GameSettings", "Graphics.SystemConfig.Gbx"), seed);
            }))
                Assert.Equal("The operation could not be completed. Check files or export diagnostics from Support.", h.Text("status"));
        }

        [Fact]
        public void InspectStatisticsWritesANewReportOnly()
        {
            // The launcher executable built in the generated game folder under the stubs; here it
            // runs as a separate mono process, not through the window.
            string game = Path.Combine(LauncherHarness.Stubs, ".generated", "Game", "ForeverLauncher.exe");
            string output = Path.Combine(Path.GetTempPath(), "fl-inspect-" + Guid.NewGuid().ToString("N") + ".json");
            // Each call starts the launcher with --inspect-statistics and the same output path,
            // then waits for it to exit.
            Func<int> run = delegate
            {
                using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + game + "\" --inspect-statistics \"" + output + "\"") { UseShellExecute = false }))
                { p.WaitForExit(); return p.ExitCode; }
            };
            // The first run writes the report and exits with 0.
            Assert.Equal(0, run());
            Dictionary<string, object> report = LocalJson.Parse(File.ReadAllText(output));
            Assert.Equal("forever-game-image-inspection-v1", report["format"]);
            // No game process is started in this test, and the report's processes array is empty.
            Assert.Empty((object[])report["processes"]);
            // A second run to the same, now existing path exits with 1, so the job never
            // overwrites an earlier report.
            Assert.Equal(1, run());
            File.Delete(output);
        }

        [Fact]
        public void SaveAndResetSettingsFollowTheForm()
        {
            using (var h = new LauncherHarness())
            {
                // Controls are found by name; changing them saves nothing until save-settings
                // runs.
                h.Find<CheckBox>("classic").Checked = true;
                h.Find<NumericUpDown>("cpuCores").Value = 2;
                h.Find<ComboBox>("language").SelectedItem = "de";
                h.Run("save-settings");
                Assert.Equal("Settings saved. They apply the next time you play.", h.Text("status"));
                // The saved values are read back from settings.json. Because Assert.Equal compares
                // them as objects, cpuCores must come back as a boxed int; a long or a double 2
                // would not match.
                Dictionary<string, object> saved = LocalJson.Parse(File.ReadAllText(Path.Combine(h.State, "settings.json")));
                Assert.Equal(true, saved["classic"]); Assert.Equal(2, saved["cpuCores"]); Assert.Equal("de", saved["language"]);
                // Reset puts both the form and the file back to defaults: classic off and 4 CPU
                // cores.
                h.Run("reset-settings");
                Assert.Equal("Default settings restored.", h.Text("status"));
                Assert.False(h.Find<CheckBox>("classic").Checked);
                Assert.Equal(4, LocalJson.Parse(File.ReadAllText(Path.Combine(h.State, "settings.json")))["cpuCores"]);
            }
        }

        [Fact]
        public void GameSettingsSaveRefuseStaleResetAndBlockPlay()
        {
            using (var h = new LauncherHarness())
            {
                // The seeded snapshot has a width of 1024, which the page shows.
                Assert.Equal(1024m, h.Find<NumericUpDown>("game-resolutionWidth").Value);
                h.Find<NumericUpDown>("game-resolutionWidth").Value = 1280;
                // An unsaved edit blocks play: the job reports it and switches to the Settings
                // page instead of starting the game.
                h.Run("play-offline");
                Assert.Equal("Save or reload your game settings before playing.", h.Text("status"));
                Assert.True(h.Find<Control>("page-Settings").Visible);
                h.Run("save-game-settings");
                Assert.Equal("Game settings saved. They apply to your next online or offline game.", h.Text("status"));
                // Parsing the written snapshot shows that the new width reached the file, not just
                // the form.
                Assert.Equal(1280, GameSettingsCodec.Parse(File.ReadAllBytes(Snapshot(h))).Values["resolutionWidth"]);

                // Another writer changes the snapshot while the page still shows the old one.
                byte[] changed = GameSettingsCodec.Apply(File.ReadAllBytes(Snapshot(h)), new Dictionary<string, object> { { "resolutionHeight", 1024 } });
                // The snapshot is written behind the page's back while the page still holds what
                // it loaded, so the next save must be refused as stale.
                File.WriteAllBytes(Snapshot(h), changed);
                h.Find<NumericUpDown>("game-resolutionWidth").Value = 1600;
                h.Run("save-game-settings");
                Assert.Equal("Game settings changed since you opened this page. Reload them before saving.", h.Text("status"));
                h.Run("reload-game-settings");
                // Reload picks up the other writer's height of 1024.
                Assert.Equal(1024m, h.Find<NumericUpDown>("game-resolutionHeight").Value);

                // Reset restores the default of 1024 by 768 and reports that the previous files
                // were backed up.
                h.Run("reset-game-settings");
                Assert.Equal("Default game settings restored. Previous files were backed up.", h.Text("status"));
                Assert.Equal(1024m, h.Find<NumericUpDown>("game-resolutionWidth").Value);
                Assert.Equal(768m, h.Find<NumericUpDown>("game-resolutionHeight").Value);
            }
        }

        /// <summary>
        /// Writes a minimal library.json into CampaignLibrary/&lt;folder&gt; under the state
        /// folder, listing two track names. The title is pasted into the JSON as is, so it must not
        /// contain quotes.
        /// </summary>
        private static void Campaign(string state, string folder, string title)
        {
            string dir = Path.Combine(state, "CampaignLibrary", folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "library.json"), "{\"format\":\"trackmania-campaign-library\",\"title\":\"" + title + "\",\"files\":[\"A.Challenge.Gbx\",\"B.Challenge.Gbx\"]}");
        }

        [Fact]
        public void RefreshLibraryShowsTheHighestRevisionPerCampaign()
        {
            using (var h = new LauncherHarness())
            {
                // Folders are named campaign-<id>-r<revision>. Id 7 has revisions 1 and 2, so only
                // r2 should be listed, and campaign-x should not be listed at all.
                Campaign(h.State, "campaign-7-r1", "Winter r1");
                Campaign(h.State, "campaign-7-r2", "Winter r2");
                Campaign(h.State, "campaign-9-r1", "Autumn");
                Campaign(h.State, "campaign-x-r1", "Ignored");
                h.Run("refresh-library");
                var items = h.Find<ListView>("library").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                // Autumn comes before Winter r2, even though its id 9 is higher than 7.
                Assert.Equal(new[] { "Autumn", "Winter r2" }, items);
            }
        }

        [Fact]
        public void VerifyFilesPassesThenListsAChangedFile()
        {
            using (var h = new LauncherHarness())
            {
                // On an untouched install, the report gives a file count and says that the
                // launcher files passed too, with the lines joined by CRLF.
                h.Run("verify-files");
                Assert.Matches("^All [0-9]+ installed game files passed verification\\.\r\nLauncher files also passed verification\\.$", h.Text("support-report"));
                // Takes the first path in the game's content manifest and appends one byte to that
                // file, so its hash no longer matches.
                string changed = JoinContentPath(h.GameRoot);
                File.AppendAllText(Path.Combine(h.GameRoot, changed), "x");
                h.Run("verify-files");
                // Only that path is listed, with a count of 1. The launcher files are checked
                // separately and still pass.
                Assert.Equal("1 missing or changed files:\r\n" + changed + "\r\nLauncher files also passed verification.", h.Text("support-report"));
            }
        }

        /// <summary>
        /// Reads EvnoZo-content.json in the game root and returns the path of its first files
        /// entry. Indexing throws if the list is empty.
        /// </summary>
        private static string JoinContentPath(string root)
        {
            var files = (object[])LocalJson.Parse(File.ReadAllText(Path.Combine(root, "EvnoZo-content.json")))["files"];
            return LocalJson.Text((Dictionary<string, object>)files[0], "path");
        }

        [Fact]
        public void ExportDiagnosticsHoldsNoPassword()
        {
            using (var h = new LauncherHarness())
            {
                // A login and a password are typed in, so the export has a password available that
                // it must leave out.
                h.Find<TextBox>("login").Text = "racer_one";
                h.Find<TextBox>("password").Text = "secret-pass-42";
                h.Run("export-diagnostics");
                Assert.Equal("Diagnostics exported.", h.Text("status"));
                // Single fails if the export wrote no report matching launcher-*.json, or more
                // than one.
                string report = Directory.GetFiles(Path.Combine(h.State, "Diagnostics"), "launcher-*.json").Single();
                // The support panel shows the full path of the exported report.
                Assert.Contains(report, h.Text("support-report"));
                string text = File.ReadAllText(report);
                Assert.Contains("\"launcher_version\":\"2026.10.31.14\"", text);
                Assert.DoesNotContain("secret-pass-42", text);
            }
        }

        [Fact]
        public void RememberedLoginFillsSignInUntilForgotten()
        {
            // The seed delegate makes settings.json remember one login and remembered-login.json
            // hold another, with a DPAPI-protected password. This lets the test tell which file
            // fills each field.
            Action<string, string> remember = delegate (string game, string state)
            {
                File.WriteAllText(Path.Combine(state, "settings.json"), "{\"lastLogin\":\"last_racer\"}");
                // The password is protected for the current user with this entropy string, so the
                // launcher can unprotect it only with the same entropy and scope.
                byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes("kept-pass-7"), Encoding.UTF8.GetBytes("TMHub.Nations.RememberedLogin.v1"), DataProtectionScope.CurrentUser);
                File.WriteAllText(Path.Combine(state, "remembered-login.json"), LocalJson.Stringify(new Dictionary<string, object> { { "login", "kept_racer" }, { "protectedPassword", Convert.ToBase64String(secret) } }));
            };
            using (var h = new LauncherHarness(remember))
            {
                Assert.Equal("kept_racer", h.Find<TextBox>("login").Text);
                Assert.Equal("kept-pass-7", h.Find<TextBox>("password").Text);
                Assert.True(h.Find<CheckBox>("remember").Checked);
                // Forgetting deletes the remembered file. The login then falls back to lastLogin
                // from settings.json and the password is left empty.
                h.Run("forget-login");
                Assert.Equal("Saved sign-in removed.", h.Text("status"));
                Assert.False(File.Exists(Path.Combine(h.State, "remembered-login.json")));
                Assert.Equal("last_racer", h.Find<TextBox>("login").Text);
                Assert.Equal("", h.Find<TextBox>("password").Text);
            }
        }

        [Fact]
        public void OpenProfilesAsksExplorerForTheStateFolder()
        {
            // GetTempFileName creates an empty file. The explorer started by open-profiles writes
            // the folder it was asked to open into the path named by EXPLORER_LOG.
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
            // The finally block clears EXPLORER_LOG and deletes the log even when an assertion
            // fails, because the variable is process-wide and would otherwise reach later tests.
            try
            {
                using (var h = new LauncherHarness())
                {
                    h.Run("open-profiles");
                    // The explorer runs as another process, so the test polls until the log is
                    // non-empty, with a limit of 10000.
                    h.WaitFor(() => File.ReadAllText(log).Length > 0, 10000);
                    Assert.Equal(h.State, File.ReadAllText(log).Trim());
                }
            }
            finally { Environment.SetEnvironmentVariable("EXPLORER_LOG", null); File.Delete(log); }
        }
    }
}
