/*
 * The sign-in dialog Program shows when no autostart ticket applies. It prefills the email and
 * password from RememberedCredentials, and its button runs SignIn. On success, SignedIn holds the
 * account and setting DialogResult closes the modal form. On failure, Message shows the exception
 * text.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using PelraLor;

internal sealed class SignInForm : Form {
    private readonly TextBox Email = new TextBox { Width = 280 };
    private readonly TextBox Password = new TextBox { Width = 280, UseSystemPasswordChar = true };
    private readonly CheckBox Remember = new CheckBox { Text = "记住密码", AutoSize = true };
    private readonly Label Message = new Label { AutoSize = true, MaximumSize = new Size(280, 0), ForeColor = Color.Firebrick };

    /// <summary>
    /// Stays null until a click signs in successfully.
    /// </summary>
    internal PetUser SignedIn { get; private set; }

    public SignInForm() {
        Text = "李李与安安桌宠 · 登录";
        Icon = AppIcon.Instance;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        RememberedCredentials saved = RememberedCredentials.Load();
        // The box is ticked with the saved password so that signing in again keeps it remembered.
        if (saved != null) { Email.Text = saved.email; Password.Text = saved.password; Remember.Checked = true; }
        Button signIn = new Button { Text = "登录", AutoSize = true };
        // A failed sign-in shows its message and keeps the form open.
        signIn.Click += (s, e) => {
            // DialogResult is set only after SignIn returns; assigning it is what closes the modal
            // form.
            try { SignedIn = SignIn(Email.Text, Password.Text, Remember.Checked); DialogResult = DialogResult.OK; }
            catch (Exception ex) { Message.Text = ex.Message; }
        };
        AcceptButton = signIn;
        FlowLayoutPanel layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        layout.Controls.AddRange(new Control[] { new Label { Text = "邮箱", AutoSize = true }, Email, new Label { Text = "密码", AutoSize = true }, Password, Remember, signIn, Message });
        Controls.Add(layout);
    }

    /// <summary>
    /// Signs in with the cloud, which caches the account. Only when the cloud cannot be reached does
    /// the cached account sign in offline.
    /// </summary>
    internal static PetUser SignIn(string email, string password, bool remember) {
        // Validation runs before any network call; whatever it throws reaches Message through the
        // click handler.
        UserStore.Validate(email, password);
        PetUser user;
        // Authenticate turns a 401 or 403 refusal into InvalidOperationException, which is not
        // caught here. A wrong password therefore never falls back to the cached account; only a
        // WebException does.
        try { user = PetCloud.Authenticate(email, password); }
        catch (WebException) {
            user = UserStore.Authenticate(email, password);
            if (user == null) throw new InvalidOperationException("无法连接云端，本机也没有与此邮箱和密码相符的账号。");
        }
        // Saves the email of the returned account together with the password as typed.
        if (remember) RememberedCredentials.Save(user.email, password);
        return user;
    }
}
