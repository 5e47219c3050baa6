/*
 * Checks for launcher updates and prepares installers through three entry points. CheckForUpdate
 * fetches the published description, validates it strictly and compares its version with the
 * installed one. DownloadAndVerify streams the installer into a .part file and renames it only
 * after Verify passes. ImportLocalInstaller and VerifyForApply run Verify on a file already on
 * disk and then require a newer version through Newer. Verify checks size, SHA-256, the embedded
 * Authenticode signature and the file version, and throws an UpdateException carrying a code at
 * the first failure. All requests share the setup in Request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

namespace ForeverLauncher
{
    /// <summary>
    /// Checks the community update source and verifies installers (size, hash, Authenticode
    /// publisher and file version) before one is handed to the installer step.
    /// </summary>
    public static class LauncherUpdates
    {
        public const string Source = "https://community-hub.example/api/v1/launcher/update";
        public const string Host = "community-hub.example";
        public const string Publisher = "EvnoZo";
        /// <summary>
        /// Maps the hex of each DER-encoded digest algorithm identifier, as BitConverter.ToString
        /// writes it, to the name DigestMatches passes to HashAlgorithm.Create. Any other algorithm
        /// makes the digest check fail.
        /// </summary>
        private static readonly Dictionary<string, string> DigestNames = new Dictionary<string, string>
        {
            { "2B-0E-03-02-1A", "SHA1" }, { "60-86-48-01-65-03-04-02-01", "SHA256" },
            { "60-86-48-01-65-03-04-02-02", "SHA384" }, { "60-86-48-01-65-03-04-02-03", "SHA512" }
        };

        /// <summary>
        /// Network and I/O failures become Unavailable, unless the token was cancelled, in which
        /// case OperationCanceledException escapes. A description that fails validation becomes
        /// Rejected. Otherwise the version comparison picks UpToDate or Available, and both results
        /// carry the metadata.
        /// </summary>
        public static UpdateCheckResult CheckForUpdate(Version installed, CancellationToken token)
        {
            string body;
            try
            {
                HttpWebRequest request = Request(new Uri(Source));
                // Cancelling aborts the request, which surfaces as a WebException; the catch then
                // rethrows it as cancellation.
                using (token.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // A success status other than 200 is reported the same way as an unreachable
                    // service.
                    if (response.StatusCode != HttpStatusCode.OK) throw new WebException("Unexpected update response.");
                    body = reader.ReadToEnd();
                }
            }
            catch (Exception error) when (error is WebException || error is IOException)
            {
                token.ThrowIfCancellationRequested();
                return new UpdateCheckResult { State = UpdateState.Unavailable, Message = "The update service could not be reached. Try again later." };
            }
            UpdateMetadata metadata;
            try
            {
                Dictionary<string, object> value = LocalJson.Parse(body);
                // bytes must arrive as an integer. A fractional or string value, a missing key, or
                // zero rejects the answer, and so does a sha256 that is not 64 lowercase hex
                // digits.
                object bytes; value.TryGetValue("bytes", out bytes);
                string sha256 = LocalJson.Text(value, "sha256", "");
                // Only a complete installer description is taken; anything else rejects the
                // whole answer.
                if (!(bytes is int || bytes is long) || Convert.ToInt64(bytes) <= 0 || !Regex.IsMatch(sha256, "^[a-f0-9]{64}$") || LocalJson.Text(value, "kind", "") != "installer")
                    throw new InvalidDataException("Invalid update description.");
                // ParseVersion and Checked throw UpdateException for a bad version or a URL that
                // is not HTTPS on the hub host, and the catch below also reports that as Rejected.
                metadata = new UpdateMetadata
                {
                    Version = ParseVersion(LocalJson.Text(value, "version", "")), DownloadUri = Checked(LocalJson.Text(value, "url", "")),
                    Bytes = Convert.ToInt64(bytes), Sha256 = sha256, Kind = "installer", ComparedToVersion = installed
                };
            }
            catch (Exception error) when (error is ArgumentException || error is InvalidDataException || error is UpdateException)
            {
                return new UpdateCheckResult { State = UpdateState.Rejected, Message = "The update source sent an update that was refused." };
            }
            // A published version equal to the installed one counts as up to date.
            if (metadata.Version <= installed)
                return new UpdateCheckResult { State = UpdateState.UpToDate, Metadata = metadata, Message = "The game is up to date." };
            return new UpdateCheckResult { State = UpdateState.Available, Metadata = metadata, Message = "Version " + metadata.Version + " is available." };
        }

        /// <summary>
        /// The published size is enforced while streaming, so a longer response stops as soon as it
        /// exceeds it; a shorter one passes the loop and is caught by Verify's exact size check.
        /// Cancellation during any step becomes OperationCanceledException, network and file errors
        /// become download_failed, and verification errors pass through unchanged. The finally
        /// block removes any .part file left behind.
        /// </summary>
        public static PreparedUpdate DownloadAndVerify(UpdateMetadata metadata, string stagingFolder, Action<UpdateProgress> progress, CancellationToken token)
        {
            // The stored URI is checked again, so metadata not built by CheckForUpdate must still
            // point at the hub over HTTPS.
            HttpWebRequest request = Request(Checked(metadata.DownloadUri.AbsoluteUri));
            Directory.CreateDirectory(stagingFolder);
            // The name carries the hash, so installers with different contents get different
            // files; the .part suffix marks data not yet verified.
            string path = Path.Combine(stagingFolder, "update-" + metadata.Sha256 + ".exe"), partial = path + ".part";
            try
            {
                token.ThrowIfCancellationRequested();
                using (token.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    if (response.StatusCode != HttpStatusCode.OK) throw new WebException("Unexpected download response.");
                    // With Bytes 1000 and reads of 600 and 500, done reaches 1100 on the second
                    // read, and the download stops before that chunk is written.
                    byte[] buffer = new byte[65536]; long done = 0; int count;
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        done += count;
                        if (done > metadata.Bytes) throw new UpdateException("size_mismatch", "The update does not have the published size.");
                        output.Write(buffer, 0, count);
                        // Called on the downloading thread after each chunk, so progress must not
                        // be null.
                        progress(new UpdateProgress { DownloadedBytes = done, TotalBytes = metadata.Bytes });
                    }
                }
                // Checked again so a cancellation that arrives after the last chunk stops the
                // download before verification and the rename.
                token.ThrowIfCancellationRequested();
                PublisherVerification publisher = Verify(partial, metadata.Version, metadata.Sha256, metadata.Bytes);
                // Only a verified file takes the installer's name.
                File.Delete(path);
                // File.Move does not overwrite, so the earlier delete lets a verified file replace
                // one left under the same name.
                File.Move(partial, path);
                return new PreparedUpdate { Path = path, Metadata = metadata, Publisher = publisher };
            }
            catch (Exception error) when (token.IsCancellationRequested && !(error is OperationCanceledException)) { throw new OperationCanceledException(token); }
            catch (Exception error) when (error is WebException || error is IOException) { throw new UpdateException("download_failed", "The update could not be downloaded. Try again later."); }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }

        /// <summary>
        /// The expected version comes from the file's own version resource, and the hash and size
        /// from the file itself, so Verify here mainly checks the signature and publisher. Newer
        /// then refuses a file that is not newer, unless retry allows an equal version.
        /// </summary>
        public static PreparedUpdate ImportLocalInstaller(string path, Version installedVersion, bool retry)
        {
            path = Path.GetFullPath(path);
            // A missing file version, or one not in strict four-part form, throws invalid_version
            // before any hashing.
            Version version = ParseVersion(FileVersionInfo.GetVersionInfo(path).FileVersion);
            string sha256 = LocalJson.Hash(path); long bytes = new FileInfo(path).Length;
            PublisherVerification publisher = Verify(path, version, sha256, bytes);
            Newer(version, installedVersion, retry);
            return new PreparedUpdate
            {
                Path = path, Publisher = publisher,
                Metadata = new UpdateMetadata { Version = version, Bytes = bytes, Sha256 = sha256, Kind = "installer", ComparedToVersion = installedVersion }
            };
        }

        /// <summary>
        /// Re-verifies a staged installer against the values recorded when it was prepared, then
        /// builds a silent install into root. Verification runs before the version check, so a
        /// changed file reports its verification error even when it is also not newer.
        /// </summary>
        public static UpdateApplyPlan VerifyForApply(string path, string version, string sha256, long bytes, Version current, string root, bool retry)
        {
            Version target = ParseVersion(version);
            path = Path.GetFullPath(path);
            Verify(path, target, sha256, bytes);
            Newer(target, current, retry);
            return new UpdateApplyPlan
            {
                InstallerPath = path, InstallArguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /DIR=" + LocalJson.Quote(root),
                Version = target, Sha256 = sha256, Bytes = bytes
            };
        }

        public static Version ParseVersion(string value)
        {
            Version version;
            if (value == null || !Regex.IsMatch(value, @"^[0-9]{1,9}(\.[0-9]{1,9}){3}\z") || !Version.TryParse(value, out version))
                throw new UpdateException("invalid_version", "The update version is not valid.");
            return version;
        }

        private static HttpWebRequest Request(Uri uri)
        {
            // Sets the process-wide protocol to TLS 1.2 every time a request is built.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            // Redirects are not followed, so a redirect answer stays at the checked URL and fails
            // the status check instead of moving the request to another host.
            request.AllowAutoRedirect = false; request.UseDefaultCredentials = false;
            request.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            request.UserAgent = "ForeverLauncher/15";
            return request;
        }

        private static Uri Checked(string text)
        {
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("source_rejected", "Updates are only downloaded over HTTPS from the community hub.");
            return uri;
        }

        private static void Newer(Version version, Version current, bool retry)
        {
            // An equal version passes only as a retry of an interrupted install.
            if (version < current || version == current && !retry)
                throw new UpdateException("version_not_newer", "This installer is not newer than the installed version.");
        }

        /// <summary>
        /// The checks shared by downloads, imports and the apply step: exact size and hash, the
        /// publisher, and a file version equal to the expected one.
        /// </summary>
        private static PublisherVerification Verify(string path, Version version, string sha256, long bytes)
        {
            // The size is checked first, so a file of the wrong size is refused before it is
            // hashed; the hash must match the expected text exactly.
            if (new FileInfo(path).Length != bytes) throw new UpdateException("size_mismatch", "The update does not have the published size.");
            if (LocalJson.Hash(path) != sha256) throw new UpdateException("hash_mismatch", "The update does not match its published checksum.");
            PublisherVerification publisher = VerifyPublisher(path);
            Version fileVersion;
            // A missing FileVersion becomes an empty string, which fails to parse and reports
            // version_mismatch.
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion ?? "", out fileVersion) || fileVersion != version) throw new UpdateException("version_mismatch", "The installer's file version does not match the update version.");
            return publisher;
        }

        /// <summary>
        /// Finds the embedded signature by reading the PE structures directly, decodes it as CMS
        /// and records the CMS signature, the Authenticode image digest, chain trust with
        /// code-signing use and, on Windows, the system's own verdict. All are computed before any
        /// is enforced. The failures are then raised in a fixed order: signature, digest, chain,
        /// publisher name, Windows.
        /// </summary>
        private static PublisherVerification VerifyPublisher(string path)
        {
            var result = new PublisherVerification();
            SignedCms cms = new SignedCms();
            X509Certificate2 signer;
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // PE header, then the certificate table (data directory 4) and its WIN_CERTIFICATE
                // (revision 2.0, PKCS#7 signed data).
                long pe = UInt(file, 60), optional = pe + 24;
                // Offset 60 gives the PE header's position; without the PE signature there, the
                // file counts as unsigned.
                if (UInt(file, pe) != 0x4550) throw Unsigned();
                // The optional header's magic value picks between the two data-directory offsets;
                // 4 * 8 then steps to the certificate table entry, whose position DigestMatches
                // later skips.
                long directory = optional + ((UInt(file, optional) & 0xFFFF) == 0x20B ? 112 : 96) + 4 * 8;
                long table = UInt(file, directory), size = UInt(file, directory + 4);
                // A table that is missing, too small or runs past the end of the file counts as
                // unsigned rather than as a read error.
                if (table == 0 || size < 8 || table + size > file.Length) throw Unsigned();
                long length = UInt(file, table);
                // The WIN_CERTIFICATE length includes its 8-byte header, so the signature blob is
                // length - 8 bytes starting at table + 8.
                if (length <= 8 || length > size || UInt(file, table + 4) != 0x00020200) throw Unsigned();
                try { cms.Decode(Read(file, table + 8, (int)length - 8)); } catch (CryptographicException) { throw Unsigned(); }
                // Only the first signer is used, and its certificate must be carried in the
                // message.
                if (cms.SignerInfos.Count == 0 || (signer = cms.SignerInfos[0].Certificate) == null) throw Unsigned();
                // CheckSignature(true) checks only the signature, not trust, which the chain build
                // below decides; a failure is recorded here and enforced later.
                try { cms.CheckSignature(true); result.CmsSignatureVerified = true; } catch (CryptographicException) { }
                // The image digest covers the file minus the checksum at optional + 64, the
                // certificate table's directory entry and the table itself.
                result.AuthenticodeDigestVerified = cms.ContentInfo.ContentType.Value == "1.3.6.1.4.1.311.2.1.4" &&
                    DigestMatches(cms.ContentInfo.Content, file, new[] { optional + 64, 4, directory, 8, table, size });
            }
            using (var chain = new X509Chain())
            {
                // Revocation is not checked; the certificates carried in the signature are offered
                // to the chain as extra certificates.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
                // The code-signing use is read from the certificate itself, as Mono ignores the
                // chain's application policy.
                var usage = signer.Extensions["2.5.29.37"] as X509EnhancedKeyUsageExtension;
                // A signer certificate without an extended key usage extension fails here even
                // when the chain builds.
                result.PubliclyTrusted = chain.Build(signer) && usage != null && usage.EnhancedKeyUsages["1.3.6.1.5.5.7.3.3"] != null;
            }
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // On other platforms WindowsTrusted stays false and is not enforced.
            result.WindowsTrusted = windows && WinVerifyTrust(path);
            // The signer certificate's SHA-256, as lowercase hex, is recorded for the caller.
            using (SHA256 hash = SHA256.Create()) result.CertificateSha256 = BitConverter.ToString(hash.ComputeHash(signer.RawData)).Replace("-", "").ToLowerInvariant();
            if (!result.CmsSignatureVerified) throw new UpdateException("signature_invalid", "The installer's signature is not valid.");
            if (!result.AuthenticodeDigestVerified) throw new UpdateException("digest_mismatch", "The installer was changed after it was signed.");
            if (!result.PubliclyTrusted) throw new UpdateException("untrusted_certificate", "The installer's certificate is not trusted for code signing.");
            // The simple name must equal Publisher exactly, case included.
            if (signer.GetNameInfo(X509NameType.SimpleName, false) != Publisher) throw new UpdateException("wrong_publisher", "The installer is not from the community publisher.");
            if (windows && !result.WindowsTrusted) throw new UpdateException("windows_untrusted", "Windows does not trust the installer's signature.");
            return result;
        }

        /// <summary>
        /// One shared error for every structural failure, so a damaged file and an unsigned one
        /// look the same to the caller.
        /// </summary>
        private static UpdateException Unsigned() { return new UpdateException("unsigned", "The installer is not signed by the community publisher."); }

        /// <summary>
        /// Compares the SpcIndirectDataContent digest with the Authenticode image hash: the whole
        /// file but the skipped (offset, length) ranges, which are the checksum, the certificate
        /// table entry and the certificate table, in file order.
        /// </summary>
        private static bool DigestMatches(byte[] der, FileStream file, long[] skip)
        {
            try
            {
                // SpcIndirectDataContent ::= SEQUENCE { data SEQUENCE, messageDigest DigestInfo };
                // runtimes differ on whether the outer header is part of the content.
                int pos = 0, length = Header(der, ref pos, 0x30);
                // Steps into the outer SEQUENCE only when the content starts with it, so both
                // encodings reach the data SEQUENCE, which the next line skips whole.
                if (der[pos] == 0x30) length = Header(der, ref pos, 0x30);
                pos += length;
                // Enters the DigestInfo and then its AlgorithmIdentifier; next marks where the
                // identifier ends, so any parameters after the OID are skipped.
                Header(der, ref pos, 0x30);
                int algorithm = Header(der, ref pos, 0x30), next = pos + algorithm;
                int oid = Header(der, ref pos, 0x06);
                string name;
                if (!DigestNames.TryGetValue(BitConverter.ToString(der, pos, oid), out name)) return false;
                pos = next;
                // The OCTET STRING after the algorithm holds the signed image hash.
                byte[] expected = new byte[Header(der, ref pos, 0x04)];
                Array.Copy(der, pos, expected, 0, expected.Length);
                using (HashAlgorithm hash = HashAlgorithm.Create(name))
                {
                    long position = 0; byte[] buffer = new byte[65536];
                    // Hashes the gaps between skip ranges: for ranges (a,4), (b,8), (c,n) it
                    // hashes 0..a, a+4..b, b+8..c and c+n to the end, which only works if the
                    // ranges are sorted and do not overlap.
                    for (int i = 0; i <= skip.Length; i += 2)
                    {
                        long end = i < skip.Length ? skip[i] : file.Length;
                        file.Position = position;
                        // A read that returns nothing ends the gap early instead of looping
                        // forever.
                        for (int count; position < end && (count = file.Read(buffer, 0, (int)Math.Min(buffer.Length, end - position))) > 0; position += count)
                            hash.TransformBlock(buffer, 0, count, null, 0);
                        if (i < skip.Length) position = skip[i] + skip[i + 1];
                    }
                    // An empty final block completes the hash of everything fed so far.
                    hash.TransformFinalBlock(buffer, 0, 0);
                    return hash.Hash.SequenceEqual(expected);
                }
            }
            catch (Exception error) when (error is IndexOutOfRangeException || error is ArgumentException || error is InvalidDataException) { return false; }
        }

        /// <summary>Reads one DER tag and length, leaving pos at the value; returns the length.</summary>
        private static int Header(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag) throw new InvalidDataException("Unexpected signature content.");
            int length = der[pos++];
            // Long form: 0x82 0x01 0x00 gives count 2 and length 256.
            if (length > 0x80) { int count = length & 0x7F; length = 0; while (count-- > 0) length = length << 8 | der[pos++]; }
            return length;
        }

        /// <summary>
        /// Reads four bytes as an unsigned value in the machine's byte order.
        /// </summary>
        private static long UInt(FileStream file, long offset) { return BitConverter.ToUInt32(Read(file, offset, 4), 0); }

        private static byte[] Read(FileStream file, long offset, int count)
        {
            byte[] bytes = new byte[count];
            file.Position = offset;
            for (int done = 0, read; done < count; done += read)
                if ((read = file.Read(bytes, done, count - done)) == 0) throw Unsigned();
            return bytes;
        }

        /// <summary>
        /// Marshalled layouts for the WinVerifyTrust call; their Size fields are set from
        /// Marshal.SizeOf so the native side receives the matching structure size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo { public int Size; public string FilePath; public IntPtr File; public IntPtr KnownSubject; }
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int Size; public IntPtr PolicyCallbackData, SipClientData; public int UiChoice, RevocationChecks, UnionChoice;
            public IntPtr File; public int StateAction; public IntPtr StateData, UrlReference; public int ProviderFlags, UiContext; public IntPtr SignatureSettings;
        }
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode)]
        private static extern int NativeWinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

        /// <summary>
        /// The file info is copied into unmanaged memory because WinTrustData refers to it by
        /// pointer. It is freed afterwards, including its marshalled path string, and only a zero
        /// return counts as trusted.
        /// </summary>
        private static bool WinVerifyTrust(string path)
        {
            // WINTRUST_ACTION_GENERIC_VERIFY_V2, no UI, one file, revocation not checked.
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var info = new WinTrustFileInfo { Size = Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };
            IntPtr pointer = Marshal.AllocHGlobal(info.Size);
            try
            {
                Marshal.StructureToPtr(info, pointer, false);
                var data = new WinTrustData { Size = Marshal.SizeOf(typeof(WinTrustData)), UiChoice = 2, UnionChoice = 1, File = pointer };
                return NativeWinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally { Marshal.DestroyStructure(pointer, typeof(WinTrustFileInfo)); Marshal.FreeHGlobal(pointer); }
        }
    }
}
