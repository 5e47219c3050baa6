/*
 * Dispatches on the command line: --apply-update runs the update helper, --inspect-statistics
 * writes a JSON report of game processes, and otherwise the launcher form runs, optionally with
 * --game-root. The update helper holds a named update mutex for its whole run, checks the plan
 * file and the parent launcher, waits for the parent to exit, takes the game mutex and verifies
 * the staged installer, then releases that mutex before running the installer. It records the
 * outcome in last-update.json and starts the launcher from the installation root; on failure it
 * records a failed state and restarts the previous launcher, but only once the parent checks have
 * passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ForeverLauncher {
    public static class Program {
        public static readonly Version BuildVersion = typeof(Program).Assembly.GetName().Version;
        /// <summary>
        /// Per-user local application data folder; update staging and update state live beneath it.
        /// </summary>
        public static string DefaultState =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvnoZo", "Nations");

        [STAThread]
        public static int Main(string[] args) {
            // Set before any network use in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            if (args.Length == 2 && args[0] == "--apply-update") return ApplyUpdate(args[1]);
            // Runs with no UI; any exception turns into exit code 1.
            if (args.Length == 2 && args[0] == "--inspect-statistics") {
                try {
                    Installation.VerifyRuntime(AppDomain.CurrentDomain.BaseDirectory);
                    string output = Path.GetFullPath(args[1]);
                    LocalJson.NoLinks(output);
                    // Refuses to overwrite an existing report.
                    if (File.Exists(output)) throw new IOException("Choose a new diagnostic report filename.");
                    LocalJson.Save(output, new Dictionary<string, object> {
                        { "format", "forever-game-image-inspection-v1" },
                        { "generated_at", DateTime.UtcNow.ToString("o") },
                        { "processes", GameProcessInspector.Inspect() },
                        { "game_executed", false },
                        { "memory_modified", false }
                    });
                    return 0;
                } catch {
                    return 1;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try {
                string game = AppDomain.CurrentDomain.BaseDirectory;
                // --game-root only changes the game folder given to the controller; runtime checks
                // and the form still use the launcher's own folder.
                if (args.Length == 2 && args[0] == "--game-root") game = args[1];
                else if (args.Length != 0) throw new ArgumentException("Unknown launcher option.");
                Installation.VerifyRuntime(AppDomain.CurrentDomain.BaseDirectory);
                using (LauncherForm form = new LauncherForm(AppDomain.CurrentDomain.BaseDirectory)) {
                    // Keep the controller alive for the complete application lifetime.
                    LauncherController controller = new LauncherController(form, AppDomain.CurrentDomain.BaseDirectory, game, DefaultState);
                    Application.Run(form);
                    GC.KeepAlive(controller);
                }
                return 0;
            } catch (Exception ex) {
                // SafeError turns the exception into the text shown to the user.
                MessageBox.Show(LauncherController.SafeError(ex), "Forever Community", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static int ApplyUpdate(string path) {
            string state = DefaultState;
            string updates = Path.Combine(state, "Updates");
            string stateFile = Path.Combine(updates, "last-update.json");
            string recoveryPath = null;
            bool recoveryReady = false;
            try {
                using (new UpdateLease()) {
                    // The trailing separator keeps a sibling folder whose name merely starts with
                    // "Updates" from passing the prefix check.
                    string staging = Path.GetFullPath(updates).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    path = Path.GetFullPath(path);
                    LocalJson.NoLinks(path);
                    // The plan must sit in the staging folder, have a name starting with "apply-"
                    // and be at most 64 KiB.
                    if (!path.StartsWith(staging, StringComparison.OrdinalIgnoreCase) ||
                        !Path.GetFileName(path).StartsWith("apply-", StringComparison.Ordinal) || new FileInfo(path).Length > 65536)
                        throw new InvalidDataException("The update plan is not valid.");
                    Dictionary<string, object> plan = LocalJson.Parse(File.ReadAllText(path));
                    HashSet<string> keys = new HashSet<string> { "format", "root", "installer", "version", "sha256", "bytes", "parent_pid", "parent_started", "parent_path" };
                    // Exactly these nine keys are allowed, no more and no fewer.
                    if (plan.Count != keys.Count || !keys.SetEquals(plan.Keys) || LocalJson.Text(plan, "format", "") != "forever-update-plan-v1")
                        throw new InvalidDataException("The update plan has changed.");
                    string root = Installation.ValidateRoot(LocalJson.Text(plan, "root", ""));
                    string installerPath = Path.GetFullPath(LocalJson.Text(plan, "installer", ""));
                    LocalJson.NoLinks(installerPath);
                    if (!installerPath.StartsWith(staging, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The update package is outside its staging folder.");
                    Version targetVersion = LauncherUpdates.ParseVersion(LocalJson.Text(plan, "version", ""));
                    int parentPid = Convert.ToInt32(plan["parent_pid"], CultureInfo.InvariantCulture);
                    DateTime parentStarted = DateTime.ParseExact(LocalJson.Text(plan, "parent_started", ""), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    string parentPath = Path.GetFullPath(LocalJson.Text(plan, "parent_path", ""));
                    string myPath = Assembly.GetEntryAssembly().Location;
                    LocalJson.NoLinks(parentPath);
                    // The parent must carry the launcher's file name and hash the same as the
                    // running executable.
                    if (!string.Equals(Path.GetFileName(parentPath), "ForeverLauncher.exe", StringComparison.OrdinalIgnoreCase) ||
                        LocalJson.Hash(parentPath) != LocalJson.Hash(myPath))
                        throw new InvalidDataException("The update helper does not match the launcher.");
                    // recoveryReady stays false until the parent has been matched and awaited, so
                    // failures before that do not start this path.
                    recoveryPath = parentPath;
                    try {
                        using (Process parent = Process.GetProcessById(parentPid)) {
                            // Matching start time and module path keeps a reused process id from
                            // being mistaken for the parent.
                            if (parent.StartTime.ToUniversalTime() != parentStarted.ToUniversalTime() ||
                                !string.Equals(parent.MainModule.FileName, parentPath, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("The launcher process changed.");
                            if (!parent.WaitForExit(30000)) throw new IOException("Close the launcher before applying the update.");
                        }
                    } catch (ArgumentException) { }
                    recoveryReady = true;

                    using (Mutex gameMutex = new Mutex(false, "Local\\EvnoZo.Nations.Game")) {
                        bool locked = false;
                        try {
                            // A zero timeout fails at once if the game holds the mutex; an
                            // abandoned mutex counts as acquired.
                            try { locked = gameMutex.WaitOne(0); }
                            catch (AbandonedMutexException) { locked = true; }
                            if (!locked) throw new IOException("Close the game before applying the update.");
                            AssertGamesNotRunning(root);
                            Version installed = Installation.VersionAt(root);
                            // With installed 1.2, build 1.3 and target 1.3, logicalCurrent is 1.3
                            // and retry is true.
                            Version logicalCurrent = installed > BuildVersion ? installed : BuildVersion;
                            bool retry = installed < BuildVersion && targetVersion == BuildVersion;
                            // Holding the staged installer open with read-only sharing keeps it
                            // from being written or deleted between verification and execution.
                            using (FileStream stagedLock = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                                UpdateApplyPlan verified = LauncherUpdates.VerifyForApply(
                                    installerPath, targetVersion.ToString(), LocalJson.Text(plan, "sha256", ""),
                                    Convert.ToInt64(plan["bytes"], CultureInfo.InvariantCulture), logicalCurrent, root, retry);
                                Installation.AssertSafeForGameUpdate(root, verified.Version);
                                // The game mutex is released before the installer starts; clearing
                                // locked stops the finally block from releasing it twice.
                                gameMutex.ReleaseMutex();
                                locked = false;
                                using (Process installer = Process.Start(new ProcessStartInfo(verified.InstallerPath, verified.InstallArguments) {
                                    UseShellExecute = false, WorkingDirectory = updates })) {
                                    installer.WaitForExit();
                                    if (installer.ExitCode != 0) throw new IOException("The installer did not complete. Your previous files were kept by the installer.");
                                }
                            }
                            // A zero exit code is not enough; the installed version must reach the
                            // target.
                            if (Installation.VersionAt(root) < targetVersion)
                                throw new IOException("The installer finished without updating the game version. Check the installation folder.");
                            LocalJson.Save(stateFile, new Dictionary<string, object> {
                                { "state", "installed" }, { "version", targetVersion.ToString() }, { "finished", DateTime.UtcNow.ToString("o") }
                            });
                        } finally { if (locked) gameMutex.ReleaseMutex(); }
                    }
                    // The new launcher is started but not awaited.
                    string newLauncher = Path.Combine(root, "ForeverLauncher.exe");
                    if (File.Exists(newLauncher)) Process.Start(new ProcessStartInfo(newLauncher) { UseShellExecute = false, WorkingDirectory = root });
                    return 0;
                }
            } catch (Exception ex) {
                // Recording failure is best effort; an error while writing is ignored.
                try {
                    LocalJson.Save(stateFile, new Dictionary<string, object> {
                        { "state", "failed" }, { "message", LauncherController.SafeError(ex) }, { "finished", DateTime.UtcNow.ToString("o") }
                    });
                } catch { }
                try { if (recoveryReady && recoveryPath != null && File.Exists(recoveryPath)) Process.Start(new ProcessStartInfo(recoveryPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(recoveryPath) }); }
                catch { }
                return 1;
            }
        }

        /// <summary>
        /// Takes the named update mutex without waiting, counting an abandoned one as owned and
        /// throwing if another process holds it; Dispose releases only what was acquired, then
        /// disposes the handle.
        /// </summary>
        private sealed class UpdateLease : IDisposable {
            private readonly Mutex mutex;
            private bool owned;
            public UpdateLease() {
                mutex = new Mutex(false, "Local\\EvnoZo.Nations.Update");
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) { mutex.Dispose(); throw new IOException("Another update is already running."); }
            }
            public void Dispose() { if (owned) { owned = false; mutex.ReleaseMutex(); } mutex.Dispose(); }
        }

        /// <summary>
        /// Throws IOException when any process name matches the list, ignoring case; errors from
        /// reading a single process are swallowed, and every Process object is disposed.
        /// </summary>
        public static void AssertGamesNotRunning(string root) {
            HashSet<string> blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "TmForever", "TmForever-Classic", "TmForever-Stats-v12", "TmForever-Classic-Stats-v12",
                "TmForeverLauncher"
            };
            foreach (Process p in Process.GetProcesses()) {
                using (p) {
                    try { if (blocked.Contains(p.ProcessName)) throw new IOException("Close all game windows before starting another game, opening its configurator or installing updates."); }
                    catch (Win32Exception) { }
                    catch (InvalidOperationException) { }
                    catch (NotSupportedException) { }
                }
            }
        }
    }
}
