/*
 * Exercises the launcher's update flow in two ways: through a LauncherHarness that runs named
 * controls and reads their text, and through direct calls to LauncherUpdates for the verification
 * rules. The UI tests run check-updates before they download or install, because only that step
 * enables the download button and the statuses that follow. The install tests start a copy of the
 * launcher as a separate helper process with a JSON plan, then read the last-update.json record it
 * leaves under the redirected data folder. The signing tests issue certificates with openssl and
 * sign with osslsigncode, so both tools must be on the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ForeverLauncher.Tests
{
    /// <summary>
    /// The update jobs against the hub stand-in and the signed installer stand-in (both set up by
    /// stubs/prepare.sh), then the rules they rest on.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// Holds the generated installers: the signed one at the top and the unsigned build under
        /// "build", which Sign and the unsigned-import case both use.
        /// </summary>
        private static readonly string Built = Path.Combine(LauncherHarness.Stubs, ".generated", "Installer");
        private static readonly string Installer = Path.Combine(Built, "ForeverCommunitySetup.exe");
        /// <summary>
        /// This is the installer's embedded file version, which every test treats as the offered
        /// version. It is read in the type initializer, so a missing generated installer makes the
        /// whole class fail.
        /// </summary>
        private static readonly string Offered = FileVersionInfo.GetVersionInfo(Installer).FileVersion;

        [Fact]
        public void CheckUpdatesOffersTheHubVersionUntilTheGameHasIt()
        {
            using (var h = new LauncherHarness())
            {
                h.Run("check-updates");
                Assert.Equal("Available version: " + Offered, h.Text("update-available"));
                Assert.Equal("Version " + Offered + " is available.", h.Text("update-status"));
                Assert.True(h.Find<Button>("download-update").Enabled);
                string manifest = Path.Combine(h.GameRoot, "EvnoZo-files.json");
                // Putting Offered into the game's manifest makes the installed version equal the
                // offered one, so the second check must report up to date and disable the
                // download.
                File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("2026.10.31.14", Offered));
                h.Run("check-updates");
                Assert.Equal("The game is up to date.", h.Text("update-status"));
                Assert.False(h.Find<Button>("download-update").Enabled);
            }
        }

        [Fact]
        public void DownloadStagesTheVerifiedInstaller()
        {
            using (var h = new LauncherHarness())
            {
                h.Run("check-updates");
                h.Run("download-update");
                Assert.Equal("Update downloaded and publisher verified.", h.Text("update-status"));
                Assert.Equal(100, h.Find<ProgressBar>("update-progress").Value);
                // The staged file is named after the installer's hash and must match the source
                // byte for byte.
                Assert.Equal(File.ReadAllBytes(Installer), File.ReadAllBytes(Path.Combine(h.State, "Updates", "update-" + LocalJson.Hash(Installer) + ".exe")));
                Assert.True(h.Find<Button>("install-update").Enabled);
            }
        }

        [Fact]
        public void CancelEndsADownload()
        {
            using (var h = new LauncherHarness())
            {
                h.Run("check-updates");
                h.Click("download-update");
                // At once, while the download runs (Click would first let the window repaint).
                h.Find<Button>("cancel-update").PerformClick();
                // Waits for the cancelled download to settle. The empty Updates folder then shows
                // that no partial or finished file was left behind.
                h.WaitIdle();
                Assert.Equal("Download cancelled.", h.Text("update-status"));
                Assert.Empty(Directory.GetFiles(Path.Combine(h.State, "Updates")));
            }
        }

        [Fact]
        public void ImportTakesOnlyTheSignedInstaller()
        {
            using (var h = new LauncherHarness())
            {
                // Answers the next file dialog with the given path, runs the import and returns
                // the status. Each call replaces the previous outcome.
                Func<string, string> import = delegate (string file) { h.AnswerFileDialog(file); h.Run("import-update"); return h.Text("update-status"); };
                Assert.Equal("Local installer verified. Ready to install.", import(Installer));
                Assert.True(File.Exists(Path.Combine(h.State, "Updates", "imported-" + LocalJson.Hash(Installer) + ".exe")));
                // The unsigned build is refused because it has no publisher signature at all.
                Assert.Equal("The installer is not signed by the community publisher.", import(Path.Combine(Built, "build", "ForeverCommunitySetup.exe")));
                Assert.Equal("The installer was changed after it was signed.", import(Changed(h.Temp)));
                // The failed imports after the successful first one leave install disabled, so
                // only the latest outcome counts.
                Assert.False(h.Find<Button>("install-update").Enabled);
            }
        }

        [Fact]
        public void InstallHelperRunsTheInstallerAndTheNextStartSaysSo()
        {
            using (var h = new LauncherHarness())
            {
                h.Run("check-updates");
                h.Run("download-update");
                // A plan kept inside Updates with no extra key is valid: the helper exits with 0
                // and the game then reports Offered as its version.
                Assert.Equal(0, Apply(h, Directory.GetFiles(Path.Combine(h.State, "Updates"), "update-*.exe").Single(), null, false));
                Assert.Equal(Offered, Installation.VersionAt(h.GameRoot).ToString());
                Assert.Equal("installed", LocalJson.Text(LastUpdate(h), "state"));
                // The second harness gets a setup callback with its own root and state folders.
                // Copying in the updated manifest and the last-update record makes it start as a
                // launcher would after the helper ran.
                using (var next = new LauncherHarness(delegate (string root, string state)
                {
                    File.Copy(Path.Combine(h.GameRoot, "EvnoZo-files.json"), Path.Combine(root, "EvnoZo-files.json"), true);
                    Directory.CreateDirectory(Path.Combine(state, "Updates"));
                    File.Copy(Path.Combine(Updates(h), "last-update.json"), Path.Combine(state, "Updates", "last-update.json"));
                }))
                {
                    Assert.Equal("Update installed successfully.", next.Text("update-status"));
                    Assert.Equal("Installed version: " + Offered, next.Text("update-installed"));
                }
            }
        }

        [Fact]
        public void InstallHelperRefusesAPlanOutsideUpdatesOrWithAKeyAdded()
        {
            using (var h = new LauncherHarness(show: false))
            {
                // A plan file placed outside Updates makes the helper exit with 1 and record the
                // plan as not valid.
                Assert.Equal(1, Apply(h, Installer, null, true));
                Assert.Equal("The update plan is not valid.", LocalJson.Text(LastUpdate(h), "message"));
                // An extra "mode" key gives a different message, "has changed", than a plan in the
                // wrong place.
                Assert.Equal(1, Apply(h, Installer, "mode", false));
                Assert.Equal("The update plan has changed.", LocalJson.Text(LastUpdate(h), "message"));
                Assert.Equal("failed", LocalJson.Text(LastUpdate(h), "state"));
                // After both refusals the game keeps its starting version, so the installer never
                // ran.
                Assert.Equal("2026.10.31.14", Installation.VersionAt(h.GameRoot).ToString());
            }
        }

        [Fact]
        public void PublisherNeedsTheImageDigestATrustedChainAndTheCodeSigningUse()
        {
            // The unique folder keeps concurrent runs apart. The second CA's files are written
            // there without an extension, as Sign expects.
            string temp = Path.Combine(Path.GetTempPath(), "fl-sign-" + Guid.NewGuid().ToString("N")), other = Path.Combine(temp, "other");
            Directory.CreateDirectory(temp);
            // This self-signed CA is unrelated to the hub CA, so anything it issues must fail the
            // chain check.
            LauncherHarness.Shell("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", other + ".key", "-out", other + ".crt", "-days", "2", "-subj", "/CN=Other Test CA");
            string hubCa = Path.Combine(LauncherHarness.Stubs, ".generated", "ca", "ca");
            // Each failing import is called with the current version and a retry flag of false,
            // and must throw an UpdateException whose Code is compared.
            Func<string, UpdateException> import = file => Assert.Throws<UpdateException>(() => LauncherUpdates.ImportLocalInstaller(file, new Version(2026, 10, 31, 14), false));
            // Flipping one byte after signing breaks the match between the image digest and the
            // signature.
            Assert.Equal("digest_mismatch", import(Changed(temp)).Code);
            Assert.Equal("untrusted_certificate", import(Sign(temp, other, "codeSigning")).Code);
            // The right CA alone is not enough: a certificate with only the serverAuth use is
            // treated as untrusted, just like the wrong CA.
            Assert.Equal("untrusted_certificate", import(Sign(temp, hubCa, "serverAuth")).Code);
            // Only the hub CA together with the codeSigning use gives a publisher marked as
            // publicly trusted.
            Assert.True(LauncherUpdates.ImportLocalInstaller(Sign(temp, hubCa, "codeSigning"), new Version(2026, 10, 31, 14), false).Publisher.PubliclyTrusted);
            Directory.Delete(temp, true);
        }

        [Fact]
        public void ApplyNeedsANewerVersionOrARetryOfTheSameOne()
        {
            // The installer's real hash and size are passed as the expected values, so only the
            // version rule varies between the calls.
            string sha256 = LocalJson.Hash(Installer); long bytes = new FileInfo(Installer).Length; Version offered = new Version(Offered);
            Func<Version, bool, UpdateApplyPlan> verify = (current, retry) => LauncherUpdates.VerifyForApply(Installer, Offered, sha256, bytes, current, "/games/Forever", retry);
            UpdateApplyPlan plan = verify(new Version(2026, 10, 31, 14), false);
            // The target root is wrapped in quotes inside /DIR, after the silent-install switches.
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"/games/Forever\"", plan.InstallArguments);
            // An equal version without retry is rejected as not newer.
            Assert.Equal("version_not_newer", Assert.Throws<UpdateException>(() => verify(offered, false)).Code);
            // Retry allows the offered version to be applied again when the current version equals
            // it.
            Assert.Equal(offered, verify(offered, true).Version);
            // Retry does not cover a current version above the offered one, which is still not
            // newer.
            Assert.Equal("version_not_newer", Assert.Throws<UpdateException>(() => verify(new Version(2027, 1, 1, 1), true)).Code);
        }

        [Fact]
        public void ParseVersionTakesExactlyFourNumbers()
        {
            Assert.Equal(new Version(2026, 11, 30, 1), LauncherUpdates.ParseVersion("2026.11.30.1"));
            // Rejects three or five parts, a letter, a minus sign, surrounding whitespace, an
            // empty string and null, each with invalid_version.
            foreach (string bad in new[] { "2026.11.30", "2026.11.30.1.0", "2026.11.30.a", "2026.11.-30.1", " 2026.11.30.1", "2026.11.30.1\n", "", null })
                Assert.Equal("invalid_version", Assert.Throws<UpdateException>(() => LauncherUpdates.ParseVersion(bad)).Code);
        }

        /// <summary>A copy of the signed installer with one byte of its code changed.</summary>
        private static string Changed(string folder)
        {
            byte[] bytes = File.ReadAllBytes(Installer);
            // XOR with 1 flips the lowest bit of one byte, so the size stays the same while the
            // digest changes.
            bytes[0x300] ^= 1;
            string path = Path.Combine(folder, "changed.exe");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>The unsigned installer signed by a new CN=EvnoZo certificate from the CA (path without extension) with this extended key usage.</summary>
        private static string Sign(string folder, string ca, string usage)
        {
            string name = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            // Marks the leaf as not a CA and gives it only the requested extended key usage.
            File.WriteAllText(name + ".ext", "basicConstraints=CA:false\nextendedKeyUsage=" + usage + "\n");
            LauncherHarness.Shell("openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", name + ".key", "-out", name + ".csr", "-subj", "/CN=EvnoZo");
            // A random serial keeps every certificate issued from the same CA distinct.
            LauncherHarness.Shell("openssl", "x509", "-req", "-in", name + ".csr", "-CA", ca + ".crt", "-CAkey", ca + ".key", "-set_serial", "0x" + Guid.NewGuid().ToString("N"), "-days", "2", "-out", name + ".crt", "-extfile", name + ".ext");
            // Signs the unsigned build with a SHA-256 digest and writes the result beside the
            // certificate.
            LauncherHarness.Shell("osslsigncode", "sign", "-certs", name + ".crt", "-key", name + ".key", "-h", "sha256", "-in", Path.Combine(Built, "build", "ForeverCommunitySetup.exe"), "-out", name + ".exe");
            return name + ".exe";
        }

        /// <summary>Updates under the helper's state: Program.DefaultState with XDG_DATA_HOME at the test's Data folder.</summary>
        private static string Updates(LauncherHarness h) { return Path.Combine(h.Temp, "Data", "EvnoZo", "Nations", "Updates"); }

        /// <summary>
        /// Reads the result record the helper writes, with its state and message keys.
        /// </summary>
        private static Dictionary<string, object> LastUpdate(LauncherHarness h) { return LocalJson.Parse(File.ReadAllText(Path.Combine(Updates(h), "last-update.json"))); }

        /// <summary>
        /// Starts the update helper as InstallUpdate does, for a launcher that has since closed: a
        /// copy of the launcher in Updates, given a plan of the nine keys (one more when a key is
        /// added), in Updates or outside it. Without a display the launcher it restarts ends at once.
        /// </summary>
        private static int Apply(LauncherHarness h, string installer, string addedKey, bool outside)
        {
            string updates = Updates(h);
            Directory.CreateDirectory(updates);
            // A random helper name avoids clashes between runs. The installer is copied into
            // Updates because the plan points at that staged copy.
            string helper = Path.Combine(updates, "ApplyUpdate-" + Guid.NewGuid().ToString("N") + ".exe"), staged = Path.Combine(updates, Path.GetFileName(installer));
            File.Copy(Path.Combine(h.GameRoot, "ForeverLauncher.exe"), helper);
            File.Copy(installer, staged, true);
            int parent;
            // Starting and waiting for "true" yields the id of a process that has already exited,
            // which stands as the closed parent launcher.
            using (Process closed = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { closed.WaitForExit(); parent = closed.Id; }
            var plan = new Dictionary<string, object>
            {
                { "format", "forever-update-plan-v1" }, { "root", h.GameRoot }, { "installer", staged }, { "version", Offered },
                { "sha256", LocalJson.Hash(staged) }, { "bytes", new FileInfo(staged).Length }, { "parent_pid", parent },
                { "parent_started", DateTime.UtcNow.ToString("o") }, { "parent_path", Path.Combine(h.GameRoot, "ForeverLauncher.exe") }
            };
            if (addedKey != null) plan[addedKey] = "";
            // With outside set, the plan is written to the test's temp folder instead of Updates,
            // which is the case the helper must refuse.
            string file = Path.Combine(outside ? h.Temp : updates, "apply-" + Guid.NewGuid().ToString("N") + ".json");
            LocalJson.Save(file, plan);
            var start = new ProcessStartInfo(helper, "--apply-update " + LocalJson.Quote(file)) { UseShellExecute = false };
            // Redirects the helper's state to the test's Data folder, which is where Updates and
            // LastUpdate look.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(h.Temp, "Data");
            start.EnvironmentVariables.Remove("DISPLAY");
            // Returns the helper's exit code: 0 on success and 1 when it refuses the plan in these
            // tests.
            using (Process process = Process.Start(start)) { process.WaitForExit(); return process.ExitCode; }
        }
    }
}
