/*
 * Integration tests of PetCloud.Sync against a local cloud service started by Cloud.Start, with a
 * session obtained by signing in as the admin in the constructor. Dispose stops the service and
 * deletes the session and remembered-credentials files, so no test leaves a sign-in for the next.
 */
using System;
using System.IO;
using PelraLor;
using Xunit;

public class CloudTests : IDisposable {
    public CloudTests() {
        Cloud.Start();
        // Authenticate saves the RemoteSession that each Sync call loads.
        PetCloud.Authenticate("admin@example.com", "admin-pass-2026");
    }

    public void Dispose() {
        Cloud.Stop();
        RemoteSession.Clear();
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "credentials.dat"));
    }

    [Fact]
    public void UploadLeavesTheLocalDataInTheCloud() {
        PetPreferences.SetTimer("上传到云端", new DateTime(2025, 5, 20, 13, 14, 0));
        // An upload returns this message after the PUT succeeds.
        Assert.Equal("桌宠数据已上传到云端。", PetCloud.Sync(true));
        var stored = Cloud.Stored("admin@example.com");
        Assert.Equal("上传到云端", stored["timerTitle"]);
        Assert.Equal(Ui.CloudValue("adoptedAtUtcTicks"), stored["adoptedAtUtcTicks"]);
        Assert.Equal(Ui.CloudValue("timerStartUtcTicks"), stored["timerStartUtcTicks"]);
    }

    [Fact]
    public void CloudCopyGoesToANewPetOrWhenNewer() {
        // The first Sync(true) uploads the 2024 timer. The local timer then changes, and
        // HadLocalData set to false makes the cloud copy win whatever its timestamp.
        PetPreferences.SetTimer("云端的计时", new DateTime(2024, 2, 3));
        PetCloud.Sync(true);
        PetPreferences.SetTimer("本机的计时", new DateTime(2025, 1, 1));
        PetPreferences.HadLocalData = false;
        Assert.Equal("已从云端恢复桌宠数据。", PetCloud.Sync(false));
        Assert.Equal("云端的计时", PetPreferences.TimerTitleValue);
        Assert.Equal(new DateTime(2024, 2, 3), PetPreferences.TimerStartLocal);
        // An existing pet newer than the cloud keeps its data: uploaded while AutoSync is on, else left.
        PetPreferences.SetTimer("本机的计时", new DateTime(2025, 1, 1));
        // The pet now has local data newer than the cloud's updatedAtUtcTicks, so nothing is
        // imported.
        Assert.Equal("桌宠数据已上传到云端。", PetCloud.Sync(false));
        PetPreferences.SetAutoSync(false);
        Assert.Equal("云端已检查，没有需要同步的数据。", PetCloud.Sync(false));
        // AutoSync is switched back on because PetPreferences is static state shared with the
        // other tests.
        PetPreferences.SetAutoSync(true);
        Assert.Equal("本机的计时", Cloud.Stored("admin@example.com")["timerTitle"]);
    }

    [Fact]
    public void RefusedSessionSignsInAgainWithTheRememberedPassword() {
        // A restarted cloud has forgotten the session.
        Cloud.Stop();
        Cloud.Start();
        // The restarted service rejects the old token with 401, so Sync clears the session. With
        // no remembered credentials, since Dispose deleted them, SignInAgain gives null and the
        // expired message is returned.
        Assert.Equal("云端登录已过期，请重新输入密码。", PetCloud.Sync(true));
        Assert.Null(RemoteSession.Load());
        // With the session file gone and still no credentials, Sync gives the not-connected
        // message before any call.
        Assert.Equal("尚未连接云端账号，请先登录云端。", PetCloud.Sync(true));
        RememberedCredentials.Save("admin@example.com", "admin-pass-2026");
        // Now SignInAgain authenticates with the remembered password and saves a new session, and
        // the upload goes through.
        Assert.Equal("桌宠数据已上传到云端。", PetCloud.Sync(true));
        Assert.NotNull(RemoteSession.Load());
    }

    [Fact]
    public void UnreachableCloudGivesAMessage() {
        Cloud.Stop();
        // With the service stopped, the connection fails with a WebException that is not a
        // refusal, which Sync's outer catch turns into this message.
        Assert.Equal("无法连接云端，桌宠数据先保存在本机。", PetCloud.Sync(true));
    }
}
