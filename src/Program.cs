using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using PelraLor;

internal static class Program {
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The ticket that autostart leaves signs its account in again; otherwise the user signs in,
        // and closing the sign-in form ends the program.
        PetUser user = AutoLoginTicket.Load();
        if (user == null) using (SignInForm signIn = new SignInForm()) {
            if (signIn.ShowDialog() != DialogResult.OK) return;
            user = signIn.SignedIn;
        }
        Application.Run(new PetForm(user));
    }
}

/// <summary>
/// The window icon, read from the embedded resources like the sprite sheet.
/// </summary>
internal static class AppIcon {
    public static readonly Icon Instance = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("PelraLor.app.ico"));
}
