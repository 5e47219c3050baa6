/*
 * Keeps one launcher-side copy of the game's system configuration (the snapshot under state) and
 * keeps player profile config files in step with it. Reads go through Current, which uses the
 * snapshot if present. Otherwise it takes the most recently written config among UserData and the
 * profiles named in the launch records, or else the seed file checked against the integrity
 * manifest. Files whose byte at index 7 is 0x43 are converted by an external helper whose hash
 * must match the manifest; 0x55 files are parsed directly. Save refuses to write unless the
 * caller's hash still matches the current bytes, and every write goes through AtomicWrite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ForeverLauncher
{
    public sealed class GameSettingsStore
    {
        /// <summary>
        /// Relative path of the config inside UserData and inside each player folder; the '/'
        /// separators are converted when the path is joined with LocalJson.Child.
        /// </summary>
        private const string ConfigName = "Config/Default.SystemConfig.Gbx";
        private const string SeedName = "LauncherRuntime/Default.GameSettings.Gbx";
        private readonly string root;
        private readonly string state;
        private readonly string binaryRoot;
        /// <summary>
        /// Full path of the launcher's own copy; whether it exists decides whether Current reads it
        /// or searches the profiles.
        /// </summary>
        private readonly string snapshot;

        public GameSettingsStore(string root, string state, string binaryRoot)
        {
            this.root = Path.GetFullPath(root);
            this.state = Path.GetFullPath(state);
            this.binaryRoot = Path.GetFullPath(binaryRoot);
            // Each root is checked for reparse points once here; file paths below them are checked
            // again at use, since those files can appear later.
            LocalJson.NoLinks(this.root);
            LocalJson.NoLinks(this.state);
            LocalJson.NoLinks(this.binaryRoot);
            snapshot = LocalJson.Child(this.state, "GameSettings/Graphics.SystemConfig.Gbx");
        }

        /// <summary>
        /// Lowercase hex SHA-256, 64 characters, in the same form LocalJson.Hash gives for files,
        /// so byte and file hashes compare as plain strings; Save's expectedSha256 must be in this
        /// form.
        /// </summary>
        private static string Hash(byte[] value)
        {
            using (SHA256 engine = SHA256.Create())
            {
                return BitConverter.ToString(engine.ComputeHash(value)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Reads a whole file into memory, rejecting files under 29 bytes or over
        /// GameSettingsCodec.MaximumBytes before allocating.
        /// </summary>
        private static byte[] ReadBytes(string path)
        {
            LocalJson.NoLinks(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 29 || stream.Length > GameSettingsCodec.MaximumBytes)
                    throw GameSettingsCodec.Invalid();
                byte[] bytes = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    // Read may return fewer bytes than asked, so this loops; a zero return before
                    // the buffer is full means the file shrank while being read, and that is
                    // treated as invalid.
                    int count = stream.Read(bytes, offset, bytes.Length - offset);
                    if (count == 0)
                        throw GameSettingsCodec.Invalid();
                    offset += count;
                }
                return bytes;
            }
        }

        /// <summary>
        /// Returns config bytes that GameSettingsCodec.Parse accepts, converting through the helper
        /// process when the file is not already in the directly parseable form.
        /// </summary>
        private byte[] Decode(string path)
        {
            byte[] bytes = ReadBytes(path);
            if (bytes[7] == 0x55)
            {
                GameSettingsCodec.Parse(bytes);
                return bytes;
            }
            if (bytes[7] != 0x43)
                throw GameSettingsCodec.Invalid();

            Dictionary<string, object> manifest = LocalJson.Parse(File.ReadAllText(LocalJson.Child(root, "EvnoZo-files.json")));
            object rawHelpers;
            // A manifest without a helpers object leaves expected empty, which fails the 64-hex
            // check below.
            Dictionary<string, object> helpers = manifest.TryGetValue("helpers", out rawHelpers) ? rawHelpers as Dictionary<string, object> : null;
            string expected = helpers == null ? string.Empty : LocalJson.Text(helpers, "TMForever.ScoreCodec.exe");
            string exe = LocalJson.Child(root, "TMForever.ScoreCodec.exe");
            // The helper must have a well-formed expected hash, exist, be at most 134217728 bytes
            // (128 MiB) and hash to the manifest value before anything is started.
            if (!Regex.IsMatch(expected, "^[a-f0-9]{64}$") || !File.Exists(exe) || new FileInfo(exe).Length > 134217728L || LocalJson.Hash(exe) != expected)
                throw new InvalidDataException("The game settings component is missing or changed. Repair the installation.");

            // A unique name under state lets the helper write its output there; the finally block
            // removes it on success and on failure.
            string temporary = LocalJson.Child(state, "GameSettings/Decode-" + Guid.NewGuid().ToString("N") + ".gbx");
            Directory.CreateDirectory(Path.GetDirectoryName(temporary));
            ProcessStartInfo info = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = root
            };
            try
            {
                // This handle, opened with FileShare.Read, denies other writers and deleters while
                // it stays open, which covers the rehash below and the whole run of the process.
                using (FileStream verified = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (Process process = new Process { StartInfo = info })
                {
                    using (SHA256 hasher = SHA256.Create())
                    {
                        string before = BitConverter.ToString(hasher.ComputeHash(verified)).Replace("-", string.Empty).ToLowerInvariant();
                        if (before != expected)
                            throw new InvalidDataException("The game settings component changed. Repair the installation.");
                    }
                    if (!process.Start()) throw new IOException("The game settings component could not start.");
                    // Stdout is read and stderr drained asynchronously before the request is
                    // written, so the helper cannot stall on a full pipe while this side waits for
                    // it to exit.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task drain = process.StandardError.BaseStream.CopyToAsync(Stream.Null);
                    // One newline-terminated JSON request names the input, the hash of the bytes
                    // already read and the output path; closing stdin afterwards tells the helper
                    // no more input follows.
                    string request = LocalJson.Stringify(new Dictionary<string, object>
                    {
                        { "action", "decode-system-config" },
                        { "input", path },
                        { "expected_sha256", Hash(bytes) },
                        { "output", temporary }
                    });
                    byte[] command = Encoding.UTF8.GetBytes(request + "\n");
                    process.StandardInput.BaseStream.Write(command, 0, command.Length);
                    process.StandardInput.Close();
                    // After 30 seconds the helper is killed; nothing has been written to any
                    // settings file at this point, which is what the message promises.
                    if (!process.WaitForExit(30000))
                    {
                        try { process.Kill(); } catch { }
                        throw new IOException("Reading game settings timed out. Existing settings were preserved.");
                    }
                    string reply = output.GetAwaiter().GetResult();
                    drain.GetAwaiter().GetResult();
                    if (process.ExitCode != 0 || reply.Length > 8192)
                        throw GameSettingsCodec.Invalid();
                    Dictionary<string, object> decoded = LocalJson.Parse(reply);
                    object ok;
                    // ok must be the boolean true, and source_sha256 must equal the hash of the
                    // bytes read at the start, tying the reply to exactly that input.
                    if (!decoded.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok || LocalJson.Text(decoded, "source_sha256") != Hash(bytes))
                        throw GameSettingsCodec.Invalid();
                    // The output file goes through the same size bounds, must match the reported
                    // output_sha256, and must parse before it is returned.
                    byte[] engine = ReadBytes(temporary);
                    if (LocalJson.Text(decoded, "output_sha256") != Hash(engine)) throw GameSettingsCodec.Invalid();
                    GameSettingsCodec.Parse(engine);
                    return engine;
                }
            }
            finally
            {
                // The link check before deleting keeps the delete from acting through a reparse
                // point placed at the temporary path.
                if (File.Exists(temporary))
                {
                    LocalJson.NoLinks(temporary);
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Normalizes a profile path and confines it to state. Only UserData or
        /// Players/&lt;name&gt;/Offline-v1, Online-v4 or Online-v6/&lt;32 hex&gt; are accepted,
        /// with name 3 to 72 characters. Example: state C:\S and value C:\S\Players\abc\Offline-v1
        /// give relative Players/abc/Offline-v1, which matches.
        /// </summary>
        private string Profile(string value)
        {
            string full = Path.GetFullPath(value).TrimEnd('\\');
            LocalJson.NoLinks(full);
            // The trailing separator keeps a sibling such as C:\S2 from passing as inside C:\S.
            string prefix = state.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The game settings folder is outside player storage.");
            string relative = full.Substring(prefix.Length);
            if (!string.Equals(relative, "UserData", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(relative.Replace('\\', '/'), "^Players/(?:[a-z0-9_][a-z0-9_.-]{2,71})/(?:Offline-v1|Online-v4|Online-v6/[a-f0-9]{32})$"))
                throw new InvalidDataException("The game settings folder is not a recognized player folder.");
            return full;
        }

        /// <summary>
        /// Loads the shipped default config. Exactly one manifest row must name it; zero or
        /// duplicate rows leave expected empty and fail. The file must also already equal its own
        /// CreateEngineSnapshot form byte for byte.
        /// </summary>
        private byte[] Seed()
        {
            string path = LocalJson.Child(binaryRoot, SeedName);
            Dictionary<string, object> manifest = LocalJson.Parse(File.ReadAllText(LocalJson.Child(binaryRoot, "Launcher-integrity.json")));
            object rawFiles;
            object[] files = manifest.TryGetValue("files", out rawFiles) ? rawFiles as object[] : null;
            var rows = files == null ? new Dictionary<string, object>[0] :
                files.OfType<Dictionary<string, object>>().Where(row => LocalJson.Text(row, "path") == SeedName).ToArray();
            string expected = rows.Length == 1 && File.Exists(path) ? LocalJson.Text(rows[0], "sha256") : string.Empty;
            if (string.IsNullOrEmpty(expected) || LocalJson.Hash(path) != expected)
                throw new InvalidDataException("Default game settings are missing or changed. Repair the installation.");
            byte[] bytes = ReadBytes(path);
            byte[] canonical = GameSettingsCodec.CreateEngineSnapshot(bytes);
            if (Hash(bytes) != Hash(canonical)) throw new InvalidDataException("Default game settings contain unsupported data.");
            return bytes;
        }

        /// <summary>
        /// Precedence is snapshot, then the newest existing profile config, then the seed; the
        /// launcher's classic option can then alter the result.
        /// </summary>
        private byte[] Current()
        {
            if (File.Exists(snapshot)) return GameSettingsCodec.CreateEngineSnapshot(Decode(snapshot));
            var candidates = new List<string>();
            string userData = LocalJson.Child(state, "UserData/" + ConfigName.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(userData)) candidates.Add(userData);
            foreach (string marker in new[] { "last-launch.json", "last-offline-launch.json" })
            {
                string path = LocalJson.Child(state, marker);
                if (!File.Exists(path)) continue;
                // An oversized launch record throws here, whereas ResetDefaults skips it.
                if (new FileInfo(path).Length > 65536L) throw new InvalidDataException("A game settings launch record is invalid.");
                Dictionary<string, object> record = LocalJson.Parse(File.ReadAllText(path));
                string profile = LocalJson.Text(record, "profile");
                if (string.IsNullOrEmpty(profile)) continue;
                string child = LocalJson.Child(Profile(profile), ConfigName);
                if (File.Exists(child)) candidates.Add(child);
            }
            // OrderByDescending is stable, so on equal write times the earlier-added candidate
            // wins: UserData, then last-launch, then last-offline-launch. An empty list gives null
            // and falls back to the seed.
            var chosen = candidates.OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            byte[] current = chosen == null ? Seed() : GameSettingsCodec.CreateEngineSnapshot(Decode(chosen));
            Dictionary<string, object> settings = new SettingsStore(root, state).Read();
            // Defaults set classic to false, so without a settings file that says otherwise,
            // fullscreen is forced off whenever the config supports it. Read and Save both go
            // through Current, so their hashes agree.
            if (settings.ContainsKey("classic") && settings["classic"] is bool && !(bool)settings["classic"] && GameSettingsCodec.Parse(current).SupportedKeys.Contains("fullscreen"))
                current = GameSettingsCodec.Apply(current, new Dictionary<string, object> { { "fullscreen", false } });
            return current;
        }

        /// <summary>
        /// Never throws. InvalidDataException messages reach the user as written, and other
        /// failures get a generic status. ExpectedSha256 is the value Save must receive back.
        /// </summary>
        public GameSettingsView Read() {
            try { byte[] bytes = Current(); GameSettingsDocument document = GameSettingsCodec.Parse(bytes);
                return new GameSettingsView { IsAvailable = true, ExpectedSha256 = Hash(bytes), Values = document.Values, SupportedKeys = document.SupportedKeys,
                    Status = "Settings apply to online and offline play. Close the game before saving." };
            } catch (Exception failure) { return new GameSettingsView { IsError = true, Status = failure is InvalidDataException ? failure.Message : "Game settings could not be read. Use Advanced settings or repair the installation." }; } }

        /// <summary>
        /// Writes to a unique temporary file in the same folder and flushes it to disk. It then
        /// swaps it in with File.Replace, keeping the old content as .previous, or moves it into
        /// place when no file exists yet.
        /// </summary>
        private static void AtomicWrite(string path, byte[] bytes)
        {
            LocalJson.NoLinks(path);
            string backup = path + ".previous";
            LocalJson.NoLinks(backup);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, backup); else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Rejects a missing change set or any token that is not 64 lowercase hex, then compares
        /// the token with a fresh Current so a stale page cannot overwrite newer settings.
        /// </summary>
        public GameSettingsView Save(string expectedSha256, IDictionary<string, object> changes)
        {
            if (changes == null || !Regex.IsMatch(expectedSha256 ?? string.Empty, "^[a-f0-9]{64}$")) throw new InvalidDataException("Reload game settings before saving.");
            byte[] current = Current();
            if (Hash(current) != expectedSha256) throw new InvalidDataException("Game settings changed since you opened this page. Reload them before saving.");
            var effective = new Dictionary<string, object>(changes);
            // Changing any listed quality key, or the preset, requires customize and preset
            // support. Example: {bloom:true} becomes {bloom:true, customize:true, preset:0};
            // {preset:2} becomes {preset:2, customize:true}. Values the caller gives explicitly
            // are kept.
            bool qualityChanged = new[] { "textureQuality", "shaderQuality", "shadowQuality", "filtering", "highQualityTrees", "waterGeometry", "stadiumWaterGeometry", "postProcessing", "forceColorEffects", "motionBlur", "bloom" }.Any(changes.ContainsKey);
            HashSet<string> supported = GameSettingsCodec.Parse(current).SupportedKeys;
            if (qualityChanged || changes.ContainsKey("preset"))
            {
                if (!supported.Contains("customize") || !supported.Contains("preset")) throw new InvalidDataException("Use Advanced settings to change quality in this configuration.");
                if (!changes.ContainsKey("customize")) effective["customize"] = true;
                if (qualityChanged && !changes.ContainsKey("preset")) effective["preset"] = 0;
            }
            byte[] updated = GameSettingsCodec.CreateEngineSnapshot(GameSettingsCodec.Apply(current, effective));
            // Only the snapshot is written here; profile files pick the change up through
            // PrepareProfile.
            AtomicWrite(snapshot, updated);
            // Read now finds the snapshot, so the returned view carries the new hash for the next
            // save.
            return Read();
        }

        /// <summary>
        /// Restores the seed into the snapshot and merges it into UserData and the profiles named
        /// in the launch records. Unreadable records or rejected folders are skipped, and the set
        /// removes case-insensitive duplicates.
        /// </summary>
        public GameSettingsView ResetDefaults()
        {
            byte[] defaults = Seed();
            var profiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { LocalJson.Child(state, "UserData") };
            foreach (string marker in new[] { "last-launch.json", "last-offline-launch.json" })
            {
                string path = LocalJson.Child(state, marker);
                if (!File.Exists(path) || new FileInfo(path).Length > 65536L) continue;
                try { string profile = LocalJson.Text(LocalJson.Parse(File.ReadAllText(path)), "profile");
                    if (!string.IsNullOrEmpty(profile)) profiles.Add(Profile(profile)); } catch (InvalidDataException) { } catch (ArgumentException) { }
            }
            // Every merge is computed before any write, so a file that fails to decode aborts the
            // reset before anything changes.
            var writes = new Dictionary<string, byte[]>();
            foreach (string profile in profiles) { string child = LocalJson.Child(profile, ConfigName); if (File.Exists(child)) writes.Add(child, GameSettingsCodec.MergeEngineChunks(defaults, Decode(child))); }
            foreach (var write in writes) AtomicWrite(write.Key, write.Value);
            AtomicWrite(snapshot, defaults);
            return Read();
        }

        /// <summary>
        /// Pushes the current settings into a profile. The snapshot is created from Current if
        /// missing, and the profile's file becomes MergeEngineChunks(current, existing), or the
        /// current bytes when it has none. It is rewritten only when its bytes differ.
        /// </summary>
        public void PrepareProfile(string profile)
        {
            profile = Profile(profile);
            byte[] defaults = Current();
            if (!File.Exists(snapshot)) AtomicWrite(snapshot, defaults);
            string child = LocalJson.Child(profile, ConfigName);
            byte[] wanted = File.Exists(child) ? GameSettingsCodec.MergeEngineChunks(defaults, Decode(child)) : defaults;
            if (!File.Exists(child) || Hash(ReadBytes(child)) != Hash(wanted)) AtomicWrite(child, wanted);
        }

        /// <summary>
        /// The reverse of PrepareProfile: the profile's config, in snapshot form, replaces the
        /// snapshot when they differ. It does nothing when the profile has no config file.
        /// </summary>
        public void CaptureProfile(string profile)
        {
            string child = LocalJson.Child(Profile(profile), ConfigName);
            if (!File.Exists(child)) return;
            byte[] wanted = GameSettingsCodec.CreateEngineSnapshot(Decode(child));
            if (!File.Exists(snapshot) || Hash(ReadBytes(snapshot)) != Hash(wanted)) AtomicWrite(snapshot, wanted);
        }
    }
}
