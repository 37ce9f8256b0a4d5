using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LegendOnlineClient.Tests
{
    public class AccountsFormTests
    {
        internal static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        internal static void Click(Control root, string text) =>
            All(root).OfType<Button>().Single(b => b.Text == text).PerformClick();

        // Runs action with "mono" on PATH standing for a script that only writes down its arguments;
        // returns them, or null when nothing was started.
        internal static string StartedMonoWith(Action action)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string script = Path.Combine(dir, "mono"), args = script + ".args", path = Environment.GetEnvironmentVariable("PATH");
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.args\"\n");
            Process.Start("chmod", "+x " + script).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try { action(); } finally { Environment.SetEnvironmentVariable("PATH", path); }
            for (var clock = Stopwatch.StartNew(); !File.Exists(args) && clock.ElapsedMilliseconds < 1000;) Thread.Sleep(20);
            string started = File.Exists(args) ? File.ReadAllText(args).Trim() : null;
            Directory.Delete(dir, true);
            return started;
        }

        private static void Register(Form form, string name, string user, string password)
        {
            var boxes = All(form).OfType<TextBox>().ToList();
            (boxes[0].Text, boxes[1].Text, boxes[2].Text) = (name, user, password);
            Click(form, "Cadastrar");
        }

        private static void Select(AccountsForm form, int index, string button)
        {
            Ui.Find<ListBox>(form).SelectedIndex = index;
            Click(form, button);
        }

        [Fact]
        public void RegistersRefusesEmptyFieldsAndRepeatedNamesAndRemoves()
        {
            var messages = new List<string>();
            using (var form = new AccountsForm(false))
            {
                form.Show();
                Ui.WhileTicking(() => { Form box = Ui.MessageBox(); if (box != null) { messages.Add(Ui.MessageText(box)); box.Close(); } }, () =>
                {
                    Register(form, "Principal", "ana", "s1");
                    Register(form, "Reserva", "bia", "s2");
                    Register(form, "Reserva", "carla", "s3");
                    Register(form, "Outra", "", "s4");
                });
                File.AppendAllText("/tmp/h2debug.log", $"thread {Thread.CurrentThread.ManagedThreadId} msgs {messages.Count} store {string.Join(",", AccountStore.Load().Select(p => p.Name))} open {string.Join(",", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name))}\n");
                Assert.Equal(2, messages.Count);
                Assert.Contains("\"Reserva\"", messages[0]);
                Assert.Equal(new[] { "Principal", "Reserva" }, AccountStore.Load().Select(p => p.Name));
                Select(form, 0, "Remover");
            }
            AccountProfile left = AccountStore.Load().Single();
            Assert.Equal(("Reserva", "bia", "s2"), (left.Name, left.Username, left.Password));
            AccountStore.Save(new List<AccountProfile>());
        }

        [Fact]
        public void PickerAddsATabForTheChosenProfile()
        {
            AccountStore.Save(new List<AccountProfile> { new AccountProfile { Name = "Aba", Username = "tab-user", Password = "x" } });
            using (var game = new CefMainForm(("picker-owner", "x")))
            {
                File.AppendAllText("/tmp/h2debug.log", $"picker thread {Thread.CurrentThread.ManagedThreadId} {SynchronizationContext.Current}\n");
                Application.ApplicationExit += (s, e) => File.AppendAllText("/tmp/h2debug.log", "AppExit " + Environment.StackTrace + "\n");
                Application.ThreadExit += (s, e) => File.AppendAllText("/tmp/h2debug.log", "ThreadExit " + Environment.StackTrace + "\n");
                game.Show();
                Label plus = All(game).OfType<Label>().Single(l => l.Text == "+");
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plus, new object[] { EventArgs.Empty });
                AccountsForm picker = Ui.Find<AccountsForm>(game);
                AccountProfile chosen = null;
                picker.ProfileChosenForTab += (s, p) => chosen = p;
                Select(picker, 0, "Abrir");
                Assert.Equal("tab-user", chosen.Username);
                Assert.Null(Ui.Find<AccountsForm>(game));
                Assert.Contains(All(game).OfType<Label>(), l => l.Text == "Aba");
            }
            AccountStore.Save(new List<AccountProfile>());
        }

        [Fact]
        public void OpeningFocusesTheWindowThatHasTheAccountOrStartsItsOwnProcess()
        {
            AccountStore.Save(new List<AccountProfile>
            {
                new AccountProfile { Name = "Aberta", Username = "open-user", Password = "x" },
                new AccountProfile { Name = "Fechada", Username = "closed-user", Password = "x" }
            });
            using (var game = new CefMainForm(("open-user", "x"), "Aberta"))
            using (var form = new AccountsForm(false))
            {
                game.Show();
                form.Show();
                int entered = 0;
                form.GameEntered += (s, e) => entered++;
                Assert.Null(StartedMonoWith(() => Select(form, 0, "Abrir")));
                Assert.Equal(1, entered);
                Assert.EndsWith("--open-account Fechada", StartedMonoWith(() => Select(form, 1, "Abrir")));
                Assert.Equal(2, entered);
            }
            AccountStore.Save(new List<AccountProfile>());
        }
    }
}
