using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ForeverLauncher.Tests
{
    /// <summary>
    /// Joins LauncherForm and LauncherController as Program.Main does, on a copy of the sample game
    /// folder (stubs/.generated/Game, made by stubs/prepare.sh) with a state folder of its own, and
    /// runs it from stubs/ so RunnerClient finds the PowerShell stand-in and explorer.exe is on PATH.
    /// </summary>
    public sealed class LauncherHarness : IDisposable
    {
        public static readonly string Repo = FindRepo();
        public static readonly string Stubs = Path.Combine(Repo, "stubs");
        public readonly string Temp, GameRoot, State;
        public LauncherForm Form { get; private set; }
        public LauncherController Controller { get; private set; }

        /// <param name="prepare">Runs before the window is built, given the game root and the state folder.</param>
        public LauncherHarness(Action<string, string> prepare = null, bool show = true)
        {
            Temp = Path.Combine(Path.GetTempPath(), "fl-test-" + Guid.NewGuid().ToString("N"));
            GameRoot = Path.Combine(Temp, "Game"); State = Path.Combine(Temp, "State");
            Directory.CreateDirectory(Temp); Directory.CreateDirectory(State);
            Shell("cp", "-a", Path.Combine(Stubs, ".generated", "Game"), GameRoot);
            Directory.SetCurrentDirectory(Stubs);
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            if (!path.Split(':').Contains(Stubs)) Environment.SetEnvironmentVariable("PATH", Stubs + ":" + path);
            prepare?.Invoke(GameRoot, State);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new LauncherForm(GameRoot);
            Controller = new LauncherController(Form, GameRoot, GameRoot, State);
            if (show) { Form.Show(); WaitFor(() => Text("service-status") != "Online service not checked"); WaitIdle(); }
        }

        private static string FindRepo()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "ForeverLauncher.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>Runs a program and returns its standard output; a non-zero exit fails the test.</summary>
        public static string Shell(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd(); p.WaitForExit();
                Assert.True(p.ExitCode == 0, file + " exited with " + p.ExitCode);
                return output;
            }
        }

        public T Find<T>(string name) where T : Control
        {
            Control[] found = Form.Controls.Find(name, true);
            Assert.True(found.Length == 1, "One control named " + name + " expected, found " + found.Length);
            return (T)found[0];
        }

        public string Text(string name) { return Find<Control>(name).Text; }

        /// <summary>Shows the page that holds the button, then clicks it as a user would.</summary>
        public void Click(string name)
        {
            Button button = Find<Button>(name);
            for (Control c = button; c != null; c = c.Parent)
                if (c.Name.StartsWith("page-", StringComparison.Ordinal)) Form.SelectPage(c.Name.Substring(5));
            Application.DoEvents();
            Assert.True(button.Enabled && button.Visible, name + " is not clickable");
            button.PerformClick();
        }

        /// <summary>Clicks and waits until the launcher is no longer busy.</summary>
        public void Run(string name) { Click(name); WaitIdle(); }

        public bool Idle { get { return Find<Button>("verify-files").Enabled; } }

        public void WaitIdle(int milliseconds = 60000) { Pump(100); WaitFor(() => Idle, milliseconds); Pump(100); }

        public void WaitFor(Func<bool> condition, int milliseconds = 60000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "Timed out; status: " + Text("status"));
                Application.DoEvents(); Thread.Sleep(15);
            }
        }

        public void Pump(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(10); }
        }

        /// <summary>
        /// Answers the next file dialog (Mono's own form): a Timer finds it among the open forms, types
        /// the path into its file-name box and clicks Open.
        /// </summary>
        public void AnswerFileDialog(string file)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible);
                if (dialog == null) return;
                timer.Stop(); timer.Dispose();
                ComboBox name = Descendants(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                name.Text = file;
                Descendants(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == "Open").PerformClick();
            };
            timer.Start();
        }

        /// <summary>
        /// Runs Program.Main in this process, as the exe does from this test's folder, and returns
        /// its exit code with the text of the message box it showed (closed at once).
        /// </summary>
        public static int RunMain(string[] args, out string message)
        {
            string seen = null;
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += delegate
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box == null) return;
                timer.Stop();
                // Mono's message box draws its text itself and keeps it in this field.
                seen = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                box.Close();
            };
            timer.Start();
            try { int code = Program.Main(args); message = seen; return code; }
            finally { timer.Dispose(); }
        }

        private static System.Collections.Generic.IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control c in parent.Controls) { yield return c; foreach (Control d in Descendants(c)) yield return d; }
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) { Form.Close(); Form.Dispose(); }
            Application.DoEvents();
            try { Directory.Delete(Temp, true); } catch (IOException) { }
        }
    }
}
