using System;
using System.Collections.Generic;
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
        public static readonly string RepoRoot = FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// BaseDirectory ends in a separator. Without TrimEnd, GetDirectoryName would return the
        /// same directory and the walk would never move up.
        /// </summary>
        private static string FindRepoRoot(string dir) =>
            Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepoRoot(Path.GetDirectoryName(dir.TrimEnd('/', '\\')));

        // Mono can't make the proxy's CA: the client's own code makes it under .NET, as stubs/start does.
        public static void EnsureProxyCa()
        {
            // An existing CA is reused, so only the first run pays for dotnet run.
            if (File.Exists(Path.Combine(AppPaths.UserDataDir, "proxy-ca.pfx"))) return;
            var start = new ProcessStartInfo("dotnet", "run --project \"" + Path.Combine(RepoRoot, "stubs", "ProxyCa") + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                // Waits so the pfx exists before any test uses the proxy.
                process.WaitForExit();
            }
        }

        // Runs the message loop until the condition holds, or fails after the time limit.
        public static void PumpUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // The time limit is checked before each pump, so a condition that never holds
                // fails after timeoutMs.
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "condition not met in time");
                Application.DoEvents();
                Thread.Sleep(10);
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

        // Texts of the message boxes (Mono's MessageBoxForm) that action opens, each closed.
        public static List<string> MessagesOf(Action action)
        {
            var texts = new List<string>();
            WhileTicking(() =>
            {
                // Mono's MessageBoxForm isn't public, so it is matched by type name and its text
                // is read from a private field.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                // No box yet; the next tick checks again.
                if (box == null) return;
                texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.Close();
            }, action);
            return texts;
        }

        // Runs action with a "mono" on PATH that only keeps its arguments: returns them, or null.
        public static string StartedMonoWith(Action action)
        {
            // GetTempFileName creates a file, so the directory takes a ".d" suffix to get a free
            // name.
            string dir = Directory.CreateDirectory(Path.GetTempFileName() + ".d").FullName;
            string mono = dir + "/mono", args = mono + ".args", path = Environment.GetEnvironmentVariable("PATH");
            // Writes to .tmp and then renames, so the poll below never reads a half-written args
            // file.
            File.WriteAllText(mono, "#!/bin/sh\necho \"$@\" > $0.tmp && mv $0.tmp $0.args\n");
            Process.Start("chmod", "+x " + mono).WaitForExit();
            // Prepended with ':' so this mono is found before any real one.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try { action(); } finally { Environment.SetEnvironmentVariable("PATH", path); }
            // The child runs asynchronously: waits up to 50 × 20 ms = 1 s for its args.
            for (int i = 0; i < 50 && !File.Exists(args); i++) Thread.Sleep(20);
            return File.Exists(args) ? File.ReadAllText(args).Trim() : null;
        }

        // Answers the game window's Relogar/Fechar/Cancelar question, if it is open.
        public static bool AnswerCloseDialog(string choice)
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "RelogOrCloseDialog");
            // Single throws if no button has exactly this text.
            dialog?.Controls.OfType<Button>().Single(b => b.Text == choice).PerformClick();
            return dialog != null;
        }

        /// <summary>
        /// Depth-first, each control before its children. The root itself isn't included.
        /// </summary>
        public static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static T Find<T>(Control root) where T : Control => All(root).OfType<T>().FirstOrDefault();

        public static void Click(Control root, string text) =>
            All(root).OfType<Button>().Single(b => b.Text == text).PerformClick();
    }
}
