using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GBX.NET;
using TMForever.ScoreCodec;
using Xunit;

namespace ForeverLauncher.Tests
{
    public class ScoreCodecTests : IDisposable
    {
        public static readonly byte[] Seed = File.ReadAllBytes(Path.Combine(LauncherHarness.Repo, "001_ForeverLauncher", "LauncherRuntime", "Default.GameSettings.Gbx"));
        private readonly string temp = Path.Combine(Path.GetTempPath(), "fl-codec-" + Guid.NewGuid().ToString("N"));

        public ScoreCodecTests() { Directory.CreateDirectory(temp); }

        public void Dispose() { Directory.Delete(temp, true); }

        /// <summary>An engine config in the compressed form the game writes ('C' at byte 7), made by GBX.NET.</summary>
        public static byte[] Compressed(byte[] uncompressed)
        {
            Gbx.LZO = new SafeLegacyLzo();
            var output = new MemoryStream();
            Gbx.Compress(new MemoryStream(uncompressed), output);
            return output.ToArray();
        }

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
                p.StandardInput.WriteLine("{\"action\":\"decode-system-config\",\"input\":\"" + temp + "/in.gbx\",\"expected_sha256\":\"" + expected + "\",\"output\":\"" + temp + "/out.gbx\"}");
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
            Assert.Equal("{\"ok\":true,\"source_sha256\":\"" + Sha(compressed) + "\",\"output_sha256\":\"" + Sha(Seed) + "\"}", reply);
            Assert.Equal(Seed, File.ReadAllBytes(Path.Combine(temp, "out.gbx")));
        }

        [Fact]
        public void RefusesAWrongHashAndAnInputThatIsNotAGbx()
        {
            string reply;
            Assert.Equal(1, Decode(Compressed(Seed), Sha(Seed), out reply));
            Assert.StartsWith("{\"ok\":false,\"error\":", reply);
            byte[] text = System.Text.Encoding.ASCII.GetBytes("not an engine configuration");
            Assert.Equal(1, Decode(text, Sha(text), out reply));
            Assert.StartsWith("{\"ok\":false,\"error\":", reply);
            Assert.False(File.Exists(Path.Combine(temp, "out.gbx")));
        }
    }
}
