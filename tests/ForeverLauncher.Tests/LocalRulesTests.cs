/*
 * Tests the rules beneath the local jobs by calling GameSettingsCodec, LocalJson, Installation and
 * SettingsStore directly. The game settings tests start from the default settings file copied
 * beside the test binaries. They build variants by applying values or by splicing in an extra
 * chunk. Each test that makes its own temp folder removes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ForeverLauncher.Tests
{
    /// <summary>The rules that the local jobs rest on.</summary>
    public class LocalRulesTests
    {
        /// <summary>
        /// The test output folder, which holds a copy of LauncherRuntime.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Reads a fresh copy on each call, so a test can change the array without affecting other
        /// reads.
        /// </summary>
        private static byte[] Seed() { return File.ReadAllBytes(Path.Combine(Bin, "LauncherRuntime", "Default.GameSettings.Gbx")); }

        /// <summary>
        /// Builds a chunk as laid out here: a 4-byte id, the ASCII marker PIKS, a 4-byte payload
        /// length, then the payload. The integers are in platform byte order.
        /// </summary>
        private static byte[] Chunk(uint id, byte[] payload)
        {
            return BitConverter.GetBytes(id).Concat(Encoding.ASCII.GetBytes("PIKS")).Concat(BitConverter.GetBytes(payload.Length)).Concat(payload).ToArray();
        }

        /// <summary>The seed with one more, non-engine chunk before the end marker.</summary>
        private static byte[] WithExtraChunk(byte[] gbx, uint id)
        {
            // A payload of 1, 2, 3, 4 gives a 16-byte chunk, so the result is exactly 16 bytes
            // longer than the input, with the last 4 bytes still last.
            return gbx.Take(gbx.Length - 4).Concat(Chunk(id, new byte[] { 1, 2, 3, 4 })).Concat(gbx.Skip(gbx.Length - 4)).ToArray();
        }

        [Fact]
        public void GameSettingsParseAndApply()
        {
            GameSettingsDocument seed = GameSettingsCodec.Parse(Seed());
            Assert.Equal(1024, seed.Values["resolutionWidth"]);
            Assert.Equal(false, seed.Values["fullscreen"]);
            Assert.Equal(1f, seed.Values["soundVolume"]);
            // musicVolume is passed as the double 0.25 and read back as the float 0.25f, so Apply
            // narrows doubles for float fields.
            byte[] applied = GameSettingsCodec.Apply(Seed(), new Dictionary<string, object> { { "fullscreen", true }, { "musicVolume", 0.25 }, { "antialiasing", 3 } });
            GameSettingsDocument after = GameSettingsCodec.Parse(applied);
            Assert.Equal(true, after.Values["fullscreen"]); Assert.Equal(0.25f, after.Values["musicVolume"]); Assert.Equal(3, after.Values["antialiasing"]);
            // Apply edits values in place, so the file length stays the same.
            Assert.Equal(Seed().Length, applied.Length);
            // Each case is refused with ArgumentException: a fraction for an integer field, a
            // width of 100, an int for a boolean, and gamma.
            Assert.Throws<ArgumentException>(() => GameSettingsCodec.Apply(Seed(), new Dictionary<string, object> { { "antialiasing", 2.5 } }));
            Assert.Throws<ArgumentException>(() => GameSettingsCodec.Apply(Seed(), new Dictionary<string, object> { { "resolutionWidth", 100 } }));
            Assert.Throws<ArgumentException>(() => GameSettingsCodec.Apply(Seed(), new Dictionary<string, object> { { "vSync", 1 } }));
            Assert.Throws<ArgumentException>(() => GameSettingsCodec.Apply(Seed(), new Dictionary<string, object> { { "gamma", 1 } }));
            // A 'C' at byte 7 marks the compressed form, and Parse refuses it with
            // InvalidDataException rather than decoding it.
            byte[] broken = Seed(); broken[7] = (byte)'C';
            Assert.Throws<InvalidDataException>(() => GameSettingsCodec.Parse(broken));
            // An added chunk with id 0x0A005001 makes Parse fail with InvalidDataException.
            byte[] foreign = WithExtraChunk(Seed(), 0x0A005001u);
            Assert.Throws<InvalidDataException>(() => GameSettingsCodec.Parse(foreign));
        }

        [Fact]
        public void SnapshotKeepsEngineChunksAndMergeReplacesThem()
        {
            // The seed has only engine chunks, so its snapshot is the same byte for byte.
            Assert.Equal(Seed(), GameSettingsCodec.CreateEngineSnapshot(Seed()));
            byte[] profile = WithExtraChunk(GameSettingsCodec.Apply(Seed(), new Dictionary<string, object> { { "resolutionWidth", 800 } }), 0x0B005099u);
            // The snapshot drops the extra 0x0B005099 chunk but keeps the applied width of 800.
            Assert.Equal(GameSettingsCodec.Apply(Seed(), new Dictionary<string, object> { { "resolutionWidth", 800 } }), GameSettingsCodec.CreateEngineSnapshot(profile));
            // The merge takes the engine chunks from the first argument and keeps the second's
            // extra chunk. The result is the seed's values plus that chunk, so the profile's width
            // of 800 is replaced.
            byte[] merged = GameSettingsCodec.MergeEngineChunks(Seed(), profile);
            Assert.Equal(WithExtraChunk(Seed(), 0x0B005099u), merged);
        }

        [Fact]
        public void ChildStaysInsideItsFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "fl-child", "State");
            // A relative path with forward slashes resolves to segments under root.
            Assert.Equal(Path.Combine(root, "Updates", "last-update.json"), LocalJson.Child(root, "Updates/last-update.json"));
            // Each is refused: a parent step out of root, an absolute path, a drive-relative path
            // and an empty path.
            foreach (string bad in new[] { "../State2/x.json", "/etc/passwd", "C:x", "" })
                Assert.Throws<InvalidDataException>(() => LocalJson.Child(root, bad));
        }

        /// <summary>
        /// Writes community-install.ini in the given encoding, so the tests can vary the byte order
        /// mark and UTF-16.
        /// </summary>
        private static void Marker(string root, string text, Encoding encoding)
        {
            File.WriteAllText(Path.Combine(root, "community-install.ini"), text, encoding);
        }

        [Fact]
        public void PlayNeedsACompleteCommunityInstall()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fl-marker-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // With no marker file, play is allowed.
                Installation.AssertCompleteForPlay(root);
                // UTF-16 little-endian with a byte order mark.
                Marker(root, "[Community]\nFamily=ForeverCommunity\nStatus=complete\n", new UnicodeEncoding(false, true));
                Installation.AssertCompleteForPlay(root);
                // Section names, keys and the family value match without regard to case. An
                // earlier section's Status=partial does not count. The file is UTF-8 with a byte
                // order mark.
                Marker(root, "[Other]\nStatus=partial\n[community]\nfamily=forevercommunity\nStatus=complete\n", new UTF8Encoding(true));
                Installation.AssertCompleteForPlay(root);
                // A marker for another family is ignored, even when it says partial.
                Marker(root, "[Community]\nFamily=SomeoneElse\nStatus=partial\n", new UTF8Encoding(false));
                Installation.AssertCompleteForPlay(root);
                // Refused: a partial status, and a Status key that appears twice even when both
                // copies say complete.
                foreach (string incomplete in new[] { "[Community]\nFamily=ForeverCommunity\nStatus=partial\n", "[Community]\nFamily=ForeverCommunity\nStatus=complete\nStatus=complete\n" })
                {
                    Marker(root, incomplete, new UTF8Encoding(false));
                    Assert.StartsWith("This installation is incomplete.", Assert.Throws<InvalidDataException>(() => Installation.AssertCompleteForPlay(root)).Message);
                }
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void VerifyRuntimeNeedsEveryCoreFileUnchanged()
        {
            // Builds the install without showing the window.
            using (var h = new LauncherHarness(show: false))
            {
                // An untouched install passes.
                Installation.VerifyRuntime(h.GameRoot);
                string catalogue = Path.Combine(h.GameRoot, "Launcher-integrity.json");
                string text = File.ReadAllText(catalogue);
                // Repoints the Community.ico entry at a script path, so that entry's recorded hash
                // no longer matches the script and the error names the script.
                File.WriteAllText(catalogue, text.Replace("{\"path\":\"Community.ico\",", "{\"path\":\"LauncherRuntime/Local-Tasks.ps1\","));
                Assert.Equal("Launcher file changed: LauncherRuntime/Local-Tasks.ps1", Assert.Throws<InvalidDataException>(() => Installation.VerifyRuntime(h.GameRoot)).Message);
                var manifest = LocalJson.Parse(text);
                // Removing Client-Stats.ps1 from the catalogue gives a different error, because a
                // required file is no longer listed at all.
                manifest["files"] = ((object[])manifest["files"]).Where(f => LocalJson.Text((Dictionary<string, object>)f, "path") != "LauncherRuntime/Client-Stats.ps1").ToArray();
                File.WriteAllText(catalogue, LocalJson.Stringify(manifest));
                Assert.Equal("Launcher files are incomplete.", Assert.Throws<InvalidDataException>(() => Installation.VerifyRuntime(h.GameRoot)).Message);
                // Restores the catalogue, then changes one runtime script on disk by one byte.
                File.WriteAllText(catalogue, text);
                File.AppendAllText(Path.Combine(h.GameRoot, "LauncherRuntime", "Game-Runner.ps1"), "#");
                Assert.Equal("Launcher file changed: LauncherRuntime/Game-Runner.ps1", Assert.Throws<InvalidDataException>(() => Installation.VerifyRuntime(h.GameRoot)).Message);
            }
        }

        [Fact]
        public void SettingsStoreRefusesInvalidValues()
        {
            string state = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fl-settings-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                var store = new SettingsStore(state, state);
                // Each key with a value outside its rule is refused on write, and the key is named
                // in the message.
                foreach (var bad in new Dictionary<string, object> { { "cpuCores", 5 }, { "language", "fr" }, { "classic", "yes" }, { "lastLogin", "A" }, { "theme", "dark" } })
                    Assert.Equal("Invalid setting: " + bad.Key, Assert.Throws<InvalidDataException>(() => store.Write(new Dictionary<string, object> { { bad.Key, bad.Value } })).Message);
                // Read does not throw on bad stored values. cpuCores 9 reads as 4, language de is
                // kept, and an unreadable lowPriority reads as true.
                File.WriteAllText(Path.Combine(state, "settings.json"), "{\"cpuCores\":9,\"language\":\"de\",\"lowPriority\":\"no\"}");
                Dictionary<string, object> read = store.Read();
                Assert.Equal(4, read["cpuCores"]); Assert.Equal("de", read["language"]); Assert.Equal(true, read["lowPriority"]);
            }
            finally { Directory.Delete(state, true); }
        }
    }
}
