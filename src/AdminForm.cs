/*
 * Lets an admin manage the accounts in UserStore.Users. The constructor builds the list, the
 * action buttons and the add row, then calls Fill, which redraws the list from the live PetUser
 * objects after each successful change. Adding goes through UserStore.Create and shows its
 * InvalidOperationException message in Status. Enabling, role switching and deleting all go
 * through Change. Change edits the PetUser in place, undoes the edit if UserStore.ActiveAdmins
 * drops to zero, and otherwise calls UserStore.Save.
 */
using System;
using System.Windows.Forms;
using PelraLor;

/// <summary>
/// Lists the cached accounts for an admin, adds accounts, and enables, disables, switches the role of
/// or deletes the selected one.
/// </summary>
internal sealed class AdminForm : Form {
    /// <summary>
    /// Each row's Tag holds the PetUser it shows, which Selected reads back; with MultiSelect off
    /// at most one row is selected.
    /// </summary>
    private readonly ListView Accounts = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Width = 640, Height = 240 };
    private readonly TextBox NewEmail = new TextBox { Width = 200 };
    private readonly TextBox NewPassword = new TextBox { Width = 140, UseSystemPasswordChar = true };
    private readonly ComboBox NewRole = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    internal readonly Label Status = new Label { AutoSize = true };

    public AdminForm(PetUser current) {
        Text = "管理用户 · " + current.email;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The column order must match the order of the subitems built in Fill.
        foreach (string column in new[] { "邮箱", "角色", "启用", "云端验证", "创建时间" }) Accounts.Columns.Add(column, 125);
        NewRole.Items.AddRange(new object[] { "user", "admin" });
        NewRole.SelectedIndex = 0;
        FlowLayoutPanel actions = new FlowLayoutPanel { AutoSize = true };
        // Selected is read inside the lambda, so each click acts on the row selected at that
        // moment, not at construction.
        actions.Controls.Add(MakeButton("启用 / 停用", () => ToggleEnabled(Selected)));
        actions.Controls.Add(MakeButton("切换管理员 / 用户", () => ToggleRole(Selected)));
        actions.Controls.Add(MakeButton("删除账号", () => Delete(Selected)));
        FlowLayoutPanel adding = new FlowLayoutPanel { AutoSize = true };
        adding.Controls.AddRange(new Control[] { new Label { Text = "邮箱", AutoSize = true }, NewEmail, new Label { Text = "密码", AutoSize = true }, NewPassword, NewRole });
        // The role box is a DropDownList starting at index 0, so SelectedItem is "user" or
        // "admin".
        adding.Controls.Add(MakeButton("添加账号", () => AddUser(NewEmail.Text, NewPassword.Text, (string)NewRole.SelectedItem)));
        FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        layout.Controls.AddRange(new Control[] { Accounts, actions, adding, Status });
        Controls.Add(layout);
        Fill();
    }

    private static Button MakeButton(string title, Action click) {
        Button button = new Button { Text = title, AutoSize = true };
        button.Click += (s, e) => click();
        return button;
    }

    /// <summary>
    /// Gives null when no row is selected; Change turns that null into a prompt instead of acting.
    /// </summary>
    private PetUser Selected { get { return Accounts.SelectedItems.Count == 0 ? null : (PetUser)Accounts.SelectedItems[0].Tag; } }

    private void Fill() {
        Accounts.Items.Clear();
        foreach (PetUser user in UserStore.Users)
            Accounts.Items.Add(new ListViewItem(new[] { user.email, user.role, user.enabled ? "是" : "否", user.cloud_verified ? "是" : "否", user.created_at }) { Tag = user });
    }

    internal void AddUser(string email, string password, string role) {
        // Only InvalidOperationException is caught, such as the message for an email already
        // registered in another letter case, as the tests expect; the list is refilled only on
        // success.
        try { UserStore.Create(email, password, role); Status.Text = "已添加账号。"; Fill(); }
        catch (InvalidOperationException ex) { Status.Text = ex.Message; }
    }

    internal bool ToggleEnabled(PetUser user) { return Change(user, target => target.enabled = !target.enabled); }
    internal bool ToggleRole(PetUser user) { return Change(user, target => target.role = target.role == "admin" ? "user" : "admin"); }
    /// <summary>
    /// Delete removes the user inside Change, which can put it back at its old index if the removal
    /// would leave no enabled admin.
    /// </summary>
    internal bool Delete(PetUser user) { return Change(user, target => UserStore.Users.Remove(target)); }

    /// <summary>
    /// Applies one change and saves it, unless it leaves no enabled admin: then it is undone and
    /// refused.
    /// </summary>
    private bool Change(PetUser user, Action<PetUser> change) {
        if (user == null) { Status.Text = "请先选择一个账号。"; return false; }
        // The index is taken before the change so that a deleted user can be reinserted where it
        // was.
        int index = UserStore.Users.IndexOf(user);
        string role = user.role;
        bool enabled = user.enabled;
        change(user);
        // For example, with Ui.User as the only enabled admin, ToggleEnabled sets enabled to
        // false, ActiveAdmins gives 0, and the old role and enabled flag are restored before
        // anything is saved.
        if (UserStore.ActiveAdmins() == 0) {
            user.role = role;
            user.enabled = enabled;
            // Only a delete takes the user out of the list; after a toggle the user is still
            // present, so nothing is inserted.
            if (!UserStore.Users.Contains(user)) UserStore.Users.Insert(index, user);
            Status.Text = "至少要保留一个启用的管理员账号。";
            return false;
        }
        // Saving only after the admin check keeps a refused change off disk.
        UserStore.Save();
        Status.Text = "已保存。";
        Fill();
        return true;
    }
}
