/*
 * Builds the start window from static helpers (AddField, AddButton, ServerBox, Choices) that
 * AccountsForm also uses through a static import. It loads the saved settings to preselect quality
 * and wmode. Entering saves those choices, opens the game window in this process with the typed
 * credentials and closes this form. Saved accounts open as a modal dialog over this form. Social
 * login starts another process of this executable, through SelfProcess.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace LegendOnlineClient
{
    // Janela inicial: login da conta e as preferências de renderização do Flash.
    internal sealed class LoginConfigForm : Form
    {
        internal const string Caption = "Launcher Legend Online Versão Premium by:Galnevel";
        /// <summary>
        /// Shared with AccountsForm and SocialLoginBridgeForm, so every window uses the same colors
        /// and caption.
        /// </summary>
        internal static readonly Color Background = Color.FromArgb(18, 18, 18);
        internal static readonly Color Primary = Color.FromArgb(70, 130, 240);
        internal static readonly Color Danger = Color.FromArgb(178, 34, 34);
        internal static readonly Color Neutral = Color.FromArgb(50, 50, 50);

        private readonly TextBox userBox;
        private readonly TextBox passwordBox;
        private readonly ComboBox serverBox;
        private readonly ComboBox qualityBox;
        private readonly ComboBox wmodeBox;
        private readonly AppSettings settings = AppSettings.Load();

        public LoginConfigForm()
        {
            Text = Caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(380, 400);
            BackColor = Background;

            userBox = AddField(this, "Usuário", 20, 20, new TextBox());
            passwordBox = AddField(this, "Senha", 20, 56, new TextBox { UseSystemPasswordChar = true });
            serverBox = AddField(this, "Servidor", 20, 92, ServerBox());
            qualityBox = AddField(this, "Qualidade", 20, 128, Choices(settings.Quality, "low", "medium", "high", "best"));
            wmodeBox = AddField(this, "WMode", 20, 164, Choices(settings.WMode, "window", "direct", "gpu", "opaque", "transparent"));

            AddButton(this, "Entrar", Primary, 20, 210, 340).Click += (s, e) => EnterGame();
            AddButton(this, "Contas salvas", Neutral, 20, 256, 340).Click += (s, e) => ShowAccounts();
            AddButton(this, "Entrar com Facebook", Neutral, 20, 302, 340).Click += (s, e) => StartSocialLogin("facebook");
            AddButton(this, "Entrar com Google", Neutral, 20, 348, 340).Click += (s, e) => StartSocialLogin("google");

            FormClosed += (s, e) =>
            {
                // Closing this form after EnterGame leaves the game window open, so the
                // application exits only when no form remains.
                if (Application.OpenForms.Count == 0)
                {
                    Application.Exit();
                }
            };
        }

        private string ServerId => (serverBox.SelectedItem as ServerCacheEntry)?.Id;

        private void EnterGame()
        {
            string user = userBox.Text.Trim();
            string password = passwordBox.Text;
            if (user.Length == 0 || password.Length == 0)
            {
                MessageBox.Show(this, "Informe o usuário e a senha.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Choice returns null for the empty first item, so saving with that item clears the
            // stored preference.
            settings.Quality = Choice(qualityBox);
            settings.WMode = Choice(wmodeBox);
            settings.Save();
            // The game form is shown before Close, so Application.OpenForms is not empty when the
            // FormClosed handler runs and the program keeps running.
            new CefMainForm((user, password), user, ServerId) { Quality = settings.Quality, WMode = settings.WMode }.Show();
            Close();
        }

        private void ShowAccounts()
        {
            // Both events only close the dialog, which lets ShowDialog return and the using block
            // dispose it.
            using (var accounts = new AccountsForm(false))
            {
                accounts.BackRequested += (s, e) => accounts.Close();
                accounts.GameEntered += (s, e) => accounts.Close();
                accounts.ShowDialog(this);
            }
        }

        private void StartSocialLogin(string provider) =>
            SelfProcess.Start($"--social-login-bridge {provider} {CefMainForm.DefaultGameHost} {ServerId ?? "-"}");

        /// <summary>
        /// Item 0 is the empty entry added by Choices, so it and no selection (-1) both mean no
        /// preference.
        /// </summary>
        private static string Choice(ComboBox box) => box.SelectedIndex > 0 ? (string)box.SelectedItem : null;

        private static ComboBox Choices(string current, params string[] values)
        {
            ComboBox box = NewComboBox();
            box.Items.Add("");
            box.Items.AddRange(values);
            // Item 0 is the empty choice, so positions shift by one: current "high", at index 2 of
            // values, selects item 3, and an unknown or null current gives -1 + 1 = 0, the empty
            // item.
            box.SelectedIndex = Math.Max(0, Array.IndexOf(values, current) + 1);
            return box;
        }

        // Lista de servidores conhecidos; a primeira opção, vazia, deixa o jogo mostrar a lista dele.
        internal static ComboBox ServerBox()
        {
            ComboBox box = NewComboBox();
            // The blank entry is itself a ServerCacheEntry, so every item shows through
            // DisplayMember and SelectedItem casts keep working.
            box.DisplayMember = "Label";
            box.Items.Add(new ServerCacheEntry { Label = "" });
            box.Items.AddRange(ServerListCache.Load().ToArray<object>());
            box.SelectedIndex = 0;
            return box;
        }

        private static ComboBox NewComboBox() => new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(40, 40, 40),
            ForeColor = Color.Gainsboro
        };

        internal static T AddField<T>(Control parent, string caption, int left, int top, T input) where T : Control
        {
            parent.Controls.Add(new Label { Text = caption, ForeColor = Color.Gainsboro, Left = left, Top = top + 3, Width = 90 });
            // The input sits 100 pixels right of its label and is 240 wide, so a field at left 20
            // ends at 360.
            input.SetBounds(left + 100, top, 240, 24);
            if (input is TextBox box)
            {
                box.BorderStyle = BorderStyle.FixedSingle;
                box.BackColor = Color.FromArgb(40, 40, 40);
                box.ForeColor = Color.Gainsboro;
            }
            parent.Controls.Add(input);
            return input;
        }

        internal static Button AddButton(Control parent, string text, Color color, int left, int top, int width)
        {
            var button = new Button
            {
                Text = text,
                Left = left,
                Top = top,
                Width = width,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                ForeColor = Color.White
            };
            button.FlatAppearance.BorderSize = 0;
            parent.Controls.Add(button);
            return button;
        }
    }

    // Inicia este mesmo executável com outros argumentos; sob o Mono, o .exe é aberto pelo mono.
    internal static class SelfProcess
    {
        public static void Start(string arguments)
        {
            // The Mono.Runtime type exists only under Mono; there the executable path is quoted
            // because it becomes part of mono's own argument string.
            if (Type.GetType("Mono.Runtime") != null)
            {
                Process.Start("mono", "\"" + Application.ExecutablePath + "\" " + arguments);
            }
            else
            {
                Process.Start(Application.ExecutablePath, arguments);
            }
        }
    }
}
