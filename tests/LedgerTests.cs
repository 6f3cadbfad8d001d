using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class LedgerTests {
    private static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "pet-settings.json");

    /// <summary>
    /// Loads a pet-settings.json with the given value, no remainders and no watching, as a start of the
    /// program does, and gives the time the ledger stands at. Run on the UI thread, so the pet's timers
    /// wait.
    /// </summary>
    private static DateTime Fresh(int activity) {
        long now = DateTime.UtcNow.Ticks;
        File.WriteAllText(Settings, new JavaScriptSerializer().Serialize(new { activityValue = activity, workStudy = false, watchingRemainder = 0, awayRemainder = 0, watching = false, lastWatchHeartbeatUtcTicks = 0, lastUpdateUtcTicks = now, lastSeenUtcTicks = now, adoptedAtUtcTicks = now }));
        Reload();
        return DateTime.UtcNow;
    }

    private static void Reload() { typeof(PetPreferences).TypeInitializer.Invoke(null, null); }

    private static void Watch(DateTime start, int fromSeconds, int toSeconds) {
        for (int s = fromSeconds; s <= toSeconds; s += 30) PetPreferences.ReportWatching(true, start.AddSeconds(s));
    }

    [Fact]
    public void WatchingEarnsAndBeingAwayCosts() {
        Ui.Do(() => {
            DateTime t = Fresh(100);
            Watch(t, 0, 600);
            Assert.Equal(102, PetPreferences.ActivityValue);
            PetPreferences.ReportWatching(false, t.AddSeconds(600));
            PetPreferences.AdvanceTo(t.AddSeconds(600 + 7200));
            Assert.Equal(98, PetPreferences.ActivityValue);
        });
    }

    [Fact]
    public void WatchCreditEndsFortyFiveSecondsAfterTheLastHeartbeat() {
        Ui.Do(() => {
            DateTime t = Fresh(100);
            // Heartbeats up to 240 s credit until 285 s: short of 300 however late the next update is.
            Watch(t, 0, 240);
            PetPreferences.AdvanceTo(t.AddSeconds(400));
            Assert.Equal(100, PetPreferences.ActivityValue);
            Assert.Contains("未观看", PetPreferences.StatusText);
        });
    }

    [Fact]
    public void ActivityStaysWithinZeroAndOneHundredTwenty() {
        Ui.Do(() => {
            DateTime t = Fresh(119);
            Watch(t, 0, 900);
            Assert.Equal(120, PetPreferences.ActivityValue);
            t = Fresh(1);
            PetPreferences.AdvanceTo(t.AddHours(3));
            Assert.Equal(0, PetPreferences.ActivityValue);
        });
    }

    [Fact]
    public void ValuesSurviveASaveAndReload() {
        Ui.Do(() => {
            DateTime t = Fresh(100);
            PetPreferences.WorkStudy = true;
            PetPreferences.SetTimer("重新载入", new DateTime(2025, 1, 1));
            Watch(t, 0, 200);
            Watch(t, 1800, 2100);
            string saved = File.ReadAllText(Settings);
            Fresh(0);
            File.WriteAllText(Settings, saved);
            Reload();
            Assert.Equal(101, PetPreferences.ActivityValue);
            Assert.True(PetPreferences.WorkStudy);
            Assert.Equal("重新载入", PetPreferences.TimerTitleValue);
            // 225 s credited before the gap and 300 s after it leave a remainder of 225 s, which came back.
            Assert.EndsWith("正在观看，75 秒后 +1", PetPreferences.StatusText);
            PetPreferences.WorkStudy = false;
            PetPreferences.Save();
        });
    }
}
