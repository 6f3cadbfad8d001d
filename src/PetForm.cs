/*
 * Shows a borderless, always-on-top sprite window whose magenta background is keyed out, and picks
 * animation rows from an activity score, a work/study flag and a live monitor's active row. Three
 * timers drive it: a 480 ms tick advances frames and makes random mood switches, a 15 s tick pulls
 * the activity value from preferences, and a 60 s tick queues a download sync when one is due. A
 * nonzero monitor row overrides the mood and work states, tracked through MonitorOverride. A
 * static helper finds and launches Edge and opens only https links to one host.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;
using PelraLor;

internal sealed class PetForm : Form {
    private static readonly Color TransparentKeyColor = Color.Magenta;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "AlteRioDesktopPet";
    private const string LegacyRunName = "TuantuanDesktopPet";
    private readonly PetUser Current;
    /// <summary>
    /// Each of the 17 rows holds up to 8 frames, and Counts[row] says how many columns that row
    /// really uses. Cells past Counts stay null, so every frame index is taken modulo Counts[Row].
    /// </summary>
    private readonly Image[,] Frames = new Image[17, 8];
    private readonly int[] Counts = {6, 8, 8, 4, 5, 8, 6, 6, 6, 6, 6, 6, 6, 6, 6, 6, 6};
    private readonly Timer Timer = new Timer();
    private readonly Timer ActivityTimer = new Timer();
    private readonly Timer SyncTimer = new Timer();
    /// <summary>
    /// Indexed by the mood from CurrentMood (0 to 3), each entry lists the rows a random mood pick
    /// may use. Mood 3 has only row 12, so no switching happens there. WorkRows[mood] gives the
    /// single work/study row for each mood.
    /// </summary>
    private static readonly int[][] MoodRows = {new[] {1, 2, 3, 4}, new[] {0, 7, 8}, new[] {5, 6}, new[] {12}};
    private static readonly int[] WorkRows = {13, 14, 15, 16};
    private readonly Random MoodRandom = new Random();
    /// <summary>
    /// OneShot counts the ticks left in a timed animation. When it reaches zero, Animate returns to
    /// row 0.
    /// </summary>
    private int Row = 0, Frame = 0, OneShot = 0, Mood, ActivityValue = PetPreferences.ActivityValue;
    private bool WorkStudy = PetPreferences.WorkStudy;
    private bool MonitorOverride;
    private DateTime NextMoodAction = DateTime.MinValue;
    private Point DragStart, FormStart;
    private PetControlPanel CachedPanel;

    public PetForm(PetUser current) {
        Current = current;
        Text = "李李与安安桌宠";
        Icon = AppIcon.Instance;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = TransparentKeyColor;
        TransparencyKey = TransparentKeyColor;
        ClientSize = new Size(192, 208);
        StartPosition = FormStartPosition.Manual;
        // Places the window near the bottom-right of the primary working area with 60 and 40 px
        // margins, clamped to 0 on small screens.
        Location = new Point(Math.Max(0, Screen.PrimaryScreen.WorkingArea.Width - Width - 60), Math.Max(0, Screen.PrimaryScreen.WorkingArea.Height - Height - 40));
        LoadSheet();
        DoubleBuffered = true;
        Timer.Interval = 480; Timer.Tick += (s, e) => Animate(); Timer.Start();
        ActivityTimer.Interval = 15000;
        ActivityTimer.Tick += (s, e) => RefreshActivityFromLedger();
        ActivityTimer.Start();
        SyncTimer.Interval = 60000;
        // Syncs if the app has never synced (LastSyncTicks <= 0) or auto-sync says a sync is due.
        // Passing false means download only, so no password prompt appears.
        SyncTimer.Tick += (s, e) => { if (PetPreferences.LastSyncTicks <= 0 || PetPreferences.ShouldAutoSync(DateTime.UtcNow)) QueueCloudSync(false); };
        SyncTimer.Start();
        ApplyCurrentMode();
        QueueCloudSync(false);
        MouseDown += DragDown;
        MouseMove += DragMove;
        MouseUp += (s, e) => { if (e.Button == MouseButtons.Left) DragStart = Point.Empty; };
        MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) OpenControlPanel(Cursor.Position); };
        MouseDoubleClick += (s, e) => {
            if (e.Button != MouseButtons.Left) return;
            string liveUrl = LiveMonitor.ActiveLiveUrl();
            // With no active live URL, only rows 10 and 11 fall back to a URL for their row. Other
            // rows open nothing.
            if (liveUrl.Length == 0 && (Row == 10 || Row == 11)) liveUrl = LiveMonitor.UrlForRow(Row);
            if (liveUrl.Length > 0) EdgeMonitorSetup.OpenUrl(liveUrl);
        };
        // The cached panel belongs to this form, so it is disposed here along with stopping the
        // timers and the monitor.
        FormClosed += (s, e) => { Timer.Stop(); ActivityTimer.Stop(); SyncTimer.Stop(); LiveMonitor.Stop(); if (CachedPanel != null) CachedPanel.Dispose(); };
        LiveMonitor.Start(this);
        // Builds the panel once, after the first show. BeginInvoke defers this until the handle
        // exists, and later right-clicks reuse the panel.
        Shown += (s, e) => BeginInvoke((Action)(() => { if (!IsDisposed && CachedPanel == null) CachedPanel = new PetControlPanel(this, Current, Row); }));
    }
    /// <summary>
    /// Cuts the embedded sheet into 192x208 cells, with row r, column c at (c*192, r*208). For
    /// example, row 2, column 3 starts at (576, 416).
    /// </summary>
    private void LoadSheet() {
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelraLor.spritesheet.png"))
        using (Bitmap sheet = new Bitmap(resource)) {
            for (int row = 0; row < 17; row++)
                for (int col = 0; col < Counts[row]; col++) {
                    using (Bitmap sourceFrame = new Bitmap(192, 208, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    using (Graphics gfx = Graphics.FromImage(sourceFrame)) {
                        gfx.Clear(Color.Transparent);
                        // SourceCopy copies alpha unblended, so MakeColorKeyFrame sees each
                        // pixel's real alpha.
                        gfx.CompositingMode = CompositingMode.SourceCopy;
                        gfx.DrawImage(sheet, new Rectangle(0, 0, 192, 208), new Rectangle(col * 192, row * 208, 192, 208), GraphicsUnit.Pixel);
                        Frames[row, col] = MakeColorKeyFrame(sourceFrame);
                    }
                }
        }
    }
    /// <summary>
    /// Converts an ARGB frame to 24-bit RGB, because TransparencyKey hides only the exact key
    /// colour. Alpha 95 becomes magenta and alpha 96 keeps its colour, so soft edges become hard.
    /// </summary>
    private static Bitmap MakeColorKeyFrame(Bitmap source) {
        Bitmap opaque = new Bitmap(192, 208, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        Rectangle rect = new Rectangle(0, 0, 192, 208);
        var sourceData = source.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var outputData = opaque.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try {
            // Math.Abs handles bottom-up bitmaps. The buffers span stride*208 bytes, so row
            // padding is copied too.
            int sourceStride = Math.Abs(sourceData.Stride);
            int outputStride = Math.Abs(outputData.Stride);
            byte[] sourceBytes = new byte[sourceStride * 208];
            byte[] outputBytes = new byte[outputStride * 208];
            Marshal.Copy(sourceData.Scan0, sourceBytes, 0, sourceBytes.Length);
            // Mostly transparent pixels become the exact opaque key colour; the sprite colours stay untouched.
            byte keyB = TransparentKeyColor.B, keyG = TransparentKeyColor.G, keyR = TransparentKeyColor.R;
            for (int y = 0; y < 208; y++) {
                int sourceRow = y * sourceStride;
                int outputRow = y * outputStride;
                for (int x = 0; x < 192; x++) {
                    // The source uses 4 bytes per pixel in B,G,R,A order, and the output uses 3
                    // bytes in B,G,R order. For example, x=10 sits at offset 40 in the source row
                    // and 30 in the output row.
                    int sourceIndex = sourceRow + x * 4, outputIndex = outputRow + x * 3;
                    byte alpha = sourceBytes[sourceIndex + 3];
                    if (alpha < 96) {
                        outputBytes[outputIndex] = keyB; outputBytes[outputIndex + 1] = keyG; outputBytes[outputIndex + 2] = keyR;
                    } else {
                        outputBytes[outputIndex] = sourceBytes[sourceIndex];
                        outputBytes[outputIndex + 1] = sourceBytes[sourceIndex + 1];
                        outputBytes[outputIndex + 2] = sourceBytes[sourceIndex + 2];
                    }
                }
            }
            Marshal.Copy(outputBytes, 0, outputData.Scan0, outputBytes.Length);
        } finally {
            // Both bitmaps are unlocked even if a copy throws.
            source.UnlockBits(sourceData);
            opaque.UnlockBits(outputData);
        }
        return opaque;
    }
    private void OpenControlPanel(Point screenPoint) {
        if (CachedPanel == null || CachedPanel.IsDisposed) CachedPanel = new PetControlPanel(this, Current, Row);
        PetControlPanel panel = CachedPanel;
        Rectangle work = Screen.FromPoint(screenPoint).WorkingArea;
        // Keeps the panel inside the working area of the monitor under the cursor. For example,
        // with a right edge of 1920, a panel width of 300 and a cursor x of 1800, x becomes 1620.
        int x = Math.Max(work.Left, Math.Min(screenPoint.X, work.Right - panel.Width));
        int y = Math.Max(work.Top, Math.Min(screenPoint.Y, work.Bottom - panel.Height));
        panel.Location = new Point(x, y);
        panel.ShowDialog(this);
    }
    internal int CurrentRow { get { return Row; } }
    /// <summary>
    /// For a manual choice, an active monitor row replaces the request. Otherwise work/study is
    /// switched off and saved, Mood is refreshed, and the row plays for loops full cycles, where 0
    /// means it stays.
    /// </summary>
    internal void SelectState(int row, int loops) {
        if (LiveMonitor.ActiveRow != 0) SetStateFromMonitor(LiveMonitor.ActiveRow);
        else { WorkStudy = false; PetPreferences.WorkStudy = false; PetPreferences.Save(); Mood = CurrentMood; SetState(row, loops); }
    }
    /// <summary>
    /// Advances the ledger to now. Before a handle exists it only stores the value, and off the UI
    /// thread it reposts itself. It re-applies the mode only on a change in value, mood bucket or
    /// work flag, and never on rows 9 to 11.
    /// </summary>
    internal void RefreshActivityFromLedger() {
        bool valueChanged = PetPreferences.AdvanceTo(DateTime.UtcNow);
        int newActivity = PetPreferences.ActivityValue;
        if (IsDisposed || !IsHandleCreated) { ActivityValue = newActivity; return; }
        if (InvokeRequired) {
            try { BeginInvoke((Action)RefreshActivityFromLedger); } catch { }
            return;
        }
        // Compares the new value's bucket with CurrentMood, which still uses the old value. For
        // example, 72 to 68 moves mood 1 to 2.
        bool moodChanged = CurrentMood != (newActivity >= 90 ? 0 : newActivity >= 70 ? 1 : newActivity >= 50 ? 2 : 3);
        ActivityValue = newActivity;
        bool workChanged = WorkStudy != PetPreferences.WorkStudy;
        WorkStudy = PetPreferences.WorkStudy;
        moodChanged = moodChanged || workChanged;
        if ((valueChanged || moodChanged) && (Row < 9 || Row > 11)) ApplyCurrentMode();
    }
    /// <summary>
    /// An upload with no session and no remembered credentials first prompts for a password and
    /// authenticates on the UI thread. Cancelling or a failed login aborts. The sync then runs on
    /// the thread pool, and only uploads report back through a message box marshalled to the UI.
    /// </summary>
    private void QueueCloudSync(bool upload) {
        if (upload && RemoteSession.Load() == null && RememberedCredentials.Load() == null) {
            string password = Prompt.Show("请输入邮箱密码以连接云端并同步桌宠数据。", "云端账号验证", true);
            if (string.IsNullOrEmpty(password)) return;
            try { PetCloud.Authenticate(Current.email, password); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "云端登录失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        }
        ThreadPool.QueueUserWorkItem(delegate {
            PetCloud.LastSyncMessage = "正在同步…";
            string message = PetCloud.Sync(upload);
            PetCloud.LastSyncMessage = message;
            // The handle check gives BeginInvoke a target, and the catch covers the form closing
            // in between.
            if (upload && IsHandleCreated && !IsDisposed) try {
                BeginInvoke((Action)(() => MessageBox.Show(message, "桌宠数据同步", MessageBoxButtons.OK, MessageBoxIcon.Information)));
            } catch { }
        });
    }
    internal void UploadCloudData() { QueueCloudSync(true); }
    internal void SetAutomaticUpload(bool enabled) { PetPreferences.SetAutoSync(enabled); }
    /// <summary>
    /// Saves only when the flag changes, but always re-applies the mode.
    /// </summary>
    internal void SetWorkStudy(bool enabled) { if (WorkStudy != enabled) { WorkStudy = enabled; PetPreferences.WorkStudy = enabled; PetPreferences.Save(); } ApplyCurrentMode(); }
    internal int ActiveMood { get { return CurrentMood; } }
    internal int CurrentActivity { get { return ActivityValue; } }
    internal bool WorkStudyEnabled { get { return WorkStudy; } }
    /// <summary>
    /// A value of 90 or more gives mood 0, 70 to 89 gives 1, 50 to 69 gives 2, and below 50 gives
    /// 3. For example, 65 gives mood 2.
    /// </summary>
    private int CurrentMood { get { return ActivityValue >= 90 ? 0 : ActivityValue >= 70 ? 1 : ActivityValue >= 50 ? 2 : 3; } }
    internal string CurrentMoodLabel { get { return new[] {"活跃", "平静", "疲惫", "哭哭"}[CurrentMood]; } }
    internal void OpenAccount() { ShowAccount(); }
    internal void OpenAdmin() {
        // Roles other than "admin" get nothing, with no message.
        if (Current.role == "admin") using (AdminForm admin = new AdminForm(Current)) admin.ShowDialog(this);
    }
    internal void ChangeAutostart(bool enabled) { SetAutostart(enabled); }
    internal static bool AutostartEnabled { get { return IsAutostartEnabled(); } }
    /// <summary>
    /// Marshals to the UI thread. Row 0 means the monitor is idle, and mood mode is restored only
    /// if an override was active. A nonzero row switches state unless it is already current with no
    /// one-shot pending, so the repeated calls from Animate don't reset Frame on every tick.
    /// </summary>
    internal void SetStateFromMonitor(int row) {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) {
            try { BeginInvoke((Action<int>)SetStateFromMonitor, row); } catch { }
            return;
        }
        if (row == 0) { if (!MonitorOverride) return; MonitorOverride = false; ApplyCurrentMode(); return; }
        MonitorOverride = true;
        if (Row != row || OneShot != 0) SetState(row, 0);
    }
    private void ApplyCurrentMode() {
        int monitorRow = LiveMonitor.ActiveRow;
        if (monitorRow != 0) { SetStateFromMonitor(monitorRow); return; }
        Mood = CurrentMood;
        OneShot = 0;
        // The next random mood pick comes 8 to 16 seconds later, since Next excludes its upper
        // bound.
        NextMoodAction = DateTime.Now.AddSeconds(MoodRandom.Next(8, 17));
        if (WorkStudy) SetState(WorkRows[Mood]);
        else { int[] rows = MoodRows[Mood]; SetState(rows[MoodRandom.Next(rows.Length)]); if (Row == 12) Frame = MoodRandom.Next(Counts[Row]); }
    }
    /// <summary>
    /// A timed animation lasts loops*Counts[row] ticks. For example, row 1 with loops 2 lasts 16
    /// ticks. The state label is chosen from the row's group.
    /// </summary>
    private void SetState(int row, int loops = 0) { Row = row; Frame = 0; OneShot = loops == 0 ? 0 : loops * Counts[row]; PetPreferences.SetCurrentState(row == 9 ? "直播 · 和安安玩耍" : row == 10 ? "直播 · 手机游戏" : row == 11 ? "直播 · 电脑游戏" : row >= 13 && row <= 16 ? "工作学习 · " + new[] {"活跃", "平静", "疲惫", "哭哭"}[row - 13] : row == 12 ? "哭哭" : row == 5 || row == 6 ? "疲惫" : row >= 1 && row <= 4 ? "活跃" : "平静", DateTime.UtcNow); Invalidate(); }
    private void Animate() {
        int monitorRow = LiveMonitor.ActiveRow;
        // While the monitor is active, frames keep advancing but the one-shot and mood logic are
        // skipped.
        if (monitorRow != 0) { SetStateFromMonitor(monitorRow); Frame = (Frame + 1) % Counts[Row]; Invalidate(); return; }
        // The first tick after the monitor clears restores mood mode.
        if (MonitorOverride) { MonitorOverride = false; ApplyCurrentMode(); }
        Frame = (Frame + 1) % Counts[Row]; Invalidate();
        // A finished one-shot returns to row 0. Mood switches happen only at the start of a cycle
        // (Frame 0), outside work/study and live rows. The do-while forces a row different from
        // the current one when there is more than one candidate.
        if (OneShot > 0 && --OneShot == 0) SetState(0);
        else if (!WorkStudy && (Row < 9 || Row > 11) && Mood >= 0 && OneShot == 0 && Frame == 0 && DateTime.Now >= NextMoodAction) { int[] candidates = MoodRows[Mood]; int next = Row; if (candidates.Length > 1) { do next = candidates[MoodRandom.Next(candidates.Length)]; while (next == Row); } SetState(next); if (next == 12) Frame = MoodRandom.Next(Counts[next]); NextMoodAction = DateTime.Now.AddSeconds(MoodRandom.Next(8, 17)); }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // Copying pixels exactly and unscaled keeps the key colour exact, so TransparencyKey still
        // matches it.
        e.Graphics.CompositingMode = CompositingMode.SourceCopy;
        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImageUnscaled(Frames[Row, Frame], 0, 0);
    }
    private void DragDown(object sender, MouseEventArgs e) {
        // Both points are in screen coordinates, so moving the window doesn't distort the drag
        // delta.
        if (e.Button == MouseButtons.Left) { DragStart = Cursor.Position; FormStart = Location; }
    }
    private void DragMove(object sender, MouseEventArgs e) {
        if (e.Button == MouseButtons.Left && DragStart != Point.Empty) {
            Point p = Cursor.Position; int dx = p.X - DragStart.X, dy = p.Y - DragStart.Y; Location = new Point(FormStart.X + dx, FormStart.Y + dy);
            // A horizontal drag of more than 2 px switches to row 1 (right) or row 2 (left). This
            // is skipped in work/study, mood 3, monitor mode or live rows, and it doesn't restart
            // a row that is already playing untimed.
            if (!WorkStudy && CurrentMood != 3 && LiveMonitor.ActiveRow == 0 && (Row < 9 || Row > 11) && Math.Abs(dx) > 2 && (Row != (dx > 0 ? 1 : 2) || OneShot != 0)) SetState(dx > 0 ? 1 : 2);
        }
    }
    internal static bool IsAutostartEnabled() {
        // Either the current or the legacy Run value counts as enabled.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey)) return key != null && (key.GetValue(RunName) != null || key.GetValue(LegacyRunName) != null);
    }
    private void SetAutostart(bool enabled) {
        // Writes the quoted executable path under Run and always removes the legacy value.
        // Enabling also saves an auto-login ticket, and disabling clears it.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
        if (enabled) key.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
        else key.DeleteValue(RunName, false);
            key.DeleteValue(LegacyRunName, false);
        }
        if (enabled) AutoLoginTicket.Save(Current);
        else AutoLoginTicket.Clear();
    }
    private void ShowAccount() {
        using (EdgeBindingWizard setup = new EdgeBindingWizard(Current)) setup.ShowDialog(this);
    }
}

internal static class EdgeMonitorSetup {
    /// <summary>
    /// Returns true if any msedge process has a main window. Each Process is disposed, and errors
    /// from processes that exit meanwhile are ignored.
    /// </summary>
    public static bool HasBrowserWindow() {
        bool found = false;
        foreach (Process process in Process.GetProcessesByName("msedge")) using (process) {
            try { if (process.MainWindowHandle != IntPtr.Zero) found = true; } catch { }
        }
        return found;
    }
    /// <summary>
    /// Checks the App Paths default value in HKCU and then HKLM, with quotes trimmed and the file
    /// required to exist. Then it tries the standard install folders, and throws
    /// FileNotFoundException if nothing is found, which StartForDetection passes on.
    /// </summary>
    private static string EdgeExecutable() {
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
            using (RegistryKey appPaths = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe")) {
                string path = appPaths == null ? null : Convert.ToString(appPaths.GetValue(null));
                if (!string.IsNullOrEmpty(path) && File.Exists(path.Trim('"'))) return path.Trim('"');
            }
        }
        string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
        foreach (string root in roots) {
            string path = Path.Combine(root, @"Microsoft\Edge\Application\msedge.exe");
            if (File.Exists(path)) return path;
        }
        throw new FileNotFoundException("Microsoft Edge was not found.");
    }
    public static void StartForDetection(bool backgroundOnly) {
        // Background-only mode starts Edge with no window. Otherwise Edge opens a minimized blank
        // window.
        string arguments = backgroundOnly ? "--no-startup-window" : "--new-window --start-minimized about:blank";
        using (Process process = Process.Start(new ProcessStartInfo(EdgeExecutable(), arguments) {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = backgroundOnly ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Minimized })) {}
    }
    public static void OpenExtensions() {
        try { Process.Start(new ProcessStartInfo("msedge.exe", "edge://extensions") { UseShellExecute = true }); }
        catch { try { Process.Start(new ProcessStartInfo("https://www.xiaohongshu.com/") { UseShellExecute = true }); } catch { } }
    }
    /// <summary>
    /// The extension folder sits next to the executable.
    /// </summary>
    public static string ExtensionDirectory { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "edge-monitor"); } }
    public static void OpenExtensionFolder() {
        try {
            if (Directory.Exists(ExtensionDirectory)) Process.Start("explorer.exe", "\"" + ExtensionDirectory + "\"");
            else MessageBox.Show("找不到扩展目录：\r\n" + ExtensionDirectory, "李李与安安桌宠", MessageBoxButtons.OK, MessageBoxIcon.Information);
        } catch { }
    }
    public static void OpenXiaohongshuLogin() { OpenUrl("https://www.xiaohongshu.com/"); }
    public static void OpenUrl(string value) {
        Uri url;
        // Only absolute https URLs on one host (compared case-insensitively) are opened. Anything
        // else returns silently.
        if (!Uri.TryCreate(value, UriKind.Absolute, out url) || url.Scheme != Uri.UriSchemeHttps || !string.Equals(url.Host, "www.xiaohongshu.com", StringComparison.OrdinalIgnoreCase)) return;
        // Open in Edge first, falling back to the default browser if Edge is unavailable.
        string quoted = "\"" + url.AbsoluteUri.Replace("\"", "") + "\"";
        // Shell execution lets the bare "msedge.exe" name resolve through App Paths.
        try { Process.Start(new ProcessStartInfo("msedge.exe", quoted) { UseShellExecute = true }); }
        catch { try { Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true }); } catch { } }
    }
}
