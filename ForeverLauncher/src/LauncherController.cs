/*
 * Connects the launcher window to the game, the online service and the update tools. The form
 * raises named commands, and the controller checks its guard flags and then runs each task. The
 * tasks are starting or configuring the game, saving settings, loading the community view,
 * managing the campaign library and checking, downloading, importing and installing updates; slow
 * work runs in Task.Run and results go back through the form's setters. The busy, runnerActive and
 * gameRunning flags stop overlapping operations. The communityGeneration counter lets newer
 * requests, sign-out or closing invalidate community loads that are still running. Update state
 * passes from CheckUpdates or ImportUpdate through candidate and prepared to InstallUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ForeverLauncher
{
    /// <summary>
    /// WorkerEvent writes fields directly but sends every form call through Ui, so it still works
    /// if the runner raises events off the UI thread.
    /// </summary>
    public sealed class LauncherController
    {
        private readonly LauncherForm form;
        private readonly string binaryRoot;
        private readonly string gameRoot;
        private readonly string state;
        private readonly SettingsStore settings;
        private readonly RunnerClient runner;
        private readonly CommunityService community = new CommunityService();
        private readonly GameSettingsStore gameSettings;
        /// <summary>
        /// Takes a mode name, a request dictionary and an event callback, and completes with the
        /// worker's exit code; Play and Configure read a non-zero value as failure.
        /// </summary>
        private readonly Func<string, Dictionary<string, object>, Action<Dictionary<string, object>>, Task<int>> startGame;
        /// <summary>
        /// Checked before a game-related action starts, and checked again in SaveGameSettings while
        /// the mutexes are held.
        /// </summary>
        private readonly Action assertGameClosed;
        /// <summary>
        /// Session-local named mutex (Local\ prefix). SaveGameSettings takes it with a zero
        /// timeout; failing to get it produces the "close the game and Advanced settings" message.
        /// </summary>
        private readonly string gameSettingsGameMutex = @"Local\EvnoZo.Nations.Game";
        /// <summary>
        /// Second named mutex taken after the first; failing to get it produces the "wait for the
        /// game update" message.
        /// </summary>
        private readonly string gameSettingsUpdateMutex = @"Local\EvnoZo.Nations.Update";
        /// <summary>
        /// True while LoadCommunity is running. It blocks duplicate refreshes and decides whether a
        /// sign-out or close can clear the session at once or must leave that to the running load.
        /// </summary>
        private bool communityRefreshing;
        /// <summary>
        /// Each load captures the value it gets by incrementing this counter. Any later increment
        /// makes that load discard its result and clear the session.
        /// </summary>
        private int communityGeneration;
        /// <summary>
        /// The most recent community load, so PrepareCommunityForPlay can wait for it before
        /// starting its own.
        /// </summary>
        private Task communityRefreshTask;
        private CommunityView communityView = new CommunityView();
        private readonly UpdateView update = new UpdateView();
        /// <summary>
        /// Set by CheckUpdates and read by DownloadUpdate; null means there is no downloadable
        /// candidate.
        /// </summary>
        private UpdateMetadata candidate;
        /// <summary>
        /// Verified installer that InstallUpdate consumes; set by DownloadUpdate or ImportUpdate
        /// and set back to null on any failure.
        /// </summary>
        private PreparedUpdate prepared;
        /// <summary>
        /// Exists only while DownloadUpdate runs; the cancel-update command and window closing
        /// cancel it.
        /// </summary>
        private CancellationTokenSource downloadCancellation;
        private bool busy;
        private bool gameRunning;
        /// <summary>
        /// True from just before the worker starts until Play or Configure finishes. Close
        /// requests, other launches and installs are refused while it is set.
        /// </summary>
        private bool runnerActive;
        private int gamePid;
        /// <summary>
        /// Filled from the worker's "done" event during a run and read by Play after startGame
        /// completes.
        /// </summary>
        private int lastNativeExitCode;
        private string lastWorkerError = "";
        private string lastProgressStatus = "";
        /// <summary>
        /// Set by the game_started event. Play clears the typed password afterwards only if the
        /// game really started.
        /// </summary>
        private bool startedThisAttempt;

        public LauncherController(LauncherForm form, string binaryRoot, string gameRoot, string state)
        {
            // The root and runtime are validated first, so a bad installation throws before any
            // form handler is attached.
            this.form = form; this.binaryRoot = binaryRoot; this.gameRoot = Installation.ValidateRoot(gameRoot); this.state = state;
            Installation.VerifyRuntime(binaryRoot);
            settings = new SettingsStore(gameRoot, state);
            runner = new RunnerClient(binaryRoot, gameRoot, state);
            startGame = runner.Start;
            assertGameClosed = delegate { Program.AssertGamesNotRunning(gameRoot); };
            gameSettings = new GameSettingsStore(gameRoot, state, binaryRoot);
            // Handlers are attached before the form is filled, so later setter calls cannot miss
            // command wiring.
            form.Command += Command;
            form.FormClosing += Closing;
            form.ApplySettings(settings.Read());
            Dictionary<string, object> remembered = settings.Remembered();
            // A remembered sign-in fills login, password and the remember box; otherwise only the
            // last used login is pre-filled.
            form.SetLogin(remembered == null ? new LoginView { Login = LocalJson.Text(settings.Read(), "lastLogin", "") } :
                new LoginView { Login = LocalJson.Text(remembered, "login", ""), Password = LocalJson.Text(remembered, "password", ""), Remember = true });
            // After the form has the password, the entry is blanked in the dictionary returned by
            // Remembered.
            if (remembered != null) remembered["password"] = null;
            // The same installed version is also stored in the update view below, which
            // CheckUpdates compares against.
            form.SetInstalledVersion("Launcher " + Program.BuildVersion + " · Game " + Installation.VersionAt(gameRoot));
            update.InstalledVersion = Installation.VersionAt(gameRoot).ToString();
            form.SetUpdates(update);
            // May replace the update status with the result of the last update run before the view
            // is shown.
            ReadUpdateResult();
            RefreshLibrary();
            // A null status flag is the neutral state; ProbeService sets true on success and null
            // again on failure.
            form.SetServiceStatus("Online service not checked", null);
            // Network and disk probes wait until the window is visible. They run in order so the
            // settings reload's busy state is finished before the service calls start. The handler
            // is async void, so a failed reload is reported here and the service calls still run.
            form.Shown += async delegate
            {
                try { await ReloadGameSettings(); } catch (Exception error) { Status(SafeError(error), true); }
                await ProbeService();
                await RefreshCommunity();
            };
        }

        /// <summary>
        /// Runs an action on the UI thread. On a disposed form the action is dropped, and a
        /// BeginInvoke that fails during shutdown is ignored. BeginInvoke queues the action and
        /// does not wait for it.
        /// </summary>
        private void Ui(Action action)
        {
            if (form.IsDisposed) return;
            if (form.InvokeRequired)
            {
                try { form.BeginInvoke(action); } catch (InvalidOperationException) { }
            } else action();
        }

        /// <summary>
        /// Keeps the field that Command checks and the form's controls in the same state.
        /// </summary>
        private void SetBusy(bool value) { busy = value; form.SetBusy(value); }
        private void Status(string message, bool error = false) { form.SetStatus(message, error); }

        /// <summary>
        /// Closing is refused and the window minimized while a game or configurator run is active,
        /// because Play's cleanup and result handling still need the controller.
        /// </summary>
        private void Closing(object sender, FormClosingEventArgs args)
        {
            if (runnerActive)
            {
                args.Cancel = true;
                form.WindowState = FormWindowState.Minimized;
                Status("Launcher stays open while the game is starting or running.");
                return;
            }
            // Stops a running download so its worker does not keep writing after the form is gone.
            if (downloadCancellation != null) downloadCancellation.Cancel();
            // Invalidates any running community load; that load clears the session itself when it
            // sees the changed generation.
            Interlocked.Increment(ref communityGeneration);
            // The session is cleared here only when no load is running, so the Refresh call in
            // progress does not lose its session.
            if (!communityRefreshing) community.ClearSession();
        }

        /// <summary>
        /// Runs as an async void event handler, so every exception is caught here and shown as
        /// status. Otherwise it would escape to the UI thread.
        /// </summary>
        private async void Command(string name, Dictionary<string, object> data)
        {
            try
            {
                // Handled before the busy check because DownloadUpdate keeps busy set the whole
                // time cancellation is possible.
                if (name == "cancel-update") { if (downloadCancellation != null) downloadCancellation.Cancel(); return; }
                // Any other command is ignored while an operation runs; names that are not listed
                // do nothing.
                if (busy) return;
                switch (name)
                {
                    case "play-online": await Play(true, data); break;
                    case "play-offline": await Play(false, data); break;
                    case "save-settings":
                        form.ApplySettings(settings.Write(data));
                        Status("Settings saved. They apply the next time you play.");
                        break;
                    case "save-game-settings":
                        await SaveGameSettings(data, false);
                        break;
                    case "reset-game-settings":
                        await SaveGameSettings(data, true);
                        break;
                    case "reload-game-settings":
                        await ReloadGameSettings();
                        break;
                    case "reset-settings":
                        Dictionary<string, object> defaults = SettingsStore.Defaults();
                        // lastLogin is removed from the defaults, so the reset does not supply a
                        // value for it.
                        defaults.Remove("lastLogin");
                        form.ApplySettings(settings.Write(defaults));
                        Status("Default settings restored.");
                        break;
                    case "forget-login":
                        settings.Forget();
                        // Same invalidate-then-maybe-clear order as in Closing, so the old
                        // credentials are not reused by a load still running.
                        Interlocked.Increment(ref communityGeneration);
                        if (!communityRefreshing) community.ClearSession();
                        // If a load is still running, the view shows loading until that load
                        // finishes and finds its generation stale.
                        communityView = new CommunityView
                        {
                            IsLoading = communityRefreshing,
                            Status = communityRefreshing ? "Sign-in removed. Finishing the previous request…" : "Sign in and refresh to load your community."
                        };
                        form.SetCommunityView(communityView);
                        form.ClearPassword();
                        form.SetLogin(new LoginView { Login = LocalJson.Text(settings.Read(), "lastLogin", "") });
                        Status("Saved sign-in removed.");
                        break;
                    case "refresh-community": await RefreshCommunity(); break;
                    case "join-server": await JoinServer(LocalJson.Text(data, "login", "")); break;
                    case "check-updates": await CheckUpdates(); break;
                    case "download-update": await DownloadUpdate(); break;
                    case "install-update": InstallUpdate(); break;
                    case "import-update": await ImportUpdate(); break;
                    case "refresh-library": RefreshLibrary(); break;
                    case "import-campaign": await ImportCampaign(); break;
                    case "verify-files": await VerifyFiles(); break;
                    case "export-diagnostics": ExportDiagnostics(); break;
                    case "configure-game": await Configure(); break;
                    // The profile directory is created first so Explorer opens an existing folder;
                    // Quote wraps the path as a single argument.
                    case "open-profiles": Directory.CreateDirectory(state); Process.Start(new ProcessStartInfo("explorer.exe", LocalJson.Quote(state)) { UseShellExecute = true }); break;
                    case "website": OpenWebsite("https://community-hub.example/"); break;
                    case "recover-account": OpenWebsite("https://community-hub.example/#forgot-password"); break;
                }
            }
            catch (OperationCanceledException) { Status("Operation cancelled."); }
            catch (Exception error) { Status(SafeError(error), true); }
        }

        /// <summary>
        /// Shows a message only for the listed exception types, and only when it is 300 characters
        /// or fewer. A 120-character IOException message is shown as is; every other exception type
        /// gets the generic text.
        /// </summary>
        public static string SafeError(Exception error)
        {
            if (error is IOException || error is InvalidDataException || error is ArgumentException || error is UpdateException || error is CryptographicException)
                return error.Message.Length > 300 ? "The operation could not be completed." : error.Message;
            return "The operation could not be completed. Check files or export diagnostics from Support.";
        }

        private static void OpenWebsite(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        /// <summary>
        /// Does nothing while the game or configurator runs; Play and Configure call it again once
        /// their flags are cleared.
        /// </summary>
        private async Task ReloadGameSettings()
        {
            if (gameRunning || runnerActive) return;
            SetBusy(true);
            try
            {
                // The settings files are read on a pool thread. The form may close during the
                // await, so it is checked for disposal afterwards.
                GameSettingsView current = await Task.Run(() => gameSettings.Read());
                if (!form.IsDisposed) form.SetGameSettings(current);
            }
            finally { if (!form.IsDisposed) SetBusy(false); }
        }

        private async Task SaveGameSettings(Dictionary<string, object> data, bool reset)
        {
            // Settings cannot be saved while the launcher itself has a game or configurator run
            // active.
            if (gameRunning || runnerActive) throw new InvalidDataException("Close the game and Advanced settings before saving game settings.");
            Installation.AssertCompleteForPlay(gameRoot);
            assertGameClosed();
            object submitted;
            // A "changes" value that is not a dictionary is treated as missing.
            Dictionary<string, object> changes = data.TryGetValue("changes", out submitted) ? submitted as Dictionary<string, object> : null;
            // A reset needs no submitted changes; a normal save does.
            if (changes == null && !reset) throw new InvalidDataException("Reload game settings before saving.");
            SetBusy(true);
            try
            {
                GameSettingsView saved = await Task.Run(delegate
                {
                    // Both mutexes are acquired and released inside the same delegate because a
                    // Mutex must be released on the thread that owns it.
                    using (Mutex game = new Mutex(false, gameSettingsGameMutex))
                    using (Mutex update = new Mutex(false, gameSettingsUpdateMutex))
                    {
                        bool ownsGame = false, ownsUpdate = false;
                        try
                        {
                            // A zero timeout tests without waiting. AbandonedMutexException means
                            // the previous holder ended without releasing it, and ownership still
                            // passes to this thread.
                            try { ownsGame = game.WaitOne(0); } catch (AbandonedMutexException) { ownsGame = true; }
                            if (!ownsGame) throw new InvalidDataException("Close the game and Advanced settings before saving game settings.");
                            try { ownsUpdate = update.WaitOne(0); } catch (AbandonedMutexException) { ownsUpdate = true; }
                            if (!ownsUpdate) throw new InvalidDataException("Wait for the game update to finish before saving settings.");
                            // Running processes are checked again while both mutexes are held,
                            // which narrows the window for a game start between the first check
                            // and the write.
                            assertGameClosed();
                            // A normal save passes the client's expected hash with the changes; a
                            // reset ignores both.
                            return reset ? gameSettings.ResetDefaults() : gameSettings.Save(LocalJson.Text(data, "expected_sha256", ""), changes);
                        }
                        finally
                        {
                            // Release happens in reverse order of acquisition and only for mutexes
                            // actually obtained.
                            if (ownsUpdate) update.ReleaseMutex();
                            if (ownsGame) game.ReleaseMutex();
                        }
                    }
                });
                form.SetGameSettings(saved);
                Status(reset ? "Default game settings restored. Previous files were backed up." : "Game settings saved. They apply to your next online or offline game.");
            }
            finally { SetBusy(false); }
        }

        private async Task ProbeService()
        {
            bool available = await Task.Run(delegate
            {
                try
                {
                    // ServicePointManager settings are process-wide, so this sets TLS 1.2 for all
                    // later WebRequest calls too.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://community-hub.example/health");
                    // Redirects are not followed, so any 3xx answer fails the status check below.
                    request.AllowAutoRedirect = false;
                    request.Timeout = 8000;
                    request.ReadWriteTimeout = 8000;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        // One character more than the limit is read. If all 65537 are filled, the
                        // body is longer than 65536 and is rejected without being parsed.
                        char[] buffer = new char[65537];
                        int length = reader.ReadBlock(buffer, 0, buffer.Length);
                        if (response.StatusCode != HttpStatusCode.OK || length > 65536) return false;
                        Dictionary<string, object> health = LocalJson.Parse(new string(buffer, 0, length));
                        object portal;
                        // Only a boolean true under "portal" counts as available; a missing key, a
                        // string "true" or any exception gives false.
                        return health.TryGetValue("portal", out portal) && portal is bool && (bool)portal;
                    }
                }
                catch { return false; }
            });
            form.SetServiceStatus(available ? "Online service available" : "Service check failed · Retry from Servers or Profile", available ? true : (bool?)null);
        }

        /// <summary>
        /// Returns a completed task when a load is already running or no login is entered, so
        /// awaiting callers continue at once.
        /// </summary>
        private Task RefreshCommunity()
        {
            if (communityRefreshing) return Task.FromResult(0);
            LoginView login = form.ReadLogin();
            if (string.IsNullOrEmpty(login.Login)) return Task.FromResult(0);
            string requestLogin = login.Login;
            string secret = login.Password;
            // The remembered password is used only when the remember box is ticked and the saved
            // login matches the typed one exactly.
            if (string.IsNullOrEmpty(secret) && login.Remember)
            {
                Dictionary<string, object> remembered = settings.Remembered();
                if (remembered != null && LocalJson.Text(remembered, "login", "") == requestLogin) secret = LocalJson.Text(remembered, "password", "");
                if (remembered != null) remembered["password"] = null;
            }
            // The password reference is dropped from the view object read from the form before the
            // load starts.
            login.Password = null;
            communityRefreshTask = LoadCommunity(requestLogin, secret, true);
            secret = null;
            return communityRefreshTask;
        }

        private async Task PrepareCommunityForPlay(string login, string secret)
        {
            // The pending load is captured before the bump, because the bump makes that load
            // discard its result.
            Task pending = communityRefreshTask;
            Interlocked.Increment(ref communityGeneration);
            // Waiting for the old load keeps its finally from setting communityRefreshing false
            // while the new load runs; its errors do not matter here.
            if (pending != null && !pending.IsCompleted) { try { await pending; } catch { } }
            // checkCurrentLogin is false because the login comes from the play request and may
            // differ from what the form shows later.
            communityRefreshTask = LoadCommunity(login, secret, false);
            secret = null;
            await communityRefreshTask;
        }

        private async Task LoadCommunity(string requestLogin, string secret, bool checkCurrentLogin)
        {
            // The load takes a fresh generation for itself, invalidating any earlier load that is
            // still running.
            int generation = Interlocked.Increment(ref communityGeneration);
            communityRefreshing = true;
            communityView = new CommunityView { IsLoading = true, Status = "Loading your profile and servers…" };
            form.SetCommunityView(communityView);
            try
            {
                string requestSecret = secret;
                secret = null;
                CommunityView view = await Task.Run(delegate
                {
                    try { return community.Refresh(requestLogin, requestSecret); }
                    finally
                    {
                        requestSecret = null;
                        // Runs on the worker after Refresh returns or throws. If the generation
                        // moved during the call, the session it created is cleared before the UI
                        // thread sees the result.
                        if (Volatile.Read(ref communityGeneration) != generation) community.ClearSession();
                    }
                });
                if (form.IsDisposed || form.Disposing) return;
                // A result is discarded when a newer request, sign-out or close happened, or when
                // the login box changed. Example: a refresh started for "alice" while the box now
                // reads "bob" gives an empty view and a cleared session.
                if (generation != Volatile.Read(ref communityGeneration) || (checkCurrentLogin && form.ReadLogin().Login != requestLogin))
                {
                    community.ClearSession();
                    communityView = new CommunityView();
                }
                else
                {
                    communityView = view;
                }
                form.SetCommunityView(communityView);
                // A loaded profile confirms the service works, which can replace an earlier failed
                // probe status.
                if (!communityView.IsError && communityView.Profile != null) form.SetServiceStatus("Online service available", true);
            }
            catch
            {
                community.ClearSession();
                communityView = new CommunityView { IsError = true, Status = "Community data could not be loaded. Refresh to try again." };
                if (!form.IsDisposed && !form.Disposing) form.SetCommunityView(communityView);
            }
            finally
            {
                secret = null;
                // Cleared in every case, or later refreshes and close-time session clearing would
                // stay blocked.
                communityRefreshing = false;
            }
        }

        private async Task JoinServer(string login)
        {
            LoginView credentials = form.ReadLogin();
            // The login must be 3 to 32 characters: the first from a-z, 0-9 or underscore, the
            // rest also allowing dot and hyphen. For example "ab" fails and "a.b" passes. Joining
            // also needs a loaded, non-error view for the login in the form that lists this server
            // as online.
            if (!Regex.IsMatch(login, "^[a-z0-9_][a-z0-9_.-]{2,31}$") || communityView.IsError || communityView.IsLoading || communityView.Profile == null
                || communityView.Profile.Login != credentials.Login || communityView.Servers == null || !communityView.Servers.Any(delegate (ServerCard server) { return server.Login == login && server.Online; }))
                throw new InvalidDataException("Refresh Servers and select an online server.");
            // The password typed in the form is sent; Play falls back to the remembered one when
            // the box is ticked and the field is empty.
            await Play(true, new Dictionary<string, object> { { "login", credentials.Login }, { "password", credentials.Password }, { "remember", credentials.Remember }, { "join_server", login } });
            credentials.Password = null;
        }

        private async Task Play(bool online, Dictionary<string, object> data)
        {
            // Checked first because busy turns false once the game has started, so this command
            // can arrive during a run.
            if (gameRunning || runnerActive) { Status("The game is already running.", true); return; }
            // Unsaved edits on the game settings page block play; the password in the request is
            // blanked and the user is sent to the Settings page.
            if (form.ReadGameSettings().Count > 0)
            {
                if (data.ContainsKey("password")) data["password"] = null;
                form.SelectPage("Settings");
                Status("Save or reload your game settings before playing.", true);
                return;
            }
            Installation.AssertCompleteForPlay(gameRoot);
            assertGameClosed();
            // Trimmed and lowercased before validation, so " Alice " becomes "alice".
            string login = LocalJson.Text(data, "login", "").Trim().ToLowerInvariant();
            // Offline play falls back to the last login and then to "offline_player"; the second
            // line covers a stored lastLogin that is empty.
            if (!online && string.IsNullOrEmpty(login)) login = LocalJson.Text(settings.Read(), "lastLogin", "offline_player");
            if (!online && string.IsNullOrEmpty(login)) login = "offline_player";
            if (!Regex.IsMatch(login, "^[a-z0-9_][a-z0-9_.-]{2,31}$")) throw new InvalidDataException("Enter a valid player login. Offline play does not need a password.");
            string secret = LocalJson.Text(data, "password", "");
            bool remember = data.TryGetValue("remember", out object value) && value is bool && (bool)value;
            if (online && remember && string.IsNullOrEmpty(secret))
            {
                Dictionary<string, object> saved = settings.Remembered();
                if (saved != null && LocalJson.Text(saved, "login", "") == login) secret = LocalJson.Text(saved, "password", "");
                if (saved != null) saved["password"] = null;
            }
            if (online && string.IsNullOrEmpty(secret)) throw new InvalidDataException("Enter the game password from your account, or choose Play offline.");
            // Online play without remember removes any stored sign-in before starting.
            if (!remember && online) settings.Forget();
            // Only online requests carry the password, remember flag and optional server; an
            // offline request has only the login.
            Dictionary<string, object> request = new Dictionary<string, object> { { "login", login } };
            if (online)
            {
                request["game_password"] = secret; request["remember"] = remember;
                string serverLogin = LocalJson.Text(data, "join_server", "");
                if (!string.IsNullOrEmpty(serverLogin))
                {
                    if (!Regex.IsMatch(serverLogin, "^[a-z0-9_][a-z0-9_.-]{2,31}$")) throw new InvalidDataException("Invalid server login.");
                    request["join_server"] = serverLogin;
                }
            }
            // Results from any earlier run are reset so the status chosen below reflects only this
            // attempt.
            runnerActive = true; lastWorkerError = ""; lastProgressStatus = ""; lastNativeExitCode = 0; startedThisAttempt = false;
            SetBusy(true); Status(online ? "Checking your game sign-in…" : "Preparing your local Solo profile…");
            try
            {
                // The community view is loaded with the same credentials before the worker starts;
                // a failure there does not stop the launch.
                if (online) await PrepareCommunityForPlay(login, secret);
                data["password"] = null; secret = null;
                int code = await startGame(online ? "Online" : "Offline", request, WorkerEvent);
                // Status is chosen by priority: worker error message, worker exit code, game exit
                // code, then the progress result from the "done" event.
                if (!string.IsNullOrEmpty(lastWorkerError)) Status(lastWorkerError, true);
                else if (code != 0) Status("The game worker ended with an error. Check files in Support.", true);
                else if (lastNativeExitCode != 0) Status("The game exited with code " + lastNativeExitCode + ". Existing local files were kept.", true);
                else if (lastProgressStatus == "saved" || lastProgressStatus == "unchanged") Status("Game closed. Your local progress has been saved.");
                else Status("Game closed. No new matching score file was saved; existing progress was kept.");
            }
            finally
            {
                data["password"] = null; secret = null;
                if (request.ContainsKey("game_password")) request["game_password"] = null;
                // Flags are reset in finally so a thrown start still frees the launcher for
                // closing and new launches.
                runnerActive = false; gameRunning = false; gamePid = 0; form.SetGameRunning(false); SetBusy(false);
                // The typed password is kept after a failed attempt so the user can retry without
                // retyping.
                if (startedThisAttempt) form.ClearPassword();
                RefreshLibrary();
            }
            // Runs after finally because ReloadGameSettings returns early while runnerActive is
            // still true.
            await ReloadGameSettings();
        }

        /// <summary>
        /// Handles events from the game worker; form updates go through Ui, while result fields are
        /// written directly and read by Play or Configure once startGame completes.
        /// </summary>
        private void WorkerEvent(Dictionary<string, object> value)
        {
            string type = LocalJson.Text(value, "event", "");
            string message = LocalJson.Text(value, "message", "");
            // Messages longer than 500 characters are replaced by a fixed text before display.
            if (message.Length > 500) message = "The game worker reported an error.";
            if (type == "game_started")
            {
                startedThisAttempt = true;
                object pid;
                // A pid that does not parse leaves gamePid at 0.
                if (value.TryGetValue("pid", out pid)) int.TryParse(Convert.ToString(pid, CultureInfo.InvariantCulture), out gamePid);
                gameRunning = true;
                // Busy is turned off so other pages work while the game runs; runnerActive still
                // blocks launches, installs and closing.
                Ui(delegate { SetBusy(false); form.SetGameRunning(true); Status("Game running. Keep this launcher open to save progress."); form.ClearPassword(); });
            }
            else if (type == "configuration_started") Ui(delegate { Status("Advanced settings open. Changes are saved when you close the configurator."); });
            else if (type == "settings_warning") Ui(delegate { Status(message, true); });
            else if (type == "phase") Ui(delegate { Status(message); });
            else if (type == "error") { lastWorkerError = string.IsNullOrEmpty(message) ? "The game could not start." : message; Ui(delegate { Status(lastWorkerError, true); }); }
            else if (type == "done")
            {
                // Only "saved" and "unchanged" are treated as saved progress by Play.
                lastProgressStatus = LocalJson.Text(value, "progress_status", "");
                object code;
                if (value.TryGetValue("exit_code", out code)) int.TryParse(Convert.ToString(code, CultureInfo.InvariantCulture), out lastNativeExitCode);
            }
        }

        private async Task Configure()
        {
            // Only runnerActive is checked, because the configurator uses the same runner path and
            // flags as a game run.
            if (runnerActive) throw new InvalidDataException("Close the game before opening its configurator.");
            Installation.AssertCompleteForPlay(gameRoot);
            assertGameClosed();
            SetBusy(true); runnerActive = true; lastWorkerError = ""; lastNativeExitCode = 0;
            try
            {
                int code = await startGame("Configure", new Dictionary<string, object>(), WorkerEvent);
                if (!string.IsNullOrEmpty(lastWorkerError)) Status(lastWorkerError, true);
                else if (code != 0 || lastNativeExitCode != 0) Status("The original configurator ended with an error. Check files in Support.", true);
                else Status("Advanced settings closed. Changes apply to online and offline play.");
            }
            finally { runnerActive = false; gameRunning = false; form.SetGameRunning(false); SetBusy(false); }
            // Reloads after the flags are cleared so changes made in the configurator appear on
            // the settings page.
            await ReloadGameSettings();
        }

        /// <summary>
        /// Builds the library list from campaign folders; a folder that cannot be read or parsed is
        /// skipped, but a failure checking the library root itself reaches the caller.
        /// </summary>
        private void RefreshLibrary()
        {
            Dictionary<string, LibraryItem> distinct = new Dictionary<string, LibraryItem>();
            Dictionary<string, long> revisions = new Dictionary<string, long>();
            string root = Path.Combine(state, "CampaignLibrary");
            if (Directory.Exists(root))
            {
                LocalJson.NoLinks(root);
                // At most 1000 folders are examined, limiting the cost of a crowded library
                // directory.
                foreach (string directory in Directory.EnumerateDirectories(root).Take(1000))
                {
                    try
                    {
                        LocalJson.NoLinks(directory);
                        // The folder name must be campaign-<key>-r<revision>, with both numbers
                        // positive and at most 15 digits, so they fit in a long.
                        Match match = Regex.Match(Path.GetFileName(directory), "^campaign-([1-9][0-9]{0,14})-r([1-9][0-9]{0,14})$");
                        if (!match.Success) continue;
                        long revision = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                        string key = match.Groups[1].Value;
                        Dictionary<string, object> manifest = LocalJson.Parse(File.ReadAllText(LocalJson.Child(directory, "library.json")));
                        // A manifest without "files" makes the indexer throw, and the folder is
                        // skipped by the catch below.
                        object[] files = manifest["files"] as object[];
                        // The manifest needs the expected format value and 1 to 50 file entries.
                        if (LocalJson.Text(manifest, "format", "") != "trackmania-campaign-library" || files == null || files.Length < 1 || files.Length > 50) continue;
                        // The highest revision per key wins. For example, campaign-42-r3 and
                        // campaign-42-r7 produce one item from r7 whatever the enumeration order.
                        if (!revisions.ContainsKey(key) || revision > revisions[key])
                        {
                            distinct[key] = new LibraryItem { Key = key, Title = LocalJson.Text(manifest, "title", "Community campaign"), MapCount = files.Length, InstalledAt = Directory.GetLastWriteTime(directory).ToString("d", CultureInfo.CurrentCulture) };
                            revisions[key] = revision;
                        }
                    }
                    catch { }
                }
            }
            // Items are sorted by title before display.
            form.SetLibrary(distinct.Values.OrderBy(delegate (LibraryItem item) { return item.Title; }));
        }

        private async Task ImportCampaign()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "Install a community campaign", Filter = "Community campaign ZIP (*.zip)|*.zip", CheckFileExists = true, Multiselect = false })
            {
                if (dialog.ShowDialog(form) != DialogResult.OK) return;
                SetBusy(true);
                // The library is refreshed only after a successful import; an import error reaches
                // Command's status handling.
                try { Status("Checking and installing campaign maps…"); await runner.ImportCampaign(dialog.FileName); RefreshLibrary(); Status("Campaign installed. It will appear under Play Solo → Browse after the next game start."); }
                finally { SetBusy(false); }
            }
        }

        private async Task VerifyFiles()
        {
            SetBusy(true);
            try
            {
                Status("Verifying installed game files…");
                // Progress arrives on the pool thread and is sent to the status bar through Ui.
                string report = await Task.Run(delegate { return Installation.VerifyFiles(gameRoot, delegate (int percent, string name) { Ui(delegate { Status("Verifying files · " + percent + "%"); }); }); });
                // Launcher runtime files are checked after the game files; if either check throws,
                // no report is shown.
                Installation.VerifyRuntime(binaryRoot);
                form.SetSupportReport(report + "\r\nLauncher files also passed verification.");
                Status("File verification finished.");
            }
            finally { SetBusy(false); }
        }

        private void ExportDiagnostics()
        {
            // Settings and system facts are collected; the run result files add only whitelisted
            // fields.
            Dictionary<string, object> report = new Dictionary<string, object>
            {
                { "launcher_version", Program.BuildVersion.ToString() },
                { "game_version", Installation.VersionAt(gameRoot).ToString() },
                { "settings", settings.Read() },
                { "os_version", Environment.OSVersion.VersionString },
                { "processors", Environment.ProcessorCount },
                { "game_running", gameRunning },
                { "generated_at", DateTime.UtcNow.ToString("o") }
            };
            report["game_processes"] = GameProcessInspector.Inspect();
            string[] results = { "last-launch.json", "last-offline-launch.json", "last-exit.json" };
            foreach (string name in results)
            {
                string path = Path.Combine(state, name);
                if (!File.Exists(path)) continue;
                try
                {
                    Dictionary<string, object> source = LocalJson.Parse(File.ReadAllText(path));
                    Dictionary<string, object> safe = new Dictionary<string, object>();
                    string[] keys = { "launcher_version", "login", "master", "automatic_login", "started", "finished", "exited", "exit_code", "code", "mode" };
                    foreach (string key in keys)
                    {
                        object item;
                        // Only the listed keys with string, bool, int or long values are copied,
                        // so nested or unexpected data in the source files never reaches the
                        // report.
                        if (source.TryGetValue(key, out item) && (item is string || item is bool || item is int || item is long)) safe[key] = item;
                    }
                    report[name] = safe;
                }
                catch { }
            }
            // The file name carries a UTC timestamp to the second, so exports made in different
            // seconds do not overwrite each other.
            string output = Path.Combine(state, "Diagnostics", "launcher-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".json");
            LocalJson.Save(output, report);
            form.SetSupportReport("Safe diagnostic report saved:\r\n" + output + "\r\n\r\nPasswords, tokens, profiles and raw game logs are excluded.");
            Status("Diagnostics exported.");
        }

        /// <summary>
        /// Reports the outcome of the last update run at startup. Any read or parse error is
        /// ignored and the view keeps its defaults.
        /// </summary>
        private void ReadUpdateResult()
        {
            try
            {
                string path = LocalJson.Child(state, "Updates/last-update.json");
                // Files over 64 KiB are not read.
                if (!File.Exists(path) || new FileInfo(path).Length > 65536) return;
                Dictionary<string, object> value = LocalJson.Parse(File.ReadAllText(path));
                string result = LocalJson.Text(value, "state", "");
                if (result == "failed")
                {
                    update.Status = "The last update did not finish.";
                    update.Details = LocalJson.Text(value, "message", "Export diagnostics from Support for details.");
                    // Details longer than 300 characters are replaced with the generic hint.
                    if (update.Details.Length > 300) update.Details = "Export diagnostics from Support for details.";
                    update.IsError = true;
                }
                else if (result == "installed")
                {
                    update.Status = "Update installed successfully.";
                    update.Details = "Installed version: " + LocalJson.Text(value, "version", "");
                }
                form.SetUpdates(update);
            }
            catch { }
        }

        private async Task CheckUpdates()
        {
            // All update state is reset first, so a failed check cannot leave an earlier candidate
            // downloadable or installable.
            candidate = null; prepared = null; update.CanDownload = false; update.CanInstall = false; update.Progress = 0;
            update.AvailableVersion = "Checking…"; SetBusy(true); update.IsBusy = true; update.Status = "Checking for updates…"; update.IsError = false;
            form.SetUpdates(update);
            try
            {
                UpdateCheckResult result = await Task.Run(delegate { return LauncherUpdates.CheckForUpdate(Installation.VersionAt(gameRoot), CancellationToken.None); });
                candidate = result.Metadata; prepared = null;
                update.AvailableVersion = candidate == null ? "Unavailable" : candidate.Version.ToString();
                // Download is offered only for an available result whose version is at least the
                // launcher's own build version.
                update.Status = result.Message; update.CanDownload = result.State == UpdateState.Available && candidate != null && candidate.Version >= Program.BuildVersion; update.CanInstall = false;
                update.Details = "Updates are verified against the community publisher before installation.";
                // A published version older than the launcher is shown but not offered for
                // download.
                if (candidate != null && candidate.Version < Program.BuildVersion) { update.Status = "No compatible update is published for this launcher yet."; update.CanDownload = false; }
                // Unavailable and Rejected results are shown as errors; other states are not.
                update.IsError = result.State == UpdateState.Unavailable || result.State == UpdateState.Rejected;
            }
            finally { update.IsBusy = false; SetBusy(false); form.SetUpdates(update); }
        }

        private async Task DownloadUpdate()
        {
            // Requires a candidate from CheckUpdates that is not older than the launcher.
            if (candidate == null || candidate.Version < Program.BuildVersion) throw new InvalidDataException("Check for a compatible update first.");
            downloadCancellation = new CancellationTokenSource();
            SetBusy(true); update.IsBusy = true; update.CanCancel = true; update.Status = "Downloading update…"; update.IsError = false;
            form.SetUpdates(update);
            try
            {
                prepared = await Task.Run(delegate
                {
                    return LauncherUpdates.DownloadAndVerify(candidate, Path.Combine(state, "Updates"), delegate (UpdateProgress progress)
                    {
                        // Progress callbacks come from the download worker, so view changes are
                        // made on the UI thread.
                        Ui(delegate { update.Progress = progress.Percent; update.Status = "Downloading and verifying update…"; form.SetUpdates(update); });
                    }, downloadCancellation.Token);
                });
                // Install stays disabled if the game started during the download.
                update.Status = "Update downloaded and publisher verified."; update.Details = "Ready to install. Close the game before installing."; update.CanInstall = !gameRunning; update.Progress = 100;
            }
            catch (OperationCanceledException) { prepared = null; update.Status = "Download cancelled."; update.CanInstall = false; }
            catch (Exception error) { prepared = null; update.Status = SafeError(error); update.IsError = true; update.CanInstall = false; }
            finally { downloadCancellation.Dispose(); downloadCancellation = null; update.IsBusy = false; update.CanCancel = false; SetBusy(false); form.SetUpdates(update); }
        }

        private async Task ImportUpdate()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "Import a signed community installer", Filter = "Community installer (*.exe)|*.exe", CheckFileExists = true, Multiselect = false })
            {
                if (dialog.ShowDialog(form) != DialogResult.OK) return;
                candidate = null; prepared = null; update.CanDownload = false; update.CanInstall = false;
                update.AvailableVersion = "Checking local installer…"; update.Details = ""; update.Status = "Verifying the selected installer…"; update.IsError = false; update.Progress = 0;
                SetBusy(true); update.IsBusy = true; form.SetUpdates(update);
                try
                {
                    // The chosen file is verified first; false is passed through unchanged.
                    prepared = await Task.Run(delegate { return LauncherUpdates.ImportLocalInstaller(dialog.FileName, Installation.VersionAt(gameRoot), false); });
                    if (prepared.Metadata.Version < Program.BuildVersion) throw new InvalidDataException("This installer is older than the launcher. It was not installed.");
                    string staging = Path.Combine(state, "Updates"); Directory.CreateDirectory(staging);
                    // The verified file is copied into the update folder under a name built from
                    // its hash, so installing no longer depends on the original location. An
                    // existing copy with the same hash is reused.
                    string stable = Path.Combine(staging, "imported-" + prepared.Metadata.Sha256 + ".exe");
                    if (!File.Exists(stable)) File.Copy(prepared.Path, stable);
                    // The staged copy is verified again so prepared points at a file checked in
                    // its final place.
                    prepared = await Task.Run(delegate { return LauncherUpdates.ImportLocalInstaller(stable, Installation.VersionAt(gameRoot), false); });
                    update.AvailableVersion = prepared.Metadata.Version.ToString();
                    update.Status = "Local installer verified. Ready to install."; update.CanInstall = !gameRunning; update.IsError = false; update.Progress = 100;
                }
                catch (Exception error)
                {
                    prepared = null;
                    update.CanInstall = false;
                    update.Status = SafeError(error);
                    update.IsError = true;
                    // Rethrown after the view is updated so Command also shows the error in the
                    // status bar.
                    throw;
                }
                finally { update.IsBusy = false; SetBusy(false); form.SetUpdates(update); }
            }
        }

        private void InstallUpdate()
        {
            // Refuses without a prepared installer and while any game or configurator run is
            // active.
            if (prepared == null) throw new InvalidDataException("Download or import a verified update first.");
            if (runnerActive || gameRunning) throw new InvalidDataException("Close the game before installing updates.");
            Program.AssertGamesNotRunning(gameRoot);
            Version installed = Installation.VersionAt(gameRoot);
            // The baseline is the newer of the installed game version and the launcher build.
            // Example: installed 1.2, launcher 1.4, prepared 1.4 gives baseline 1.4 and rollback
            // true, because the game is behind the launcher and the installer matches the launcher
            // exactly.
            Version baseline = installed > Program.BuildVersion ? installed : Program.BuildVersion;
            bool rollback = installed < Program.BuildVersion && prepared.Metadata.Version == Program.BuildVersion;
            UpdateApplyPlan plan = LauncherUpdates.VerifyForApply(prepared.Path, prepared.Metadata.Version.ToString(), prepared.Metadata.Sha256, prepared.Metadata.Bytes, baseline, gameRoot, rollback);
            Installation.AssertSafeForGameUpdate(gameRoot, plan.Version);
            string updateRoot = Path.Combine(state, "Updates"); Directory.CreateDirectory(updateRoot);
            // A random name keeps each helper copy unique inside the update folder.
            string helper = Path.Combine(updateRoot, "ApplyUpdate-" + Guid.NewGuid().ToString("N") + ".exe");
            string currentExe = System.Reflection.Assembly.GetEntryAssembly().Location;
            File.Copy(currentExe, helper);
            // The helper must hash the same as the running executable before it is started.
            if (LocalJson.Hash(currentExe) != LocalJson.Hash(helper)) throw new IOException("Update helper verification failed.");
            string planPath = Path.Combine(updateRoot, "apply-" + Guid.NewGuid().ToString("N") + ".json");
            // The plan records this process's id, UTC start time and path together with the
            // installer, its hash and size.
            Process current = Process.GetCurrentProcess();
            LocalJson.Save(planPath, new Dictionary<string, object>
            {
                { "format", "forever-update-plan-v1" }, { "root", gameRoot }, { "installer", prepared.Path },
                { "version", prepared.Metadata.Version.ToString() }, { "sha256", prepared.Metadata.Sha256 }, { "bytes", prepared.Metadata.Bytes },
                { "parent_pid", current.Id }, { "parent_started", current.StartTime.ToUniversalTime().ToString("o") }, { "parent_path", currentExe }
            });
            // The helper starts without a window and gets only the quoted plan path as its
            // argument.
            Process.Start(new ProcessStartInfo(helper, "--apply-update " + LocalJson.Quote(planPath)) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            // Closing goes ahead because runnerActive is false here, which Closing requires before
            // it lets the window close.
            form.Close();
        }
    }
}
