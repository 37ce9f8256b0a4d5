/*
 * Keeps one in-memory list of saved profiles, loaded when the form is built, and uses it as the
 * source for both the list box and the file. Each register or remove edits that list, saves the
 * whole list through AccountStore and rebuilds the list box, so list box positions and profile
 * positions stay aligned. Opening a profile has two paths. With forNewTab it raises
 * ProfileChosenForTab for the caller. Otherwise it focuses an existing game window for the
 * username, or starts this executable again with the profile name, and then raises GameEntered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using static LegendOnlineClient.LoginConfigForm;

namespace LegendOnlineClient
{
    // Contas salvas: cadastrar, remover e abrir. Com forNewTab, escolhe a conta de uma nova aba da janela do jogo.
    internal sealed class AccountsForm : Form
    {
        public event EventHandler BackRequested;
        public event EventHandler GameEntered;
        /// <summary>
        /// Raised instead of GameEntered when the form was built with forNewTab; the two events are
        /// never both raised for one Open.
        /// </summary>
        public event EventHandler<AccountProfile> ProfileChosenForTab;

        private readonly bool forNewTab;
        /// <summary>
        /// Both lists are read once, at construction; files written after this point are not seen
        /// by this form.
        /// </summary>
        private readonly List<AccountProfile> profiles = AccountStore.Load();
        private readonly List<ServerCacheEntry> servers = ServerListCache.Load();
        private readonly ListBox list;
        private readonly TextBox nameBox;
        private readonly TextBox userBox;
        private readonly TextBox passwordBox;
        private readonly ComboBox serverBox;

        public AccountsForm(bool forNewTab)
        {
            this.forNewTab = forNewTab;
            Text = Caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 400);
            BackColor = Background;

            list = new ListBox
            {
                Left = 20,
                Top = 20,
                Width = 240,
                Height = 300,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(40, 40, 40),
                ForeColor = Color.Gainsboro
            };
            Controls.Add(list);
            // Runs before the edit fields exist, which works because RefreshList only uses list,
            // profiles and servers, all set by now.
            RefreshList();

            nameBox = AddField(this, "Nome", 280, 20, new TextBox());
            userBox = AddField(this, "Usuário", 280, 56, new TextBox());
            passwordBox = AddField(this, "Senha", 280, 92, new TextBox { UseSystemPasswordChar = true });
            serverBox = AddField(this, "Servidor", 280, 128, ServerBox());

            AddButton(this, "Cadastrar", Primary, 380, 170, 240).Click += (s, e) => Register();
            AddButton(this, "Abrir", Primary, 20, 340, 115).Click += (s, e) => Open();
            AddButton(this, "Remover", Danger, 145, 340, 115).Click += (s, e) => Remove();
            AddButton(this, "Voltar", Neutral, 500, 340, 120).Click += (s, e) => BackRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Indexes profiles by list box position, which holds because RefreshList adds exactly one
        /// item per profile in the same order; nothing selected (-1) gives null.
        /// </summary>
        private AccountProfile Selected => list.SelectedIndex >= 0 ? profiles[list.SelectedIndex] : null;

        private void RefreshList()
        {
            list.Items.Clear();
            foreach (AccountProfile p in profiles)
            {
                // A profile with a null ServerId, or one missing from the cache, shows only its
                // name; e.g. name "Main" with a cached server labelled "S1" shows "Main — S1".
                string label = servers.FirstOrDefault(s => s.Id != null && s.Id == p.ServerId)?.Label;
                list.Items.Add(label == null ? p.Name : p.Name + " — " + label);
            }
        }

        private void Register()
        {
            string name = nameBox.Text.Trim();
            string user = userBox.Text.Trim();
            // The password is not trimmed, so a password of only spaces is accepted while a name
            // or user of only spaces is rejected.
            if (name.Length == 0 || user.Length == 0 || passwordBox.Text.Length == 0)
            {
                MessageBox.Show(this, "Informe o nome, o usuário e a senha.", Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Names must be unique because Open identifies the account to the new process by name
            // alone; the comparison is case-sensitive, so "Main" and "main" can both exist.
            if (profiles.Any(p => p.Name == name))
            {
                MessageBox.Show(this, "Já existe uma conta salva com o nome \"" + name + "\".", Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            profiles.Add(new AccountProfile
            {
                Name = name,
                Username = user,
                ServerId = (serverBox.SelectedItem as ServerCacheEntry)?.Id,
                Password = passwordBox.Text
            });
            AccountStore.Save(profiles);
            RefreshList();
            // The fields are cleared only after Save returned, so a failing write leaves the typed
            // values in place.
            nameBox.Clear();
            userBox.Clear();
            passwordBox.Clear();
        }

        private void Remove()
        {
            if (Selected == null)
            {
                return;
            }
            // Removing by the list box position is valid because RefreshList keeps both lists in
            // the same order.
            profiles.RemoveAt(list.SelectedIndex);
            AccountStore.Save(profiles);
            RefreshList();
        }

        private void Open()
        {
            AccountProfile profile = Selected;
            if (profile == null)
            {
                return;
            }
            if (forNewTab)
            {
                ProfileChosenForTab?.Invoke(this, profile);
                return;
            }
            // An open game window for this username is brought forward instead of starting a
            // second process; GameEntered is raised either way.
            if (!CefMainForm.TryFocusExistingWindow(profile.Username))
            {
                // The name is quoted so that a name with spaces reaches the new process as one
                // argument.
                SelfProcess.Start("--open-account \"" + profile.Name + "\"");
            }
            GameEntered?.Invoke(this, EventArgs.Empty);
        }
    }
}
