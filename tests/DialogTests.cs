/*
 * Drives AdminForm, PetTimerSettingsForm and EdgeBindingWizard inside Ui.Do, and checks their
 * effects on PetPreferences, UserStore and LiveMonitor.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using PelraLor;
using Xunit;

public class DialogTests {
    [Fact]
    public void TimerDialogValuesReachTheTimerLabel() {
        Ui.Do(() => {
            using (PetTimerSettingsForm dialog = new PetTimerSettingsForm()) {
                // Shown is raised once the modal dialog is running, so filling the fields and
                // clicking OK there makes ShowDialog return OK without any user input.
                dialog.Shown += (s, e) => { dialog.TitleBox.Text = "和团团相伴"; dialog.StartPicker.Value = new DateTime(2026, 1, 1, 8, 0, 0); dialog.OkButton.PerformClick(); };
                if (dialog.ShowDialog(Ui.Pet) == DialogResult.OK) PetPreferences.SetTimer(dialog.TimerTitleValue, dialog.StartValue);
            }
        });
        // 08:00 in Beijing is midnight UTC.
        int days = (int)(DateTime.UtcNow - new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays;
        // The label is expected to start with the title, two spaces, the whole number of days,
        // then "天 ".
        Assert.StartsWith("和团团相伴  " + days + "天 ", PetPreferences.TimerLabel);
    }

    [Fact]
    public void AdminFormAddsAccountsAndKeepsAnEnabledAdmin() {
        // Leaves Ui.User as the only account and makes it an admin, so it is the single enabled
        // admin, as the check below confirms.
        UserStore.Users.RemoveAll(x => x != Ui.User);
        Ui.User.role = "admin";
        Ui.Do(() => {
            using (AdminForm admin = new AdminForm(Ui.User)) {
                admin.AddUser("new@example.com", "new-password-1", "user");
                Assert.Equal("user", UserStore.Users.Single(x => x.email == "new@example.com").role);
                // The same address in different letter case is refused, and the message appears in
                // Status.
                admin.AddUser("NEW@example.com", "new-password-1", "user");
                Assert.Equal("这个邮箱已经注册。", admin.Status.Text);
                // Each of these three changes would leave no enabled admin, so Change rolls it
                // back and returns false.
                Assert.False(admin.ToggleEnabled(Ui.User));
                Assert.False(admin.ToggleRole(Ui.User));
                Assert.False(admin.Delete(Ui.User));
                Assert.Equal(1, UserStore.ActiveAdmins());
                Assert.Contains(Ui.User, UserStore.Users);
                // With a second admin the same changes go through.
                PetUser added = UserStore.Users.Single(x => x.email == "new@example.com");
                // Making the added account an admin gives a second enabled admin, so Ui.User can
                // be disabled and then enabled again.
                Assert.True(admin.ToggleRole(added));
                Assert.True(admin.ToggleEnabled(Ui.User));
                Assert.False(Ui.User.enabled);
                Assert.True(admin.ToggleEnabled(Ui.User));
                // The delete is allowed because Ui.User is an enabled admin again.
                Assert.True(admin.Delete(added));
                Assert.DoesNotContain(added, UserStore.Users);
            }
        });
    }

    [Fact]
    public void WizardSwitchTurnsTheMonitorOnAndOff() {
        string config;
        // Starting from disabled makes checking the box a real change, which raises
        // CheckedChanged.
        Ui.Do(() => LiveMonitor.SetEnabled(false));
        // Setting Checked calls LiveMonitor.SetEnabled(true) through the handler; disposing the
        // wizard then removes its status subscription.
        Ui.Do(() => { using (EdgeBindingWizard wizard = new EdgeBindingWizard(Ui.User)) wizard.AutoDetect.Checked = true; });
        Ui.Send("GET", "/config", null, null, out config);
        Assert.Contains("\"enabled\":true", config);
        // The second wizard's box starts checked, which shows that the constructor reads
        // LiveMonitor.Enabled.
        Ui.Do(() => { using (EdgeBindingWizard wizard = new EdgeBindingWizard(Ui.User)) { Assert.True(wizard.AutoDetect.Checked); wizard.AutoDetect.Checked = false; } });
        Ui.Send("GET", "/config", null, null, out config);
        Assert.Contains("\"enabled\":false", config);
    }
}
