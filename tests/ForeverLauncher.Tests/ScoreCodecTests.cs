/*
 * Checks the separate codec helper that turns a compressed engine config into the uncompressed
 * form that the settings codec reads. ScoreCodecTests runs the helper as a mono process with one
 * JSON request and checks its reply, its exit code and its output file.
 * CompressedGameSettingsTests places compressed configs in profiles and drives the settings page
 * through LauncherHarness. The compressed inputs are made with GBX.NET from the default settings
 * file in the repository.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using GBX.NET;
using TMForever.ScoreCodec;
using Xunit;

namespace ForeverLauncher.Tests
{
    /// <summary>
    /// Each test gets a fresh temp folder: xUnit builds a new instance per test, which creates the
    /// folder, and calls Dispose afterwards, which deletes it.
    /// </summary>
    public class ScoreCodecTests : IDisposable
    {
        /// <summary>
        /// Read from the repository source folder rather than the build output, and shared with
        /// CompressedGameSettingsTests.
        /// </summary>
        public static readonly byte[] Seed = File.ReadAllBytes(Path.Combine(LauncherHarness.Repo, "ForeverLauncher", "LauncherRuntime", "Default.GameSettings.Gbx"));
        private readonly string temp = Path.Combine(Path.GetTempPath(), "fl-codec-" + Guid.NewGuid().ToString("N"));

        public ScoreCodecTests() { Directory.CreateDirectory(temp); }

        public void Dispose() { Directory.Delete(temp, true); }

        /// <summary>An engine config in the compressed form the game writes ('C' at byte 7), made by GBX.NET.</summary>
        public static byte[] Compressed(byte[] uncompressed)
        {
            // GBX.NET needs an LZO implementation before Compress can run, and this sets it on
            // every call.
            Gbx.LZO = new SafeLegacyLzo();
            var output = new MemoryStream();
            Gbx.Compress(new MemoryStream(uncompressed), output);
            return output.ToArray();
        }

        /// <summary>
        /// Lowercase hex SHA-256, the form used in the helper's request and reply.
        /// </summary>
        public static string Sha(byte[] value)
        {
            using (SHA256 engine = SHA256.Create()) return string.Concat(engine.ComputeHash(value).Select(b => b.ToString("x2")));
        }

        /// <summary>Runs `mono TMForever.ScoreCodec.exe` with one request line on stdin; returns its exit code.</summary>
        private int Decode(byte[] input, string expected, out string reply)
        {
            File.WriteAllBytes(Path.Combine(temp, "in.gbx"), input);
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TMForever.ScoreCodec.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                // The request names the input, its expected hash and the output path. The paths
                // are pasted into the JSON with forward slashes and no escaping.
                p.StandardInput.WriteLine("{\"action\":\"decode-system-config\",\"input\":\"" + temp + "/in.gbx\",\"expected_sha256\":\"" + expected + "\",\"output\":\"" + temp + "/out.gbx\"}");
                // Closing stdin ends the request. The output is read to the end before
                // WaitForExit, so a full pipe cannot block the helper.
                p.StandardInput.Close();
                reply = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void DecodesACompressedConfig()
        {
            byte[] compressed = Compressed(Seed);
            Assert.Equal((byte)'C', compressed[7]);
            string reply;
            Assert.Equal(0, Decode(compressed, Sha(compressed), out reply));
            // The reply carries the hash of the input and the hash of the decoded output, and the
            // latter equals the seed's hash.
            Assert.Equal("{\"ok\":true,\"source_sha256\":\"" + Sha(compressed) + "\",\"output_sha256\":\"" + Sha(Seed) + "\"}", reply);
            Assert.Equal(Seed, File.ReadAllBytes(Path.Combine(temp, "out.gbx")));
        }

        [Fact]
        public void RefusesAWrongHashAndAnInputThatIsNotAGbx()
        {
            string reply;
            // The hash of the uncompressed seed does not match the compressed input, so the helper
            // refuses with exit code 1.
            Assert.Equal(1, Decode(Compressed(Seed), Sha(Seed), out reply));
            Assert.StartsWith("{\"ok\":false,\"error\":", reply);
            byte[] text = System.Text.Encoding.ASCII.GetBytes("not an engine configuration");
            Assert.Equal(1, Decode(text, Sha(text), out reply));
            Assert.StartsWith("{\"ok\":false,\"error\":", reply);
            // Neither refusal wrote an output file.
            Assert.False(File.Exists(Path.Combine(temp, "out.gbx")));
        }
    }

    public class CompressedGameSettingsTests
    {
        /// <summary>Writes the seed with another width, compressed, as a profile's Default.SystemConfig.Gbx.</summary>
        private static string Write(string profile, int width)
        {
            // The file the game writes in a profile's Config folder.
            string file = Path.Combine(profile, "Config", "Default.SystemConfig.Gbx");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, ScoreCodecTests.Compressed(GameSettingsCodec.Apply(ScoreCodecTests.Seed, new Dictionary<string, object> { { "resolutionWidth", width } })));
            return file;
        }

        [Fact]
        public void ReadsSavesAndResetsCompressedConfigs()
        {
            string userData = null, offline = null;
            using (var h = new LauncherHarness((root, state) =>
            {
                userData = Write(Path.Combine(state, "UserData"), 1280);
                // UserData is made five minutes older, and the page shows the offline width of
                // 1600, not the UserData one.
                File.SetLastWriteTimeUtc(userData, DateTime.UtcNow.AddMinutes(-5));
                string profile = Path.Combine(state, "Players", "player1", "Offline-v1");
                offline = Write(profile, 1600);
                // Points the launcher at this offline profile as the last offline launch.
                File.WriteAllText(Path.Combine(state, "last-offline-launch.json"), "{\"mode\":\"Offline\",\"profile\":\"" + profile + "\"}");
            }))
            {
                Assert.Equal(1600m, h.Find<NumericUpDown>("game-resolutionWidth").Value);
                h.Find<NumericUpDown>("game-resolutionWidth").Value = 1920;
                h.Run("save-game-settings");
                Assert.Equal("Game settings saved. They apply to your next online or offline game.", h.Text("status"));
                Assert.Equal(1920m, h.Find<NumericUpDown>("game-resolutionWidth").Value);
                h.Run("reset-game-settings");
                Assert.Equal(1024m, h.Find<NumericUpDown>("game-resolutionWidth").Value);
                // Reset writes the uncompressed seed into the config files of both profiles.
                Assert.Equal(ScoreCodecTests.Seed, File.ReadAllBytes(userData));
                Assert.Equal(ScoreCodecTests.Seed, File.ReadAllBytes(offline));
            }
        }

        [Fact]
        public void RefusesAChangedHelper()
        {
            using (var h = new LauncherHarness((root, state) =>
            {
                Write(Path.Combine(state, "UserData"), 1280);
                // One appended byte changes the helper file, so the page refuses to read the
                // compressed settings.
                File.AppendAllText(Path.Combine(root, "TMForever.ScoreCodec.exe"), " ");
            }))
                Assert.Equal("The game settings component is missing or changed. Repair the installation.", h.Text("game-settings-status"));
        }
    }
}
