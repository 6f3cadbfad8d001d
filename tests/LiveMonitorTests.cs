/*
 * These tests send requests to LiveMonitor's loopback service with Ui.Send, as the browser
 * extension would, and check how a report changes the pet's row and the live room URL that the pet
 * opens. Each test first calls Restart, so it starts with monitoring freshly switched back on. Row
 * changes are polled with Ui.WaitFor instead of being read once, and all pet state is read on its
 * UI thread through Ui.Do. The double-click test puts a stubs directory first on PATH and names a
 * log file in an environment variable, then reads back each URL the browser was asked to open.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using PelraLor;
using Xunit;

public class LiveMonitorTests {
    /// <summary>
    /// A live report with a room URL; the tests expect it to move the pet to row 10 and to add its
    /// uid to that URL as the keyword.
    /// </summary>
    private const string PhoneLive = "{\"uid\":\"10000000001\",\"pageReady\":true,\"isLive\":true,\"liveUrl\":\"https://www.xiaohongshu.com/livestream/room1?a=1\"}";
    /// <summary>
    /// The matching offline report, sent at the end of a test to clear the live state.
    /// </summary>
    private const string PhoneOffline = "{\"uid\":\"10000000001\",\"pageReady\":true,\"isLive\":false}";

    /// <summary>
    /// Monitoring is switched off and on again on the pet's UI thread, not from the test thread.
    /// </summary>
    private static void Restart() { Ui.Do(() => { LiveMonitor.SetEnabled(false); LiveMonitor.SetEnabled(true); }); }

    [Fact]
    public void PhoneLiveReportShowsRowTenAndItsRoom() {
        Restart();
        string config;
        // After Restart, the config endpoint reports monitoring as enabled.
        Assert.Equal(200, Ui.Send("GET", "/config", null, null, out config));
        Assert.Contains("\"enabled\":true", config);
        // A chrome-extension origin is accepted; a web origin gets 403 in the refusal test.
        Assert.Equal(200, Ui.Send("POST", "/status", PhoneLive, "chrome-extension://abc"));
        Assert.True(Ui.WaitFor(() => Ui.Do(() => Ui.Pet.CurrentRow) == 10));
        // The room URL already has the query "?a=1", so the uid 10000000001 is appended as
        // "&keyword=10000000001".
        Assert.Equal("https://www.xiaohongshu.com/livestream/room1?a=1&keyword=10000000001", LiveMonitor.ActiveLiveUrl());
        Ui.Send("POST", "/status", PhoneOffline);
    }

    [Fact]
    public void LiveReportOverridesChoiceAndWorkModeUntilItEnds() {
        Restart();
        Ui.Send("POST", "/status", PhoneLive);
        Assert.True(Ui.WaitFor(() => Ui.Do(() => Ui.Pet.CurrentRow) == 10));
        // While a live report is active, neither picking row 3 nor turning work mode on moves the
        // pet off row 10.
        Ui.Do(() => { Ui.Pet.SelectState(3, 0); Ui.Pet.SetWorkStudy(true); });
        Assert.Equal(10, Ui.Do(() => Ui.Pet.CurrentRow));
        Ui.Send("POST", "/status", PhoneOffline);
        // After the broadcast ends, work mode is still on, so the pet shows its work row 13 +
        // mood, for example row 14 at mood 1.
        Assert.True(Ui.WaitFor(() => Ui.Do(() => Ui.Pet.CurrentRow) == 13 + Ui.Pet.ActiveMood));
        Ui.Do(() => Ui.Pet.SetWorkStudy(false));
    }

    [Fact]
    public void WatchStatusFeedsTheLedger() {
        Restart();
        Assert.Equal(200, Ui.Send("POST", "/watch-status", "{\"watching\":true}"));
        Assert.Contains("正在观看", PetPreferences.StatusText);
        Ui.Send("POST", "/watch-status", "{\"watching\":false}");
        Assert.Contains("未观看", PetPreferences.StatusText);
    }

    [Fact]
    public void RefusesForeignOriginsUnknownPathsLargeBodiesAndReportsWhileDisabled() {
        Restart();
        // A web origin gets 403, a GET to /status gets 404, and a uid of 8192 digits makes the
        // body too large and gets 413; none of these sets a row.
        Assert.Equal(403, Ui.Send("POST", "/status", PhoneLive, "https://evil.example"));
        Assert.Equal(404, Ui.Send("GET", "/status"));
        Assert.Equal(413, Ui.Send("POST", "/status", "{\"uid\":\"" + new string('1', 8192) + "\"}"));
        Assert.Equal(0, LiveMonitor.ActiveRow);
        // While monitoring is disabled, a report still gets 200 but sets no row and no room URL.
        Ui.Do(() => LiveMonitor.SetEnabled(false));
        Assert.Equal(200, Ui.Send("POST", "/status", PhoneLive));
        Assert.Equal(0, LiveMonitor.ActiveRow);
        Assert.Equal("", LiveMonitor.ActiveLiveUrl());
    }

    [Fact]
    public void DoubleClickOpensTheLiveRoomInEdgeAndNothingOffSite() {
        string log = Path.Combine(Path.GetTempPath(), "msedge-" + Guid.NewGuid().ToString("N") + ".log");
        // Four levels above the test output directory.
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        Environment.SetEnvironmentVariable("MSEDGE_STANDIN_LOG", log);
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // OnMouseDoubleClick is protected, so it is found on Control by reflection and called on
        // the UI thread with a left double-click at (10, 10).
        MethodInfo doubleClick = typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance);
        Action click = () => Ui.Do(() => doubleClick.Invoke(Ui.Pet, new object[] { new MouseEventArgs(MouseButtons.Left, 2, 10, 10, 0) }));
        Restart();
        Ui.Send("POST", "/status", PhoneLive);
        Assert.True(Ui.WaitFor(() => Ui.Do(() => Ui.Pet.CurrentRow) == 10));
        click();
        // The URL that was opened is the same one that ActiveLiveUrl returned in the first test.
        Assert.True(Ui.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("https://www.xiaohongshu.com/livestream/room1?a=1&keyword=10000000001")));
        // With no report, the computer-game row still opens its own channel's search.
        Ui.Do(() => { LiveMonitor.SetEnabled(false); Ui.Pet.SelectState(11, 0); });
        click();
        // Row 11 opens a search for its own channel, keyword 10000000002.
        Assert.True(Ui.WaitFor(() => File.ReadAllText(log).Contains("search_result?keyword=10000000002")));
        // An off-site host and a plain-http room URL are both refused, so after a one-second wait
        // the log still holds only the two URLs from the double-clicks.
        EdgeMonitorSetup.OpenUrl("https://evil.example/livestream/room1");
        EdgeMonitorSetup.OpenUrl("http://www.xiaohongshu.com/livestream/room1");
        System.Threading.Thread.Sleep(1000);
        Assert.Equal(2, File.ReadAllLines(log).Length);
        Ui.Do(() => Ui.Pet.SelectState(0, 0));
    }
}
