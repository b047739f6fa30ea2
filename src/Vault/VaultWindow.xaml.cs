/*
 * Drives the vault from one window whose three panels mirror VaultSession: no vault created yet,
 * locked, or unlocked. Create, unlock and lock change the session and then redraw through
 * ShowState. Add, edit and delete change VaultSession.Entries in place and then go through
 * Persist. Persist either writes the vault and redraws, or, when the session has meanwhile locked
 * itself, drops the change and shows the unlock panel.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SwyftBrowser.Vault
{
    // Sets the master password, unlocks the vault, and manages the saved logins.
    public partial class VaultWindow : Window
    {
        public VaultWindow()
        {
            InitializeComponent();
            ShowState();
            // Focus only lands on a visible box, so of these two calls the one for the panel on
            // show wins.
            Loaded += (_, _) => { NewPassword.Focus(); MasterPassword.Focus(); };
        }

        // Shows the panel for where the vault stands: not set up, locked, or unlocked.
        private void ShowState()
        {
            bool unlocked = VaultSession.IsUnlocked, exists = VaultService.Exists;
            CreatePanel.Visibility = !exists ? Visibility.Visible : Visibility.Collapsed;
            UnlockPanel.Visibility = exists && !unlocked ? Visibility.Visible : Visibility.Collapsed;
            EntriesPanel.Visibility = unlocked ? Visibility.Visible : Visibility.Collapsed;
            // At most one of the two buttons is default, so Enter presses the button of the panel
            // on show.
            CreateBtn.IsDefault = !exists;
            UnlockBtn.IsDefault = exists && !unlocked;
            Status.Text = "";
            RefreshList();
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            if (NewPassword.Password.Length == 0) { Status.Text = "Choose a master password."; return; }
            if (NewPassword.Password != NewPasswordAgain.Password) { Status.Text = "The two passwords don't match."; return; }
            VaultSession.Create(NewPassword.Password);
            ShowState();
        }

        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            if (!VaultSession.Unlock(MasterPassword.Password))
            {
                MasterPassword.Clear();
                Status.Text = "Wrong master password.";
                return;
            }
            ShowState();
        }

        private void Lock_Click(object sender, RoutedEventArgs e)
        {
            VaultSession.Lock();
            ShowState();
        }

        private void RefreshList()
        {
            // Entries is a plain list changed in place, and assigning the same instance again
            // would not refresh the list, so ItemsSource is cleared first.
            EntryList.ItemsSource = null;
            EntryList.ItemsSource = VaultSession.Entries;
            SiteBox.Clear();
            UrlBox.Clear();
            UserBox.Clear();
            PassBox.Clear();
        }

        private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This also fires when RefreshList empties the selection, and then nothing is copied.
            if (EntryList.SelectedItem is not VaultEntry en) return;
            SiteBox.Text = en.Site;
            UrlBox.Text = en.Url;
            UserBox.Text = en.Username;
            PassBox.Password = en.Password;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            var en = new VaultEntry();
            if (!FillFromForm(en)) return;
            // The entry joins the live list before the write. If the session has timed out,
            // Persist's lock check discards that list with the entry in it.
            VaultSession.Entries.Add(en);
            Persist();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (EntryList.SelectedItem is not VaultEntry en) { Status.Text = "Pick a login to change."; return; }
            if (!FillFromForm(en)) return;
            en.Modified = DateTime.UtcNow;
            Persist();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (EntryList.SelectedItem is not VaultEntry en) { Status.Text = "Pick a login to delete."; return; }
            VaultSession.Entries.Remove(en);
            Persist();
        }

        // Copies the form into an entry. Autofill matches on Url, so with no URL the site stands in for it.
        private bool FillFromForm(VaultEntry en)
        {
            var site = SiteBox.Text.Trim();
            if (site.Length == 0) { Status.Text = "Enter the site."; return false; }
            var url = UrlBox.Text.Trim();
            en.Site = site;
            en.Url = url.Length > 0 ? url : site;
            en.Username = UserBox.Text.Trim();
            en.Password = PassBox.Password;
            return true;
        }

        // After 15 idle minutes the vault has locked itself: the change is dropped and it asks for the master password.
        private void Persist()
        {
            try { VaultSession.Persist(); }
            catch (InvalidOperationException) { ShowState(); Status.Text = "The vault locked itself. Unlock it to make changes."; return; }
            // Touch comes after the write because touching first would reset the idle clock and
            // let a session that had timed out save anyway.
            VaultSession.Touch();
            // ShowState also rebuilds the list and empties the form.
            ShowState();
        }
    }
}
