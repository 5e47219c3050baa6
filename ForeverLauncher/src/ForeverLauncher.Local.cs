/*
 * Provides the JSON, hashing, path-confinement and atomic-save helpers the stores share, plus
 * SettingsStore for launcher options and a remembered login. Options are layered: built-in
 * Defaults, then default-settings.json under the root, then settings.json under state. Each key is
 * kept only if Valid accepts it. Paths are checked by Child and NoLinks, so files are reached only
 * below their folder and never through a reparse point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ForeverLauncher
{
    public static class LocalJson
    {
        /// <summary>
        /// The 4 MiB and depth-32 limits bound what any JSON read or write through this class can
        /// grow to.
        /// </summary>
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 32 };

        public static string Stringify(object value)
        {
            // The shared serializer is not thread-safe.
            lock (Serializer) return Serializer.Serialize(value);
        }

        /// <summary>
        /// Rejects null or text over 4 Mi characters. A valid document whose top level is not an
        /// object, such as an array or number, becomes null through the cast and is rejected too.
        /// </summary>
        public static Dictionary<string, object> Parse(string text)
        {
            if (text == null || text.Length > 4 * 1024 * 1024)
                throw new InvalidDataException("JSON file is too large.");
            Dictionary<string, object> value;
            lock (Serializer) value = Serializer.DeserializeObject(text) as Dictionary<string, object>;
            if (value == null) throw new InvalidDataException("Expected a JSON object.");
            return value;
        }

        /// <summary>
        /// Missing keys and non-string values both give the fallback; a stored number 5 returns ""
        /// by default.
        /// </summary>
        public static string Text(IDictionary<string, object> value, string key, string fallback = "")
        {
            object raw;
            return value.TryGetValue(key, out raw) && raw is string ? (string)raw : fallback;
        }

        /// <summary>
        /// Streams the file instead of loading it, and returns the same lowercase hex form as
        /// GameSettingsStore.Hash.
        /// </summary>
        public static string Hash(string path)
        {
            using (SHA256 hash = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Writes UTF-8 without a BOM to a unique temporary file beside the target, then replaces
        /// the target without a backup; the finally removes the temporary file if the swap failed.
        /// </summary>
        public static void Save(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temporary, Stringify(value), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Quotes one command-line argument. Quote, CR, LF and NUL are refused because they cannot
        /// be carried inside it. Example: C:\Games\ becomes "C:\Games\\".
        /// </summary>
        public static string Quote(string value)
        {
            if (value == null || value.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0)
                throw new ArgumentException("Invalid process argument.");
            // Trailing backslashes are doubled because one directly before the closing quote would
            // escape it on a process command line.
            return "\"" + value + new string('\\', value.Length - value.TrimEnd('\\').Length) + "\"";
        }

        /// <summary>
        /// Walks from the full path up to the drive root and throws on the first existing entry
        /// with the ReparsePoint attribute. Components that do not exist yet are skipped, so it can
        /// be called before a file is created.
        /// </summary>
        public static void NoLinks(string path)
        {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Linked folders are not supported.");
                string parent = Path.GetDirectoryName(current);
                if (parent == current) return;
                current = parent;
            }
        }

        /// <summary>
        /// Joins a relative path under root and returns it only if the result stays inside root and
        /// crosses no link. Empty, rooted or colon-containing paths are refused. Example: root C:\S
        /// with ../x resolves to C:\x, which fails the prefix check.
        /// </summary>
        public static string Child(string root, string relative)
        {
            if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.IndexOf(':') >= 0)
                throw new InvalidDataException("Unsafe file path.");
            string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string value = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!value.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A file path leaves its folder.");
            NoLinks(value);
            return value;
        }
    }

    public sealed class SettingsStore
    {
        /// <summary>
        /// Extra entropy for ProtectedData; a stored password can be unprotected only with these
        /// same bytes by the same Windows user.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TMHub.Nations.RememberedLogin.v1");
        public readonly string Root;
        public readonly string State;
        public SettingsStore(string root, string state)
        {
            Root = Path.GetFullPath(root);
            State = Path.GetFullPath(state);
            LocalJson.NoLinks(Root);
            LocalJson.NoLinks(State);
        }

        /// <summary>
        /// Builds a new dictionary each call, so callers can change it freely.
        /// </summary>
        public static Dictionary<string, object> Defaults()
        {
            return new Dictionary<string, object>
            {
                { "classic", false }, { "cpuCompatibility", true }, { "cpuCores", 4 },
                { "lowPriority", true }, { "openHub", false }, { "showPlayerPictures", true },
                { "language", "en" }, { "lastLogin", string.Empty }
            };
        }

        /// <summary>
        /// Whitelist of option keys; any other key is invalid. cpuCores must be an int from 1 to 4,
        /// so 8 is dropped and the earlier layer's value stays.
        /// </summary>
        private static bool Valid(string key, object value)
        {
            if (key == "classic" || key == "cpuCompatibility" || key == "lowPriority" || key == "openHub" || key == "showPlayerPictures")
                return value is bool;
            if (key == "cpuCores") return value is int && (int)value >= 1 && (int)value <= 4;
            if (key == "language") return value is string && ((string)value == "en" || (string)value == "de");
            return key == "lastLogin" && value is string && ((string)value == "" || Regex.IsMatch((string)value, "^[a-z0-9_][a-z0-9_.-]{2,31}$"));
        }

        /// <summary>
        /// Later files override earlier ones key by key; a file that is missing, linked or fails to
        /// parse is skipped and leaves the earlier values.
        /// </summary>
        public Dictionary<string, object> Read()
        {
            Dictionary<string, object> value = Defaults();
            foreach (string path in new[] { Path.Combine(Root, "default-settings.json"), Path.Combine(State, "settings.json") })
            {
                if (!File.Exists(path)) continue;
                try
                {
                    LocalJson.NoLinks(path);
                    foreach (KeyValuePair<string, object> pair in LocalJson.Parse(File.ReadAllText(path)))
                        if (Valid(pair.Key, pair.Value)) value[pair.Key] = pair.Value;
                }
                catch (Exception) { }
            }
            return value;
        }

        /// <summary>
        /// One invalid change aborts before anything is saved. The merged result is saved, so
        /// settings.json always ends up holding every key.
        /// </summary>
        public Dictionary<string, object> Write(Dictionary<string, object> changes)
        {
            Dictionary<string, object> value = Read();
            foreach (KeyValuePair<string, object> pair in changes)
            {
                if (!Valid(pair.Key, pair.Value)) throw new InvalidDataException("Invalid setting: " + pair.Key);
                value[pair.Key] = pair.Value;
            }
            LocalJson.NoLinks(State);
            LocalJson.NoLinks(Path.Combine(State, "settings.json"));
            LocalJson.Save(Path.Combine(State, "settings.json"), value);
            return value;
        }

        /// <summary>
        /// Returns null instead of throwing whenever the record is missing, the login fails the
        /// pattern, the base64 is malformed or unprotecting fails. The cleared buffer is zeroed
        /// once the string has been built.
        /// </summary>
        public Dictionary<string, object> Remembered()
        {
            try
            {
                string path = Path.Combine(State, "remembered-login.json");
                if (!File.Exists(path)) return null;
                LocalJson.NoLinks(path);
                Dictionary<string, object> record = LocalJson.Parse(File.ReadAllText(path));
                string login = LocalJson.Text(record, "login");
                if (!Regex.IsMatch(login, "^[a-z0-9_][a-z0-9_.-]{2,31}$")) return null;
                byte[] protectedValue = Convert.FromBase64String(LocalJson.Text(record, "protectedPassword"));
                byte[] clear = ProtectedData.Unprotect(protectedValue, Entropy, DataProtectionScope.CurrentUser);
                try { return new Dictionary<string, object> { { "login", login }, { "password", Encoding.UTF8.GetString(clear) }, { "remember", true } }; }
                finally { Array.Clear(clear, 0, clear.Length); }
            }
            catch { return null; }
        }

        /// <summary>
        /// The link check runs before the existence test, so deletion never goes through a reparse
        /// point.
        /// </summary>
        public void Forget()
        {
            string path = Path.Combine(State, "remembered-login.json");
            LocalJson.NoLinks(path);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
