using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Xunit;

// Windows Forms and the client's static state are shared by the whole process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LegendOnlineClient.Tests
{
    internal static class Ui
    {
        // Runs the message loop until the condition holds, or fails after the time limit.
        public static void PumpUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "condition not met in time");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static readonly string RepoRoot = FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);

        private static string FindRepoRoot(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepoRoot(Path.GetDirectoryName(dir.TrimEnd('/', '\\')));

        // Mono can't make the proxy's CA: the client's own code makes it under .NET, as stubs/start does.
        public static void EnsureProxyCa()
        {
            if (File.Exists(Path.Combine(AppPaths.UserDataDir, "proxy-ca.pfx"))) return;
            var start = new ProcessStartInfo("dotnet", "run --project \"" + Path.Combine(RepoRoot, "stubs", "ProxyCa") + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
            }
        }

        // Runs action while a timer on this thread calls tick, e.g. to answer the dialogs it opens. Under Mono the
        // timer doesn't tick while tick runs: what opens a dialog is posted with BeginInvoke.
        public static void WhileTicking(Action tick, Action action)
        {
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) => tick();
                timer.Start();
                action();
                Application.DoEvents(); // Mono: takes the quit that Application.Exit left queued for the next loop
            }
        }

        // The open message box (Mono's MessageBoxForm), or null.
        public static Form MessageBox() =>
            Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));

        // What a message box says.
        public static string MessageText(Form box) =>
            (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);

        public static T Find<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().Select(c => c as T ?? Find<T>(c)).FirstOrDefault(c => c != null);
    }
}
