using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace LegendOnlineClient.Tests
{
    public class AccountsFormTests
    {
        private static void Save(params string[] names) =>
            AccountStore.Save(names.Select(n => new AccountProfile { Name = n, Username = n + "-user", Password = "x" }).ToList());

        private static void Select(AccountsForm form, int index, string button)
        {
            Ui.Find<ListBox>(form).SelectedIndex = index;
            Ui.Click(form, button);
        }

        [Fact]
        public void RegisterRefusesEmptyFieldsAndTakenNamesAndRemoveKeepsOthers()
        {
            using (var form = new AccountsForm(false))
            {
                form.Show();
                var boxes = Ui.All(form).OfType<TextBox>().ToList();
                var messages = Ui.MessagesOf(() =>
                {
                    foreach (string[] f in new[] { "Principal ana s1", "Reserva bia s2", "Reserva carla s3", "Outra  s4" }.Select(e => e.Split(' ')))
                    {
                        (boxes[0].Text, boxes[1].Text, boxes[2].Text) = (f[0], f[1], f[2]);
                        Ui.Click(form, "Cadastrar");
                    }
                });
                Assert.Equal(2, messages.Count);
                Assert.Contains("\"Reserva\"", messages[0]);
                Select(form, 0, "Remover");
            }
            AccountProfile left = AccountStore.Load().Single();
            Assert.Equal(("Reserva", "bia", "s2"), (left.Name, left.Username, left.Password));
            Save();
        }

        [Fact]
        public void OpenAddsThePickedTabOrFocusesTheAccountsWindowOrStartsItsProcess()
        {
            Save("Aberta", "Aba", "Fechada");
            using (var game = new CefMainForm(("Aberta-user", "x"), "Aberta"))
            using (var form = new AccountsForm(false))
            {
                game.Show();
                Ui.PumpUntil(() => game.Opacity == 1); // its page starts loading
                typeof(CefMainForm).GetMethod("ShowAddTabPicker", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, null);
                Select(Ui.Find<AccountsForm>(game), 1, "Abrir");
                Assert.Contains(Ui.All(game).OfType<Label>(), l => l.Text == "Aba");

                form.Show();
                int entered = 0;
                form.GameEntered += (s, e) => entered++;
                Assert.Null(Ui.StartedMonoWith(() => Select(form, 0, "Abrir")));
                Assert.Equal(1, entered);
                Assert.EndsWith("--open-account Fechada", Ui.StartedMonoWith(() => Select(form, 2, "Abrir")));
            }
            Save();
        }
    }
}
