using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the process's environment, working directory and display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MTRTroubleshooter.Tests
{
    /// <summary>
    /// A machine of its own for one test: a working directory (where Windows paths are files),
    /// a Mono registry, an event log and the state of the Windows tools' stand-ins. The process
    /// runs in it until disposed, so the program's children inherit all of it.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public static readonly string Root = FindRoot();
        private readonly string previousDirectory = Environment.CurrentDirectory;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mtr-test-" + Guid.NewGuid().ToString("N"));
        public string Registry => Path.Combine(Dir, "registry");
        public string State => Path.Combine(Dir, "state");

        static Sandbox()
        {
            string stubs = Path.Combine(Root, "stubs", "bin");
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public Sandbox()
        {
            Directory.CreateDirectory(Path.Combine(State, "tasks"));
            Environment.SetEnvironmentVariable("WINDOWS_STANDIN_STATE", State);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Dir, "eventlog"));
            Environment.CurrentDirectory = Dir;
        }

        /// <summary>Writes a file by its name in the working directory, such as "C:\mtr\x".</summary>
        public string Write(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        public void StateFile(string name, string text) => File.WriteAllText(Path.Combine(State, name), text);

        /// <summary>Writes string values under an HKLM key in Mono's file layout.</summary>
        public void RegistryValues(string key, params string[] namesAndValues)
        {
            string dir = Path.Combine(Registry, "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            var xml = new StringBuilder("<values>\n");
            for (int i = 0; i < namesAndValues.Length; i += 2)
                xml.AppendFormat("<value name=\"{0}\" type=\"string\">{1}</value>\n", namesAndValues[i], SecurityElement.Escape(namesAndValues[i + 1]));
            File.WriteAllText(Path.Combine(dir, "values.xml"), xml.Append("</values>\n").ToString());
        }

        /// <summary>Runs the built program with mono, as a user does, and returns its exit code and output.</summary>
        public (int ExitCode, string Output) Exe(params string[] args)
        {
#if DEBUG
            const string configuration = "Debug";
#else
            const string configuration = "Release";
#endif
            string exe = Path.Combine(Root, "bin", configuration, "net48", "MTRPortalTroubleshooter.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var p = Process.Start(psi))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "the program did not end");
                return (p.ExitCode, output + error.Result);
            }
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "MTRPortalTroubleshooter.csproj"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>
    /// Drives MainForm as the program opens it, on the one UI thread the tests share, with the
    /// steps run on that thread once the window is shown.
    /// </summary>
    internal static class Ui
    {
        // Mono's Windows Forms posts to the thread that first made a control, so every window
        // opens on that one thread.
        private static readonly Control UiThread = StartUiThread();
        private static Exception uiFailure;

        public static void Window(Action<MainForm> steps, bool afterDiagnostics = true)
        {
            Exception failure = null;
            var closed = new ManualResetEventSlim();
            UiThread.BeginInvoke(new Action(() =>
            {
                var form = new MainForm();
                form.Shown += (s, e) =>
                {
                    try
                    {
                        if (afterDiagnostics) WaitFor(() => Get<object>(form, "currentReport") != null && !Get<BackgroundWorker>(form, "diagWorker").IsBusy);
                        steps(form);
                        // The diagnostics started on Shown end before the window closes.
                        WaitFor(() => !Get<BackgroundWorker>(form, "diagWorker").IsBusy);
                    }
                    catch (Exception ex) { failure = ex; }
                    failure = failure ?? uiFailure;
                    uiFailure = null;
                    form.Close();
                    closed.Set();
                };
                form.Show();
            }));
            Assert.True(closed.Wait(TimeSpan.FromMinutes(2)), "the window did not close");
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static Control StartUiThread()
        {
            Control host = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Application.ThreadException += (s, e) => uiFailure = e.Exception;
                host = new Control();
                host.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return host;
        }

        public static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>Keeps the window's messages flowing until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the window");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static IEnumerable<Control> All(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static Button ButtonIn(Control parent, string text) =>
            All(parent).OfType<Button>().First(b => b.Text.Contains(text) || b.Text.Replace("&", "").Contains(text));

        /// <summary>Selects the tab that holds the control, so that it can be clicked.</summary>
        public static void Show(MainForm form, Control control)
        {
            Control page = control;
            while (!(page is TabPage)) page = page.Parent;
            Get<TabControl>(form, "mainTabs").SelectedTab = (TabPage)page;
            Application.DoEvents();
        }

        /// <summary>
        /// Clicks, then answers the modal dialogs that open, in order, with the given answers;
        /// returns each dialog's message (or title).
        /// </summary>
        public static List<string> Click(Button button, params Action<Form>[] answers)
        {
            var texts = new List<string>();
            var seen = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Visible && !seen.Contains(f));
                if (dialog == null || texts.Count == answers.Length) return;
                seen.Add(dialog);
                var message = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                texts.Add(message != null ? (string)message.GetValue(dialog) : dialog.Text);
                answers[texts.Count - 1](dialog);
            };
            timer.Start();
            button.PerformClick();
            timer.Dispose();
            Assert.Equal(answers.Length, texts.Count);
            return texts;
        }

        public static Action<Form> Press(string buttonText) => dialog => ButtonIn(dialog, buttonText).PerformClick();
    }
}
