/*
 * These tests check signing in against the cloud service and offline from the cached account, and
 * the autostart setting. xUnit creates a new instance for each test, so the constructor starts the
 * cloud before each test and Dispose stops it afterwards. Cloud guards on its Running flag, so a
 * test that stops the cloud early does not make Dispose fail.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using PelraLor;
using Xunit;

public class SignInTests : IDisposable {
    public SignInTests() { Cloud.Start(); }

    public void Dispose() { Cloud.Stop(); }

    [Fact]
    public void CloudSignInCachesTheAccountForOfflineSignIn() {
        PetUser user = SignInForm.SignIn("User@Example.com ", "user-pass-2026", true);
        Assert.Equal("user", user.role);
        Assert.True(user.cloud_verified);
        Assert.Same(user, UserStore.Users.Single(x => x.email == "user@example.com"));
        Assert.Equal("user@example.com", RemoteSession.Load().email);
        Assert.Equal("user-pass-2026", RememberedCredentials.Load().password);
        Assert.Equal("邮箱或密码不正确，云端拒绝了登录。", Assert.Throws<InvalidOperationException>(() => SignInForm.SignIn("user@example.com", "wrong-password", false)).Message);
        // With the cloud stopped, the cached account still signs in and returns the same user
        // object, while a wrong password is still refused.
        Cloud.Stop();
        Assert.Same(user, SignInForm.SignIn("user@example.com", "user-pass-2026", false));
        Assert.Throws<InvalidOperationException>(() => SignInForm.SignIn("user@example.com", "wrong-password", false));
    }

    [Fact]
    public void ValidationMessagesComeBeforeTheCloud() {
        // The cloud is off, so these messages show that the email and length checks run before any
        // cloud call; "short" has only 5 of the 8 characters needed.
        Cloud.Stop();
        Assert.Equal("请输入有效的邮箱地址。", Assert.Throws<InvalidOperationException>(() => SignInForm.SignIn("", "user-pass-2026", false)).Message);
        Assert.Equal("密码至少需要 8 个字符。", Assert.Throws<InvalidOperationException>(() => SignInForm.SignIn("user@example.com", "short", false)).Message);
    }

    [Fact]
    public void AutostartWritesTheRunValueAndTheTicket() {
        // Turning autostart on writes a Run value under the current user and an auto-login ticket
        // that loads as this same user.
        Ui.Do(() => Ui.Pet.ChangeAutostart(true));
        using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.NotNull(run.GetValue("AlteRioDesktopPet"));
        Assert.Same(Ui.User, AutoLoginTicket.Load());
        // A disabled account is not signed in by its ticket.
        Ui.User.enabled = false;
        Assert.Null(AutoLoginTicket.Load());
        Ui.User.enabled = true;
        // Turning it off clears both the autostart flag and the ticket.
        Ui.Do(() => Ui.Pet.ChangeAutostart(false));
        Assert.False(PetForm.AutostartEnabled);
        Assert.Null(AutoLoginTicket.Load());
    }
}
