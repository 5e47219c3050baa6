/*
 * Parses an uncompressed settings GBX byte array into its chunk list and a table of named scalar
 * values, and writes changes back by patching those scalars in place. Parse checks the size and
 * the fixed header, then the document constructor walks the top-level chunks and the nested
 * display chunks, checks the lengths it relies on, and records each field's value and byte
 * position. Apply clones the raw bytes, overwrites four bytes per change and reparses the result,
 * so an invalid output throws instead of being returned. CreateEngineSnapshot and
 * MergeEngineChunks copy whole top-level chunks listed in EngineIds between files and reassemble
 * them behind a header with an end marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ForeverLauncher {
    // Minimal exact codec for the game's engine-settings GBX. Only verified
    // scalars are exposed.
    public sealed class GameSettingsDocument {
        /// <summary>
        /// Private clone made by Parse and never written to; Apply and ToArray work on further
        /// clones of it.
        /// </summary>
        internal readonly byte[] Raw;
        /// <summary>
        /// Top-level chunks in file order, read from offset 25 up to the end marker, all in the
        /// 0x0B005000 id family.
        /// </summary>
        internal readonly List<GameSettingsCodec.Chunk> Chunks;
        /// <summary>
        /// Holds a bool for 'b' fields, a float for 'f' fields and an int otherwise, and only for
        /// fields whose chunk was present.
        /// </summary>
        public Dictionary<string, object> Values { get; private set; }
        public HashSet<string> SupportedKeys { get; private set; }
        /// <summary>
        /// Absolute offset in Raw of each parsed field's 4-byte value; Apply writes there, which
        /// holds because its output is a clone of Raw with the same layout.
        /// </summary>
        private readonly Dictionary<string, int> locations = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, GameSettingsCodec.Field> fields = new Dictionary<string, GameSettingsCodec.Field>(StringComparer.Ordinal);

        internal GameSettingsDocument(byte[] raw) {
            // ReadChunks rejects duplicate ids, so the byId.Add calls below cannot collide.
            Raw = raw; Chunks = GameSettingsCodec.ReadChunks(raw, 25, raw.Length, 0x0B005000u);
            Values = new Dictionary<string, object>(StringComparer.Ordinal);
            SupportedKeys = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<uint, GameSettingsCodec.Chunk> byId = new Dictionary<uint, GameSettingsCodec.Chunk>();
            Dictionary<uint, GameSettingsCodec.Chunk> display = new Dictionary<uint, GameSettingsCodec.Chunk>();
            foreach (GameSettingsCodec.Chunk c in Chunks) byId.Add(c.Id, c);
            GameSettingsCodec.Chunk root;
            // The 0x0B005020 payload starts with a 4-byte value of 0 or 1 (read again as safeMode
            // at offset 0), followed by nested chunks up to the payload end; 8 bytes is the room
            // for that value plus an end marker.
            if (byId.TryGetValue(0x0B005020u, out root)) {
                if (root.Length < 8 || GameSettingsCodec.UInt(raw, root.Payload) > 1)
                    throw GameSettingsCodec.Invalid();
                foreach (GameSettingsCodec.Chunk c in GameSettingsCodec.ReadChunks(raw, root.Payload + 4, root.Payload + root.Length, 0x0B013000u)) {
                    // A nested id at or above 0x0B013025 rejects the whole file rather than being
                    // skipped.
                    if (c.Id >= 0x0B013025u) throw GameSettingsCodec.Invalid();
                    display.Add(c.Id, c);
                }
            }
            GameSettingsCodec.Chunk c12, audio;
            // This chunk maps to no field, but when present it must be exactly 28 bytes.
            if (byId.TryGetValue(0x0B005034u, out c12) && c12.Length != 28)
                throw GameSettingsCodec.Invalid();
            if (byId.TryGetValue(0x0B00504Fu, out audio)) {
                // The audio payload is 40 bytes of fixed data, a 4-byte count at offset 40 that
                // must equal the remaining length, then that many bytes of strict UTF-8; for
                // example a 50-byte payload needs a count of 6.
                if (audio.Length < 44 || (int)GameSettingsCodec.UInt(raw, audio.Payload + 40) != audio.Length - 44)
                    throw GameSettingsCodec.Invalid();
                try { new UTF8Encoding(false, true).GetString(raw, audio.Payload + 44, audio.Length - 44); }
                catch (DecoderFallbackException) { throw GameSettingsCodec.Invalid(); }
            }
            foreach (GameSettingsCodec.Field f in GameSettingsCodec.Fields) {
                GameSettingsCodec.Chunk c;
                // Fields with Inner 0 are looked up among the top-level chunks by Outer, the
                // others among the nested display chunks by Inner; a missing chunk leaves the
                // field out of Values and SupportedKeys, so Apply later rejects that key.
                bool found = (f.Inner == 0 ? byId : display).TryGetValue(f.Inner == 0 ? f.Outer : f.Inner, out c);
                if (!found) continue;
                // A negative Length skips the exact-size check: safeMode uses -1 and the audio
                // fields -2, leaving only the offset check below.
                if (f.Length >= 0 && c.Length != f.Length) throw GameSettingsCodec.Invalid();
                // The offset must leave four bytes inside the payload; a 28-byte chunk allows
                // offsets 0 to 24.
                if (f.Offset < 0 || f.Offset > c.Length - 4) throw GameSettingsCodec.Invalid();
                int at = c.Payload + f.Offset; object value;
                if (f.Type == 'b') {
                    uint u = GameSettingsCodec.UInt(raw, at);
                    // Values above 1 leave these two settings unsupported instead of failing.
                    if (u > 1 && (f.Name == "disableColorWriteMask" || f.Name == "renderReadBack")) continue;
                    if (u > 1) throw GameSettingsCodec.Invalid();
                    value = u == 1;
                }
                else if (f.Type == 'f') {
                    // NaN or infinity in a stored float rejects the file.
                    float number = BitConverter.ToSingle(raw, at);
                    if (float.IsNaN(number) || float.IsInfinity(number)) throw GameSettingsCodec.Invalid();
                    value = number;
                }
                else value = (int)GameSettingsCodec.UInt(raw, at);
                // Field names in Fields are distinct, so these Add calls do not collide.
                Values.Add(f.Name, value); SupportedKeys.Add(f.Name); locations.Add(f.Name, at); fields.Add(f.Name, f);
            }
        }

        /// <summary>
        /// Every key must be a field found while parsing; booleans must be bool, numbers any listed
        /// numeric type, converted to double, finite, within Minimum..Maximum and whole for 'i'.
        /// For resolutionWidth, 1920.0 is written as 1920, 1920.5 is rejected, and 300 is rejected
        /// because the minimum is 320.
        /// </summary>
        public byte[] Apply(IDictionary<string, object> changes) {
            if (changes == null || changes.Count > GameSettingsCodec.Fields.Length) throw new ArgumentException("Invalid engine settings update.");
            // Edits go into a clone, so Raw and Values keep describing the original bytes.
            byte[] output = (byte[])Raw.Clone();
            foreach (KeyValuePair<string, object> change in changes) {
                GameSettingsCodec.Field f;
                if (change.Key == null || !fields.TryGetValue(change.Key, out f)) throw new ArgumentException("This setting is unavailable in the original configuration: " + change.Key);
                int at = locations[change.Key];
                if (f.Type == 'b') {
                    if (!(change.Value is bool)) throw new ArgumentException("Expected an enabled/disabled value: " + change.Key);
                    GameSettingsCodec.Put(output, at, (bool)change.Value ? 1u : 0u);
                    continue;
                }
                object candidate = change.Value;
                if (!(candidate is int) && !(candidate is long) && !(candidate is short) && !(candidate is byte) && !(candidate is uint) && !(candidate is float) && !(candidate is double) && !(candidate is decimal)) throw new ArgumentException("Expected a numeric value: " + change.Key);
                double v = Convert.ToDouble(candidate, CultureInfo.InvariantCulture);
                if (double.IsNaN(v) || double.IsInfinity(v) || v < f.Minimum || v > f.Maximum || (f.Type == 'i' && v != Math.Truncate(v)))
                    throw new ArgumentException("Invalid setting value: " + change.Key);
                if (f.Type == 'f') Buffer.BlockCopy(BitConverter.GetBytes((float)v), 0, output, at, 4);
                else GameSettingsCodec.Put(output, at, (uint)(int)v);
            }
            // Reparsing reruns every constructor check on the edited bytes; the parsed document
            // itself is discarded.
            GameSettingsCodec.Parse(output); // The result is validated before it is returned.
            return output;
        }
        /// <summary>
        /// Returns a copy, so callers cannot alter Raw.
        /// </summary>
        public byte[] ToArray() { return (byte[])Raw.Clone(); }
    }

    public static class GameSettingsCodec {
        /// <summary>
        /// Upper bound on both accepted input and assembled output.
        /// </summary>
        public const int MaximumBytes = 1048576;
        /// <summary>
        /// Marker that closes every chunk list, top level and nested.
        /// </summary>
        internal const uint End = 0xFACADE01u;
        /// <summary>
        /// Every accepted file must begin with exactly these 25 bytes; Assemble copies them from
        /// its header source.
        /// </summary>
        private static readonly byte[] Header = {
            0x47, 0x42, 0x58, 0x06, 0x00, 0x42, 0x55, 0x55,
            0x52, 0x00, 0x50, 0x00, 0x0B, 0x00, 0x00, 0x00,
            0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00
        };
        /// <summary>
        /// Top-level chunk ids that snapshot and merge copy between files.
        /// </summary>
        internal static readonly HashSet<uint> EngineIds = new HashSet<uint> {
            0x0B005020u, 0x0B005034u, 0x0B005045u, 0x0B00504Fu
        };
        /// <summary>
        /// Start is the id offset; the header is a 4-byte id, 4 tag bytes and a 4-byte length, so
        /// Payload is Start + 12 and Total is Length + 12.
        /// </summary>
        internal sealed class Chunk { public uint Id; public int Start, Payload, Length, Total; }
        /// <summary>
        /// Outer is the top-level chunk id, Inner a nested display id or 0, Offset a position
        /// within the payload, Length the required payload size or negative for none; Minimum and
        /// Maximum are used only by Apply.
        /// </summary>
        internal sealed class Field {
            public string Name;
            public uint Outer, Inner;
            public int Offset, Length;
            public char Type;
            public double Minimum, Maximum;
            public Field(string name, uint outer, uint inner, int offset,
                int length, char type, double minimum, double maximum) {
                Name = name; Outer = outer; Inner = inner; Offset = offset;
                Length = length; Type = type; Minimum = minimum; Maximum = maximum;
            }
        }
        internal static readonly Field[] Fields = {
            new Field("safeMode", 0x0B005020u, 0, 0, -1, 'b', 0, 1),
            Display("resolutionWidth", 1, 0, 32, 'i', 320, 16384),
            Display("resolutionHeight", 1, 4, 32, 'i', 200, 16384),
            Display("windowSize", 1, 8, 32, 'i', 0, 3),
            Display("colorDepth", 1, 12, 32, 'i', 0, 1),
            Display("antialiasing", 1, 16, 32, 'i', 0, 5),
            Display("refreshRate", 1, 20, 32, 'i', 0, 1000),
            Display("vSync", 1, 24, 32, 'b', 0, 1),
            Display("fullscreen", 1, 28, 32, 'b', 0, 1),
            Display("disableShadowBuffer", 3, 0, 24, 'b', 0, 1),
            Display("gpuSync", 3, 4, 24, 'i', 0, 7),
            Display("emulateCursorGdi", 3, 8, 24, 'b', 0, 1),
            Display("optimizeDynamicGeometry", 3, 16, 24, 'b', 0, 1),
            Display("ignoreDriverCrashes", 3, 20, 24, 'b', 0, 1),
            Display("disableColorWriteMask", 4, 0, 4, 'b', 0, 1),
            Display("fullscreenGdi", 5, 0, 4, 'b', 0, 1),
            Display("waterGeometry", 9, 0, 16, 'b', 0, 1),
            Display("postProcessing", 9, 8, 16, 'b', 0, 1),
            Display("forceColorEffects", 10, 0, 8, 'b', 0, 1),
            Display("motionBlur", 10, 4, 8, 'b', 0, 1),
            Display("disableDepthRange", 11, 0, 8, 'b', 0, 1),
            Display("bloom", 17, 0, 4, 'b', 0, 1),
            Display("disableWindowedAntialiasing", 21, 0, 4, 'b', 0, 1),
            Display("checkLags", 22, 0, 4, 'b', 0, 1),
            Display("renderReadBack", 23, 0, 4, 'b', 0, 1),
            Display("multithreadedRendering", 28, 0, 8, 'b', 0, 1),
            Display("renderThreadLimit", 28, 4, 8, 'i', 1, 64),
            Display("highQualityTrees", 30, 0, 4, 'b', 0, 1),
            Display("stereoscopy", 32, 0, 8, 'b', 0, 1),
            Display("advancedStereoscopy", 32, 4, 8, 'b', 0, 1),
            Display("stadiumWaterGeometry", 33, 0, 4, 'b', 0, 1),
            Display("autoScale", 34, 0, 28, 'i', 0, 2),
            Display("customize", 34, 4, 28, 'b', 0, 1),
            Display("preset", 34, 8, 28, 'i', 0, 5),
            Display("textureQuality", 34, 12, 28, 'i', 0, 3),
            Display("shaderQuality", 34, 16, 28, 'i', 0, 4),
            Display("shadowQuality", 34, 20, 28, 'i', 0, 5),
            Display("filtering", 34, 24, 28, 'i', 0, 6),
            Input("alternateInput", 0), Input("freezeUnusedAxes", 4),
            Input("rumble", 8), Input("captureKeyboard", 12),
            Audio("audioEnabled", 0, 'b', 0, 1),
            Audio("soundVolume", 4, 'f', 0, 1),
            Audio("musicVolume", 8, 'f', 0, 1),
            Audio("allowEfx", 24, 'b', 0, 1),
            Audio("disableDoppler", 28, 'b', 0, 1)
        };
        private static Field Display(string n, uint id, int o, int l, char t, double min, double max) {
            // Display fields live in nested chunk 0x0B013000 + id inside 0x0B005020; id 34 gives
            // 0x0B013022.
            return new Field(n, 0x0B005020u, 0x0B013000u + id, o, l, t, min, max);
        }
        /// <summary>
        /// Input fields are all booleans in a top-level chunk that must be exactly 16 bytes.
        /// </summary>
        private static Field Input(string n, int o) { return new Field(n, 0x0B005045u, 0, o, 16, 'b', 0, 1); }
        private static Field Audio(string n, int o, char t, double min, double max) {
            // Length -2 skips the per-field size check; the audio chunk's own length rule is
            // enforced in the document constructor.
            return new Field(n, 0x0B00504Fu, 0, o, -2, t, min, max);
        }

        /// <summary>
        /// Reads four bytes little-endian.
        /// </summary>
        internal static uint UInt(byte[] b, int at) { return (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24); }
        internal static void Put(byte[] b, int at, uint value) { for (int i = 0; i < 4; i++) b[at + i] = (byte)(value >> (8 * i)); }
        /// <summary>
        /// Each chunk needs an id in the family (compared on its top 20 bits) that has not been
        /// seen, the fixed tag bytes, and a length that fits before limit, with at most 256 chunks.
        /// The list must end with End exactly at limit - 4; for example, with limit 100, a chunk at
        /// 25 with length 20 moves to 57, and End must finally sit at 96.
        /// </summary>
        internal static List<Chunk> ReadChunks(byte[] b, int start, int limit, uint family) {
            List<Chunk> chunks = new List<Chunk>(); HashSet<uint> ids = new HashSet<uint>(); int at = start;
            while (at <= limit - 4) {
                uint id = UInt(b, at);
                // End counts only as the last four bytes before limit; trailing data rejects the
                // list.
                if (id == End) { if (at + 4 != limit) throw Invalid(); return chunks; }
                if ((id & 0xFFFFF000u) != family || !ids.Add(id) || chunks.Count >= 256 || at > limit - 12) throw Invalid();
                if (b[at + 4] != 0x50 || b[at + 5] != 0x49 || b[at + 6] != 0x4B || b[at + 7] != 0x53) throw Invalid();
                uint length = UInt(b, at + 8);
                // at <= limit - 12 was checked above, so the right side is non-negative and a huge
                // stored length fails here.
                if (length > limit - at - 12) throw Invalid();
                chunks.Add(new Chunk { Id = id, Start = at, Payload = at + 12, Length = (int)length, Total = (int)length + 12 });
                at += 12 + (int)length;
            }
            // Reached when the bytes run out before an end marker.
            throw Invalid();
        }
        /// <summary>
        /// Every format error carries this same message.
        /// </summary>
        internal static InvalidDataException Invalid() {
            return new InvalidDataException("This engine configuration format is not supported. Use Advanced settings; existing files were preserved.");
        }
        public static GameSettingsDocument Parse(byte[] uncompressedGbx) {
            // 29 bytes is the 25-byte header plus a top-level end marker; the clone keeps later
            // changes to the caller's array out of the document.
            if (uncompressedGbx == null || uncompressedGbx.Length < 29 || uncompressedGbx.Length > MaximumBytes) throw Invalid();
            for (int at = 0; at < Header.Length; at++) if (uncompressedGbx[at] != Header[at]) throw Invalid();
            return new GameSettingsDocument((byte[])uncompressedGbx.Clone());
        }
        public static byte[] Apply(byte[] uncompressedGbx, IDictionary<string, object> changes) {
            return Parse(uncompressedGbx).Apply(changes);
        }
        /// <summary>
        /// Writes the first 25 bytes of headerSource, then the chunks in order, then End; the size
        /// check reserves the four bytes of the end marker.
        /// </summary>
        private static byte[] Assemble(byte[] headerSource, IEnumerable<byte[]> chunks) {
            using (MemoryStream s = new MemoryStream()) {
                s.Write(headerSource, 0, 25);
                foreach (byte[] chunk in chunks) { if (s.Length + chunk.Length + 4 > MaximumBytes) throw Invalid(); s.Write(chunk, 0, chunk.Length); }
                byte[] end = new byte[4]; Put(end, 0, End); s.Write(end, 0, 4); return s.ToArray();
            }
        }
        internal static byte[] Bytes(byte[] source, Chunk chunk) {
            byte[] r = new byte[chunk.Total];
            Buffer.BlockCopy(source, chunk.Start, r, 0, r.Length); return r;
        }
        /// <summary>
        /// Keeps only the source's engine chunks, in their original order, and fails if there are
        /// none.
        /// </summary>
        public static byte[] CreateEngineSnapshot(byte[] source) {
            GameSettingsDocument doc = Parse(source);
            List<byte[]> chunks = new List<byte[]>();
            foreach (Chunk c in doc.Chunks) if (EngineIds.Contains(c.Id)) chunks.Add(Bytes(doc.Raw, c));
            if (chunks.Count == 0) throw Invalid();
            return Assemble(doc.Raw, chunks);
        }
        /// <summary>
        /// Target chunks keep their order, with engine chunks swapped for the source's copies;
        /// source engine chunks missing from the target are appended in source order. The header
        /// comes from the target, and the result is reparsed before it is returned.
        /// </summary>
        public static byte[] MergeEngineChunks(byte[] source, byte[] target) {
            GameSettingsDocument src = Parse(source), dst = Parse(target);
            Dictionary<uint, Chunk> wanted = new Dictionary<uint, Chunk>();
            foreach (Chunk c in src.Chunks) if (EngineIds.Contains(c.Id)) wanted.Add(c.Id, c);
            if (wanted.Count == 0) throw Invalid();
            HashSet<uint> used = new HashSet<uint>(); List<byte[]> output = new List<byte[]>();
            foreach (Chunk c in dst.Chunks) {
                Chunk replacement;
                if (wanted.TryGetValue(c.Id, out replacement)) { output.Add(Bytes(src.Raw, replacement)); used.Add(c.Id); }
                else output.Add(Bytes(dst.Raw, c));
            }
            foreach (Chunk c in src.Chunks)
                if (wanted.ContainsKey(c.Id) && !used.Contains(c.Id)) output.Add(Bytes(src.Raw, c));
            byte[] assembled = Assemble(dst.Raw, output);
            Parse(assembled); return assembled;
        }
    }

    /// <summary>
    /// Mutable holder for settings values, availability, error flag, status text and an expected
    /// hash string.
    /// </summary>
    public sealed class GameSettingsView {
        public bool IsAvailable;
        public bool IsError;
        public string Status = "Loading game settings…";
        public string ExpectedSha256 = "";
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public HashSet<string> SupportedKeys = new HashSet<string>();
    }
}
