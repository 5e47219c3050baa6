/*
 * Checks whether a game executable on disk, and the copy loaded in a running game process, has a
 * five-byte CALL at one fixed RVA pointing to the original target or to a bridge target. It also
 * sends size-limited JSON requests to a community service over HTTPS. Inspect finds game processes
 * by name and resolves each image path. InspectDisk hashes that file, accepts only known hashes,
 * maps the call's RVA to a file offset through the PE section table and decodes the target. Only
 * for a known layout with a readable start time does InspectKnownLoaded reopen the process and
 * read the loaded bytes. Every outcome lands in a string-keyed row with a diagnosis code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ForeverLauncher
{
    public static class GameProcessInspector
    {
        /// <summary>
        /// RVA of the five-byte CALL instruction that both the disk check and the memory check
        /// decode.
        /// </summary>
        public const long StatisticsCallRva = 0x1C9A03L;
        /// <summary>
        /// Call target that InspectDisk requires when the matched layout is not one of the
        /// statistics_fallback layouts.
        /// </summary>
        public const long OriginalTargetRva = 0x1740L;
        /// <summary>
        /// Call target required for the statistics_fallback layouts, and the value
        /// InspectKnownLoaded treats as the patch being present in memory.
        /// </summary>
        public const long StatisticsBridgeRva = 0xA2B000L;

        /// <summary>
        /// Process names queried in order. Inspect records each pid under the first name that
        /// returns it.
        /// </summary>
        private static readonly string[] Names = { "TmForever", "TmForever-Classic", "TmForever-Stats-v12", "TmForever-Classic-Stats-v12" };
        /// <summary>
        /// Upper bound of 128 MiB on the executable size, checked before the whole file is hashed.
        /// </summary>
        private const long MaximumImageBytes = 128L * 1024L * 1024L;
        /// <summary>
        /// Maps a lowercase hex SHA-256 of the whole file to a layout name. The lookup is ordinal,
        /// so the keys must match Hex's lowercase output exactly.
        /// </summary>
        private static readonly Dictionary<string, string> KnownHashes = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"0506c45652d20e6aec6e466a37d5801088de66bd3ebf8e6e015bad01a7760fe0", "community_v11_original"},
            {"96a0926b1a457b3e21acf3ee7ddbd3a8d6549749d431a66e860b5701658f81ff", "community_v11_classic_original"},
            {"129740fe125c519352c38b783b6e505f24a740d4b6eb41a6f82e6e38c71cbbe0", "statistics_fallback"},
            {"f4a826632eb2dc9a86c86d73a5fc7f5d6f06957aedf2900e3ded53ce1d8f2c58", "statistics_fallback_classic"}
        };

        /// <summary>
        /// Two 32-bit halves of a Win32 FILETIME. InspectKnownLoaded joins them into one 64-bit
        /// tick count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct FileTime { public uint Low; public uint High; }
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", EntryPoint="QueryFullProcessImageNameW", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr handle, uint flags, StringBuilder path, ref int length);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool GetProcessTimes(IntPtr handle, out FileTime created, out FileTime exited, out FileTime kernel, out FileTime user);
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool ReadProcessMemory(IntPtr handle, IntPtr address, [Out] byte[] data, UIntPtr size, out UIntPtr read);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        private static string Hex(byte[] bytes)
        {
            // Produces lowercase hex with no separators; for example, bytes E8 10 give "e810".
            // This is the format the KnownHashes keys use.
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private static string HexAddress(long value)
        {
            return "0x" + value.ToString("x", CultureInfo.InvariantCulture);
        }

        private static bool IsPatchedLayout(string layout)
        {
            // Prefix match, so both "statistics_fallback" and "statistics_fallback_classic" count
            // as patched.
            return layout.StartsWith("statistics_fallback", StringComparison.Ordinal);
        }

        private static void Require(bool value)
        {
            // Any structural check that fails ends the current parse with InvalidDataException
            // instead of returning a partial value.
            if (!value) throw new InvalidDataException("Unsupported game image layout.");
        }

        /// <summary>
        /// Decodes a relative CALL (opcode E8 followed by a little-endian signed 32-bit
        /// displacement) into the RVA it targets. The displacement counts from the end of the
        /// instruction. Example: with callRva 0x1000 and bytes E8 10 00 00 00, the target is 0x1000
        /// + 5 + 0x10 = 0x1015. A negative displacement can reach lower addresses, but a result
        /// below zero or above uint.MaxValue is rejected.
        /// </summary>
        public static long DecodeCallTargetRva(byte[] callBytes, long callRva)
        {
            Require(callBytes != null && callBytes.Length == 5 && callBytes[0] == 0xE8 && callRva >= 0 && callRva <= uint.MaxValue - 5);
            long target = callRva + 5 + BitConverter.ToInt32(callBytes, 1);
            Require(target >= 0 && target <= uint.MaxValue);
            return target;
        }

        public static Dictionary<string, object> InspectDisk(string path)
        {
            // The row starts with known_disk_layout false and memory_read_attempted false. Callers
            // read known_disk_layout unconditionally, so it must always be present.
            var row = new Dictionary<string, object>();
            row["path"] = path;
            row["known_disk_layout"] = false;
            row["memory_read_attempted"] = false;
            try
            {
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Rejects empty files and files over 128 MiB before hashing.
                    Require(input.Length > 0 && input.Length <= MaximumImageBytes);
                    string sha;
                    using (var hash = SHA256.Create())
                        sha = Hex(hash.ComputeHash(input));
                    row["disk_sha256"] = sha;
                    string layout;
                    // An unknown hash stops inspection here. The file is never parsed as PE, and
                    // the caller does not read memory for this process.
                    if (!KnownHashes.TryGetValue(sha, out layout))
                    {
                        row["diagnosis"] = "unknown_disk_image_no_memory_read";
                        return row;
                    }
                    // The call site is located through the section table, not assumed to sit at an
                    // offset equal to its RVA.
                    long offset = RvaToFileOffset(input, StatisticsCallRva);
                    byte[] call = ReadFileAt(input, offset, 5);
                    long target = DecodeCallTargetRva(call, StatisticsCallRva);
                    // The decoded target must agree with the layout implied by the hash. A known
                    // hash with an unexpected call target fails here.
                    Require(target == (IsPatchedLayout(layout) ? StatisticsBridgeRva : OriginalTargetRva));
                    row["known_disk_layout"] = true;
                    row["disk_layout"] = layout;
                    row["disk_call_bytes"] = Hex(call);
                    row["disk_target_rva"] = target;
                    row["disk_target_rva_hex"] = HexAddress(target);
                    row["disk_patch_present"] = IsPatchedLayout(layout);
                    row["diagnosis"] = "disk_verified_loaded_image_not_inspected";
                }
            }
            catch (Exception exc)
            {
                // Only I/O, access, argument, security and not-supported errors become a
                // disk_error row. Anything else is rethrown.
                if (!(exc is IOException || exc is UnauthorizedAccessException || exc is ArgumentException || exc is SecurityException || exc is NotSupportedException))
                    throw;
                row["disk_error"] = "The game file could not be read or its layout is unsupported.";
                row["known_disk_layout"] = false;
                row["diagnosis"] = "disk_inspection_unavailable";
            }
            return row;
        }

        public static List<Dictionary<string, object>> Inspect()
        {
            var rows = new List<Dictionary<string, object>>();
            // Off Windows the kernel32 calls below cannot work, so an empty list is returned with
            // no rows at all.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return rows;
            // Deduplicates by pid across all names, so a process returned again under a later name
            // is skipped.
            var seenProcesses = new HashSet<int>();
            foreach (var name in Names)
            {
                Process[] processes;
                try { processes = Process.GetProcessesByName(name); }
                catch (Exception exc)
                {
                    // A name whose process list cannot be queried still produces a row that
                    // records the failure, and the loop moves on to the next name.
                    if (!(exc is Win32Exception || exc is InvalidOperationException || exc is SecurityException)) throw;
                    var unavailable = new Dictionary<string, object>();
                    unavailable["process_name"] = name;
                    unavailable["query_error"] = "The game process list is unavailable in this security context.";
                    rows.Add(unavailable);
                    continue;
                }
                foreach (var candidate in processes)
                {
                    // Each Process object is disposed after its row is built, including on the
                    // continue paths.
                    using (var process = candidate)
                    {
                    int pid;
                    try
                    {
                        pid = process.Id;
                        if (!seenProcesses.Add(pid)) continue;
                    }
                    catch (InvalidOperationException) { continue; }
                    var row = new Dictionary<string, object>();
                    row["process_name"] = name;
                    row["pid"] = pid;
                    row["memory_read_attempted"] = false;
                    row["proof_scope"] = "Five-byte Statistics CALL site only; no other process memory.";
                    // The start time is kept as a nullable value. InspectKnownLoaded uses it to
                    // detect pid reuse, so without it memory is never read.
                    DateTime? start = null;
                    try
                    {
                        // Converted to UTC so it can be compared with the FILETIME from
                        // GetProcessTimes via ToFileTimeUtc.
                        start = process.StartTime.ToUniversalTime();
                        row["started_utc"] = start.Value.ToString("o");
                    }
                    catch (Exception exc)
                    {
                        if (!(exc is Win32Exception || exc is InvalidOperationException || exc is SecurityException)) throw;
                        row["start_error"] = "The game start time is unavailable.";
                    }
                    try
                    {
                        // The path comes from a limited-information handle to the pid, then the
                        // disk row's keys are merged into this row, overwriting path with the same
                        // value.
                        string path = ProcessPath(pid);
                        row["path"] = path;
                        var disk = InspectDisk(path);
                        foreach (var pair in disk) row[pair.Key] = pair.Value;
                        // An unknown or unreadable disk image ends this process's inspection, and
                        // no memory is read.
                        if (!(bool)row["known_disk_layout"]) { rows.Add(row); continue; }
                        if (!start.HasValue)
                        {
                            row["memory_error"] = "The process identity could not be verified; memory was not read.";
                            row["diagnosis"] = "loaded_image_read_unavailable";
                        }
                        else
                            InspectKnownLoaded(process, path, start.Value, row);
                    }
                    catch (Exception exc)
                    {
                        // This list adds Win32, invalid-operation and overflow errors to those
                        // InspectDisk handles. The overflow case covers the checked address sum in
                        // InspectKnownLoaded.
                        if (!(exc is Win32Exception || exc is InvalidOperationException || exc is IOException ||
                              exc is UnauthorizedAccessException || exc is ArgumentException ||
                              exc is OverflowException || exc is SecurityException)) throw;
                        // The game can exit or deny inspection between these
                        // reads; recovery diagnostics must not add a new crash.
                        row["query_error"] = "The game ended or its process metadata is not accessible in this security context.";
                        row["diagnosis"] = "process_inspection_unavailable";
                    }
                    rows.Add(row);
                    }
                }
            }
            return rows;
        }

        private static void InspectKnownLoaded(Process process, string path, DateTime start, Dictionary<string, object> row)
        {
            // Requests query-information plus VM-read rights. A refused open is recorded as
            // unreadable rather than thrown.
            IntPtr handle = OpenProcess(0x00000400 | 0x00000010, false, process.Id);
            if (handle == IntPtr.Zero)
            {
                row["memory_error"] = "The loaded game image cannot be read in this security context.";
                row["diagnosis"] = "loaded_image_read_unavailable";
                return;
            }
            try
            {
                // Confirms that the handle opened now refers to the same image file that was
                // hashed, comparing full paths case-insensitively.
                Require(string.Equals(Path.GetFullPath(PathFromHandle(handle)), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
                FileTime createdTime, exited, kernel, user;
                if (!GetProcessTimes(handle, out createdTime, out exited, out kernel, out user)) throw new Win32Exception();
                // FILETIME is two 32-bit halves. Shifting High by 32 and OR-ing Low rebuilds the
                // 100-nanosecond tick count used by ToFileTimeUtc.
                long pidCreated = ((long)createdTime.High << 32) | createdTime.Low;
                // The PID may be reused before OpenProcess returns.
                Require(pidCreated == start.ToFileTimeUtc());
                // The module base is taken from the Process object. Its agreement with the handle
                // rests on the path and creation-time checks above.
                ProcessModule main = process.MainModule; if (main == null) throw new InvalidOperationException();
                long loadedBase = Address(main.BaseAddress);
                // The module must extend at least to the end of the five-byte call.
                Require(loadedBase > 0 && main.ModuleMemorySize >= StatisticsCallRva + 5);
                // The sum is checked to catch overflow. On a 32-bit process it must also fit in 32
                // bits before being cast to int for IntPtr. For example, a base of 0x00400000
                // gives 0x00400000 + 0x1C9A03 = 0x005C9A03.
                long pointer64 = checked(loadedBase + StatisticsCallRva);
                if (IntPtr.Size == 4) Require(pointer64 <= uint.MaxValue);
                IntPtr address = IntPtr.Size == 4 ? new IntPtr(unchecked((int)pointer64)) : new IntPtr(pointer64);
                row["module_base"] = HexAddress(loadedBase);
                row["call_rva"] = StatisticsCallRva;
                // Set only now, so the flag means an actual read was issued after every identity
                // check passed.
                row["memory_read_attempted"] = true;
                byte[] bytes = new byte[5]; UIntPtr readCount;
                // A partial read counts as failure, so only a complete five-byte copy is decoded.
                if (!ReadProcessMemory(handle, address, bytes, new UIntPtr(5), out readCount) || readCount.ToUInt64() != 5)
                {
                    row["memory_error"] = "The five-byte Statistics call is not accessible.";
                    row["diagnosis"] = "loaded_image_read_unavailable";
                    return;
                }
                row["loaded_call_bytes"] = Hex(bytes);
                long loaded;
                // A non-CALL opcode in memory is reported as its own diagnosis rather than the
                // generic unsupported-layout error.
                try { loaded = DecodeCallTargetRva(bytes, StatisticsCallRva); }
                catch (InvalidDataException)
                {
                    row["memory_error"] = "The loaded Statistics call uses an unexpected instruction.";
                    row["diagnosis"] = "unexpected_loaded_instruction";
                    return;
                }
                row["loaded_target_rva"] = loaded;
                row["loaded_target_rva_hex"] = HexAddress(loaded);
                // The patch is reported as present only when the loaded target equals the bridge
                // RVA and also lies inside the loaded module's size.
                bool inModule = loaded < main.ModuleMemorySize;
                row["loaded_call_targets_statistics_bridge"] = loaded == StatisticsBridgeRva;
                row["loaded_patch_present"] = loaded == StatisticsBridgeRva && inModule;
                row["loaded_target_in_module"] = inModule;
                // Safe to unbox because this method runs only after InspectDisk set
                // disk_target_rva for a known layout.
                row["loaded_matches_disk"] = loaded == (long)row["disk_target_rva"];
                // The order matters: an out-of-module target wins, then the bridge and original
                // targets are compared against what disk says, and anything else is unexpected.
                if (!inModule)
                    row["diagnosis"] = "statistics_call_target_outside_loaded_image";
                else if (loaded == StatisticsBridgeRva && (bool)row["disk_patch_present"])
                    row["diagnosis"] = "statistics_call_matches_patched_disk";
                else if (loaded == OriginalTargetRva && (bool)row["disk_patch_present"])
                    row["diagnosis"] = "older_original_image_still_loaded";
                else if (loaded == OriginalTargetRva && !(bool)row["disk_patch_present"])
                    row["diagnosis"] = "unpatched_client_copy";
                else if (loaded == StatisticsBridgeRva)
                    row["diagnosis"] = "patched_image_loaded_but_disk_changed";
                else
                    row["diagnosis"] = "unexpected_loaded_call_target";
            }
            finally { CloseHandle(handle); }
        }

        private static long Address(IntPtr value)
        {
            // On a 32-bit process, addresses at 0x80000000 and above would be negative as int.
            // Casting through uint keeps them positive; for example, 0x80000000 becomes
            // 2147483648.
            return IntPtr.Size == 4 ? (uint)value.ToInt32() : value.ToInt64();
        }

        private static string ProcessPath(int pid)
        {
            // Uses limited query rights only, which is enough for QueryFullProcessImageName.
            // Failure throws, and the caller records it as a query error.
            IntPtr handle = OpenProcess(0x00001000, false, pid);
            if (handle == IntPtr.Zero) throw new Win32Exception();
            try { return PathFromHandle(handle); }
            finally { CloseHandle(handle); }
        }

        private static string PathFromHandle(IntPtr handle)
        {
            // Capacity of 32768 characters covers long Win32 paths. On success, length is updated
            // to the actual character count.
            var buffer = new StringBuilder(32768); int length = buffer.Capacity;
            if (!QueryFullProcessImageName(handle, 0, buffer, ref length) || length == 0) throw new Win32Exception();
            return buffer.ToString();
        }

        private static long RvaToFileOffset(FileStream input, long rva)
        {
            // Reads the 64-byte DOS header, checks its signature, then takes the PE header offset
            // from the field at byte 60.
            byte[] dos = ReadFileAt(input, 0, 64);
            Require(BitConverter.ToUInt16(dos, 0) == 0x5A4D);
            long pe = BitConverter.ToUInt32(dos, 60);
            byte[] header = ReadFileAt(input, pe, 24);
            Require(BitConverter.ToUInt32(header, 0) == 0x00004550);
            int sections = BitConverter.ToUInt16(header, 6), optional = BitConverter.ToUInt16(header, 20);
            // Bounds the section count to 1 through 96 and the optional header to 0xE0 through
            // 0x100 bytes, so the table offset and read count stay small.
            Require(sections > 0 && sections <= 96 && optional >= 0xE0 && optional <= 0x100);
            // The section table follows the 4-byte signature, the 20-byte file header and the
            // optional header, with each entry 40 bytes long.
            long table = pe + 24 + optional, matched = -1;
            for (int i = 0; i < sections; i++)
            {
                byte[] s = ReadFileAt(input, table + i * 40L, 40);
                long vaddr = BitConverter.ToUInt32(s, 12), vsize = BitConverter.ToUInt32(s, 16), raw = BitConverter.ToUInt32(s, 20);
                // A section matches only if all five call bytes fit inside its virtual size.
                // Example: with vaddr 0x1000 and raw 0x400, RVA 0x1C9A03 maps to 0x400 + 0x1C9A03
                // - 0x1000 = 0x1C8E03.
                if (rva >= vaddr && rva + 5 <= vaddr + vsize)
                {
                    // A second matching section, or a section whose raw data would run past the
                    // file end, is rejected.
                    Require(matched == -1 && raw + vsize <= input.Length);
                    matched = raw + rva - vaddr;
                }
            }
            Require(matched >= 0);
            return matched;
        }

        private static byte[] ReadFileAt(FileStream input, long offset, int count)
        {
            // Bounds-checks against the file length before seeking. The loop then keeps reading
            // until count bytes arrive, and a zero-byte read throws.
            Require(offset >= 0 && offset + count <= input.Length);
            input.Position = offset;
            var bytes = new byte[count];
            int done = 0;
            while (done < count)
            {
                int read = input.Read(bytes, done, count - done);
                Require(read > 0);
                done += read;
            }
            return bytes;
        }
    }
    public sealed class CommunityResponse
    {
        public int StatusCode { get; set; }
        public string Body { get; set; }
    }

    public sealed class HttpsCommunityTransport : ICommunityTransport
    {
        /// <summary>
        /// Cap of 1 MiB on the response body, enforced both from the declared length and while
        /// streaming.
        /// </summary>
        public const int MaximumResponseBytes = 1048576;
        public const string Endpoint = "https://community-hub.example/api/v1/launcher/overview";

        public CommunityResponse Send(string method, string body, string bearerToken)
        {
            if (method != "GET" && method != "POST") throw new ArgumentException("Unsupported community request.");
            // This assignment sets the process-wide ServicePointManager protocol to TLS 1.2 only,
            // so it affects every later WebRequest in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(Endpoint);
            request.Method = method;
            request.Timeout = 8000; request.ReadWriteTimeout = 8000;
            // Redirects are not followed, so a 3xx status comes back as a non-200 response with an
            // empty body.
            request.AllowAutoRedirect = false; request.UseDefaultCredentials = false;
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            request.Accept = "application/json"; request.UserAgent = "ForeverLauncher/15";
            request.ServicePoint.Expect100Continue = false;
            // The 8-second request timeouts apply per operation. This 12-second timer aborts the
            // request as an overall deadline and is disposed when the using block exits.
            TimerCallback timeout = delegate(object state) { try { request.Abort(); } catch { } };
            using (new System.Threading.Timer(timeout, null, 12000, Timeout.Infinite))
            {
            if (!String.IsNullOrEmpty(bearerToken))
            {
                // The token must be 32 to 256 characters from this URL-safe set, which keeps CR,
                // LF and spaces out of the header.
                if (!System.Text.RegularExpressions.Regex.IsMatch(bearerToken, "^[A-Za-z0-9_.~-]{32,256}$"))
                    throw new InvalidDataException("Invalid community session.");
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearerToken;
            }
            if (method == "POST")
            {
                // The encoder throws on invalid UTF-16 instead of substituting characters. The
                // encoded bytes are zeroed after sending, even when the size check throws.
                byte[] bytes = new UTF8Encoding(false, true).GetBytes(body ?? "");
                try
                {
                if (bytes.Length > 8192) throw new InvalidDataException("Community request is too large.");
                request.ContentType = "application/json; charset=utf-8"; request.ContentLength = bytes.LongLength;
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException exc) { response = exc.Response as HttpWebResponse; if (response == null) throw; }
            using (response)
            {
                int code = (int)response.StatusCode;
                if (code != 200) return new CommunityResponse { StatusCode = code, Body = "" };
                string type = response.ContentType ?? "";
                if (!type.StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Community response is not JSON.");
                // An unknown length (-1) passes this check, and the streaming loop below enforces
                // the cap instead.
                if (response.ContentLength > MaximumResponseBytes) throw new InvalidDataException("Community response is too large.");
                using (Stream stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    byte[] buffer = new byte[16 * 1024]; int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The check runs before each write, so a body of exactly 1048576 bytes is
                        // accepted and one more byte throws.
                        if (memory.Length + count > MaximumResponseBytes) throw new InvalidDataException("Community response is too large.");
                        memory.Write(buffer, 0, count);
                    }
                    // Strict UTF-8 decoding throws on malformed bytes rather than returning
                    // replacement characters.
                    return new CommunityResponse { StatusCode = code, Body = new UTF8Encoding(false, true).GetString(memory.ToArray()) };
                }
            }
            }
        }
    }
}
