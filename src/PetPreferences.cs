/*
 * Keeps a pet's activity score (0–120) and its mood-state statistics in a JSON file under local
 * application data. The file is loaded once by the static constructor and rewritten by each
 * mutating method. Time drives the score: AdvanceTo charges the interval since the last update,
 * counting only heartbeat-covered seconds as watched. It adds 1 per 300 watched seconds and
 * subtracts 2 per 3600 unwatched seconds, carrying the remainders across runs. ReportWatching and
 * SetCurrentState call AdvanceTo before changing anything, so elapsed time is booked under the old
 * flag and the old state. One lock guards all shared state, and CloudData and ImportCloudData
 * exchange the same fields with a remote copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>记录数字值 0-120。</summary>
internal static class PetPreferences
{
    /// <summary>
    /// Settings file location, kept under the user's local application data folder.
    /// </summary>
    private static readonly string SettingsPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "pet-settings.json");
    /// <summary>
    /// Single lock for every read and write below; Save and PetDays also take it when called from
    /// inside other locked members, which works because Monitor locks are re-entrant.
    /// </summary>
    private static readonly object Gate = new object();
    public static int ActivityValue = 100;
    public static bool HadLocalData;
    public static long DataModifiedUtcTicks;
    public static bool WorkStudy;
    /// <summary>
    /// Watched seconds not yet turned into a +1; each full 300 seconds is consumed, so after a step
    /// it stays below 300.
    /// </summary>
    private static double WatchingRemainder;
    /// <summary>
    /// Unwatched seconds not yet turned into a -2; each full 3600 seconds is consumed.
    /// </summary>
    private static double AwayRemainder;
    private static long LastUpdateUtcTicks;
    /// <summary>
    /// Time of the latest ReportWatching call; watching only counts for 45 seconds after it.
    /// </summary>
    private static long LastWatchHeartbeatUtcTicks;
    private static bool Watching;
    private static long AdoptedAtUtcTicks;
    private static long TimerStartUtcTicks;
    private static long LastSeenUtcTicks;
    private static long LastSyncUtcTicks;
    private static long OfflineSecondsTotal;
    private static double AwaySecondsTotal;
    private static double CurrentStateSeconds;
    private static long StateChangeCount;
    private static string TimerTitle = "和星星相伴";
    private static string CurrentState = "平静";
    public static bool AutoSync = true;
    public static int PanelOpacityPercent = 100;
    public static bool PanelFrosted = false;
    public static string PanelBackground = "#EEF0F5";
    public static string PanelCard = "#FFFFFF";
    public static string PanelText = "#141820";
    public static string PanelAccent = "#5C4796";
    public static readonly Dictionary<string, double> StateDurations = new Dictionary<string, double>();
    public static readonly Dictionary<string, double> LongestStateSeconds = new Dictionary<string, double>();
    /// <summary>
    /// Finished state spans, each with "state", "durationSeconds" and "endedAtUtcTicks" keys, kept
    /// in order with the oldest first.
    /// </summary>
    private static readonly List<Dictionary<string, object>> StateEvents = new List<Dictionary<string, object>>();
    private static readonly TimeSpan WatchHeartbeatTimeout = TimeSpan.FromSeconds(45);

    static PetPreferences()
    {
        try
        {
            // Recorded before parsing so the fallbacks after the try block can use file timestamps
            // even if the JSON turns out to be unreadable.
            HadLocalData = File.Exists(SettingsPath);
            if (File.Exists(SettingsPath))
            {
                // JavaScriptSerializer yields nested objects as Dictionary<string, object> and
                // arrays as object arrays, which is what the type checks further down rely on.
                var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsPath));
                object raw;
                if (data.TryGetValue("activityValue", out raw))
                    ActivityValue = Math.Max(0, Math.Min(120, Convert.ToInt32(raw)));
                if (data.TryGetValue("workStudy", out raw)) WorkStudy = Convert.ToBoolean(raw);
                if (data.TryGetValue("watchingRemainder", out raw)) WatchingRemainder = Math.Max(0d, Convert.ToDouble(raw));
                if (data.TryGetValue("awayRemainder", out raw)) AwayRemainder = Math.Max(0d, Convert.ToDouble(raw));
                if (data.TryGetValue("lastUpdateUtcTicks", out raw)) LastUpdateUtcTicks = Convert.ToInt64(raw);
                if (data.TryGetValue("lastWatchHeartbeatUtcTicks", out raw)) LastWatchHeartbeatUtcTicks = Convert.ToInt64(raw);
                if (data.TryGetValue("watching", out raw)) Watching = Convert.ToBoolean(raw);
                if (data.TryGetValue("lastModifiedUtcTicks", out raw)) DataModifiedUtcTicks = Convert.ToInt64(raw);
                if (data.TryGetValue("adoptedAtUtcTicks", out raw)) AdoptedAtUtcTicks = Convert.ToInt64(raw);
                if (data.TryGetValue("timerStartUtcTicks", out raw)) TimerStartUtcTicks = Convert.ToInt64(raw);
                if (data.TryGetValue("lastSeenUtcTicks", out raw)) LastSeenUtcTicks = Convert.ToInt64(raw);
                if (data.TryGetValue("lastSyncUtcTicks", out raw)) LastSyncUtcTicks = Convert.ToInt64(raw);
                if (data.TryGetValue("offlineSecondsTotal", out raw)) OfflineSecondsTotal = Convert.ToInt64(raw);
                if (data.TryGetValue("awaySecondsTotal", out raw)) AwaySecondsTotal = Convert.ToDouble(raw);
                if (data.TryGetValue("currentStateSeconds", out raw)) CurrentStateSeconds = Convert.ToDouble(raw);
                if (data.TryGetValue("stateChangeCount", out raw)) StateChangeCount = Convert.ToInt64(raw);
                if (data.TryGetValue("timerTitle", out raw)) TimerTitle = Convert.ToString(raw);
                if (data.TryGetValue("currentState", out raw)) CurrentState = Convert.ToString(raw);
                if (data.TryGetValue("autoSync", out raw)) AutoSync = Convert.ToBoolean(raw);
                if (data.TryGetValue("panelFrosted", out raw)) PanelFrosted = Convert.ToBoolean(raw);
                if (data.TryGetValue("panelOpacityPercent", out raw)) PanelOpacityPercent = Math.Max(20, Math.Min(100, Convert.ToInt32(raw)));
                if (data.TryGetValue("panelBackground", out raw)) PanelBackground = Convert.ToString(raw);
                if (data.TryGetValue("panelCard", out raw)) PanelCard = Convert.ToString(raw);
                if (data.TryGetValue("panelText", out raw)) PanelText = Convert.ToString(raw);
                if (data.TryGetValue("panelAccent", out raw)) PanelAccent = Convert.ToString(raw);
                // Files with no appearance version, or one below 2, drop their stored frosted and
                // opacity values in favour of the defaults; Save always writes version 2, so this
                // applies once.
                if (!data.TryGetValue("panelAppearanceVersion", out raw) || Convert.ToInt32(raw) < 2)
                {
                    PanelFrosted = false;
                    PanelOpacityPercent = 100;
                }
                ReadDoubleMap(data, "stateDurations", StateDurations);
                ReadDoubleMap(data, "longestStateSeconds", LongestStateSeconds);
                if (data.TryGetValue("stateEvents", out raw) && raw is System.Collections.IEnumerable)
                    foreach (var item in (System.Collections.IEnumerable)raw)
                        if (item is Dictionary<string, object>) StateEvents.Add((Dictionary<string, object>)item);
            }
        }
        catch { ActivityValue = 100; WorkStudy = false; WatchingRemainder = 0; AwayRemainder = 0; LastUpdateUtcTicks = 0; LastWatchHeartbeatUtcTicks = 0; Watching = false; }
        // Maps old mood names to current ones before any time is charged, so durations build up
        // under the new keys.
        RenameMoodStateData();
        var now = DateTime.UtcNow;
        // Files with no modification stamp fall back to the file's last write time.
        if (DataModifiedUtcTicks <= 0 && HadLocalData) DataModifiedUtcTicks = File.GetLastWriteTimeUtc(SettingsPath).Ticks;
        // Adoption date falls back to the file's creation time, or to now on a first run, and the
        // timer start falls back to that adoption date.
        if (AdoptedAtUtcTicks <= 0) AdoptedAtUtcTicks = HadLocalData ? File.GetCreationTimeUtc(SettingsPath).Ticks : now.Ticks;
        if (TimerStartUtcTicks <= 0) TimerStartUtcTicks = AdoptedAtUtcTicks;
        if (CurrentState == null) CurrentState = "平静";
        // The app was closed since the last-seen time: counters are brought up to that moment, the
        // gap is added to the offline total, and the state is switched to the offline state, so
        // the AdvanceTo(now) at the end books the whole gap under it.
        if (LastSeenUtcTicks > 0 && LastSeenUtcTicks < now.Ticks)
        {
            var lastSeenUtc = new DateTime(LastSeenUtcTicks, DateTimeKind.Utc);
            AdvanceTo(lastSeenUtc);
            OfflineSecondsTotal += (long)(TimeSpan.FromTicks(now.Ticks - lastSeenUtc.Ticks).TotalSeconds);
            if (CurrentState != "离线")
            {
                if (!string.IsNullOrEmpty(CurrentState))
                    StateEvents.Add(new Dictionary<string, object> { { "state", CurrentState }, { "durationSeconds", CurrentStateSeconds }, { "endedAtUtcTicks", lastSeenUtc.Ticks } });
                // Drops only the oldest entry once the list passes 200, which holds the list at
                // 200 when it started there.
                if (StateEvents.Count > 200) StateEvents.RemoveAt(0);
                StateChangeCount++;
                CurrentState = "离线";
                CurrentStateSeconds = 0;
            }
            LastSeenUtcTicks = lastSeenUtc.Ticks;
        }
        else LastSeenUtcTicks = now.Ticks;
        // Charges the remaining interval and, through AdvanceTo, saves the file, so loading alone
        // rewrites it.
        AdvanceTo(now);
    }

    /// <summary>
    /// Copies numeric entries from a nested object into target, overwriting matching keys; entries
    /// that fail conversion are skipped one by one, and a missing or non-object value leaves target
    /// untouched.
    /// </summary>
    private static void ReadDoubleMap(Dictionary<string, object> data, string key, Dictionary<string, double> target)
    {
        object raw;
        if (!data.TryGetValue(key, out raw) || !(raw is Dictionary<string, object>)) return;
        foreach (var item in (Dictionary<string, object>)raw)
            try { target[item.Key] = Convert.ToDouble(item.Value); } catch { }
    }

    /// <summary>
    /// Maps legacy mood names to current ones while keeping an optional work-study prefix, e.g.
    /// "工作学习 · 待机" becomes "工作学习 · 平静"; unknown names and null or empty input come back unchanged.
    /// </summary>
    private static string NormalizeMoodState(string state)
    {
        if (string.IsNullOrEmpty(state)) return state;
        var prefix = "";
        if (state.StartsWith("工作学习 · ", StringComparison.Ordinal)) { prefix = "工作学习 · "; state = state.Substring("工作学习 · ".Length); }
        if (state == "很高兴很活跃") state = "活跃";
        else if (state == "正常待机") state = "平静";
        else if (state == "有点无精打采") state = "疲惫";
        else if (state == "很饿哭哭") state = "哭哭";
        else if (state == "待机") state = "平静";
        return prefix + state;
    }

    private static void RenameMoodStateData()
    {
        CurrentState = NormalizeMoodState(CurrentState);
        foreach (var map in new[] { StateDurations, LongestStateSeconds })
        {
            // Keys are copied first because the map is modified during the loop.
            foreach (var key in map.Keys.ToArray())
            {
                var normalized = NormalizeMoodState(key);
                if (normalized == key) continue;
                var value = map[key];
                double old;
                map.TryGetValue(normalized, out old);
                // Merges into an existing entry: total durations add up, longest spans keep the
                // larger value; e.g. 100 s under "待机" plus 50 s under "平静" gives "平静" = 150 s.
                map[normalized] = map == StateDurations ? old + value : Math.Max(old, value);
                map.Remove(key);
            }
        }
        foreach (var item in StateEvents)
        {
            object state;
            if (item.TryGetValue("state", out state) && state is string) item["state"] = NormalizeMoodState((string)state);
        }
    }

    public static void Save()
    {
        // The try sits inside the lock, so a failed write is silently ignored and the lock is
        // still released.
        lock (Gate)
        try
        {
            var directory = Path.GetDirectoryName(SettingsPath);
            Directory.CreateDirectory(directory);
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(SettingsPath, new JavaScriptSerializer().Serialize(new {
                activityValue = ActivityValue,
                activityMax = 120,
                workStudy = WorkStudy,
                watchingRemainder = WatchingRemainder,
                awayRemainder = AwayRemainder,
                lastUpdateUtcTicks = LastUpdateUtcTicks,
                lastModifiedUtcTicks = DataModifiedUtcTicks,
                lastWatchHeartbeatUtcTicks = LastWatchHeartbeatUtcTicks,
                watching = Watching,
                adoptedAtUtcTicks = AdoptedAtUtcTicks,
                timerStartUtcTicks = TimerStartUtcTicks,
                lastSeenUtcTicks = LastSeenUtcTicks,
                lastSyncUtcTicks = LastSyncUtcTicks,
                offlineSecondsTotal = OfflineSecondsTotal,
                awaySecondsTotal = AwaySecondsTotal,
                currentStateSeconds = CurrentStateSeconds,
                stateChangeCount = StateChangeCount,
                timerTitle = TimerTitle,
                currentState = CurrentState,
                autoSync = AutoSync,
                panelAppearanceVersion = 2,
                panelOpacityPercent = PanelOpacityPercent,
                panelFrosted = PanelFrosted,
                panelBackground = PanelBackground,
                panelCard = PanelCard,
                panelText = PanelText,
                panelAccent = PanelAccent,
                stateDurations = StateDurations,
                longestStateSeconds = LongestStateSeconds,
                stateEvents = StateEvents
            }), new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// Books the time since LastUpdateUtcTicks and returns true only if the activity score changed;
    /// each call saves, except the early returns.
    /// </summary>
    public static bool AdvanceTo(DateTime nowUtc)
    {
        lock (Gate)
        {
            // Non-UTC input is converted, so callers may pass local times.
            if (nowUtc.Kind != DateTimeKind.Utc) nowUtc = nowUtc.ToUniversalTime();
            var lastUtc = LastUpdateUtcTicks;
            // On a first run, or when the clock moved backwards, the current time becomes the new
            // anchor and nothing is charged.
            if (lastUtc <= 0 || lastUtc > nowUtc.Ticks) { LastUpdateUtcTicks = nowUtc.Ticks; return false; }
            var elapsed = TimeSpan.FromTicks(nowUtc.Ticks - lastUtc).TotalSeconds;
            if (elapsed <= 0) return false;
            double watchedSeconds = 0;
            // Watched time runs from the last update to the earlier of now and heartbeat + 45 s.
            // E.g. update at T, heartbeat at T−10 s, now T+100 s: the timeout is T+35 s, so 35 s
            // are watched and 65 s are away.
            if (Watching && LastWatchHeartbeatUtcTicks > 0)
            {
                var watchTimeout = LastWatchHeartbeatUtcTicks + WatchHeartbeatTimeout.Ticks;
                if (watchTimeout > lastUtc)
                    watchedSeconds = TimeSpan.FromTicks(Math.Max(0, Math.Min(nowUtc.Ticks, watchTimeout) - lastUtc)).TotalSeconds;
            }
            var awaySeconds = Math.Max(0, elapsed - watchedSeconds);
            AwaySecondsTotal += awaySeconds;
            // The full elapsed interval, watched or not, goes to the current state's total, its
            // running span and, if exceeded, its longest span.
            if (!string.IsNullOrEmpty(CurrentState))
            {
                double old;
                StateDurations.TryGetValue(CurrentState, out old);
                StateDurations[CurrentState] = old + elapsed;
                CurrentStateSeconds += elapsed;
                double longest;
                LongestStateSeconds.TryGetValue(CurrentState, out longest);
                if (CurrentStateSeconds > longest) LongestStateSeconds[CurrentState] = CurrentStateSeconds;
            }
            var oldValue = ActivityValue;
            // 恢复节奏绑定真实观看时间，但要求在线客户端最近心跳；
            // 暂停或关闭观看页后停止正向恢复。
            if (watchedSeconds > 0 && ActivityValue < 120)
            {
                // E.g. a remainder of 280 s plus 35 watched seconds gives 315 s, so the score
                // gains 1 and 15 s carry over.
                WatchingRemainder += watchedSeconds;
                int plus = (int)(WatchingRemainder / 300.0);
                if (plus > 0) { ActivityValue = Math.Min(120, ActivityValue + plus); WatchingRemainder -= plus * 300.0; }
                // At the cap the remainder is cleared, so watching at 120 does not bank progress.
                if (ActivityValue >= 120) WatchingRemainder = 0;
            }
            else if (ActivityValue >= 120) WatchingRemainder = 0;
            // 未观看时每小时固定减 2，保留跨重启余数。
            if (awaySeconds > 0 && ActivityValue > 0)
            {
                AwayRemainder += awaySeconds;
                // Steps come in whole hours of 2 points each; e.g. a remainder of 3500 s plus 200
                // s gives 3700 s, so the score drops by 2 and 100 s carry over.
                int minus = ((int)(AwayRemainder / 3600.0)) * 2;
                if (minus > 0) { ActivityValue = Math.Max(0, ActivityValue - minus); AwayRemainder -= (minus / 2) * 3600.0; }
                // At zero the remainder is cleared, so time spent at 0 does not bank a drop.
                if (ActivityValue <= 0) AwayRemainder = 0;
            }
            else if (ActivityValue <= 0) AwayRemainder = 0;
            // Clears the watching flag once the last heartbeat is 45 s or more old, so a closed
            // viewer stops counting.
            if (LastWatchHeartbeatUtcTicks + WatchHeartbeatTimeout.Ticks <= nowUtc.Ticks) Watching = false;
            LastUpdateUtcTicks = nowUtc.Ticks;
            LastSeenUtcTicks = nowUtc.Ticks;
            DataModifiedUtcTicks = nowUtc.Ticks;
            Save();
            return oldValue != ActivityValue;
        }
    }

    /// <summary>
    /// Records a viewer heartbeat after charging the elapsed time under the previous watching flag.
    /// </summary>
    public static void ReportWatching(bool watching, DateTime nowUtc)
    {
        AdvanceTo(nowUtc);
        lock (Gate)
        {
            Watching = watching;
            LastWatchHeartbeatUtcTicks = nowUtc.Ticks;
            // Keeps the update anchor from moving backwards when nowUtc is earlier than the last
            // update.
            LastUpdateUtcTicks = Math.Max(LastUpdateUtcTicks, nowUtc.Ticks);
            Save();
        }
    }

    /// <summary>
    /// Charges elapsed time to the old state, then logs a finished span for it and starts the new
    /// state at 0 seconds.
    /// </summary>
    public static void SetCurrentState(string state, DateTime nowUtc)
    {
        AdvanceTo(nowUtc);
        lock (Gate)
        {
            // Blank states are ignored, though AdvanceTo has already run and saved.
            if (string.IsNullOrWhiteSpace(state)) return;
            if (CurrentState != state)
            {
                if (!string.IsNullOrEmpty(CurrentState))
                    StateEvents.Add(new Dictionary<string, object> { { "state", CurrentState }, { "durationSeconds", CurrentStateSeconds }, { "endedAtUtcTicks", nowUtc.Ticks } });
                StateChangeCount++;
                if (StateEvents.Count > 200) StateEvents.RemoveAt(0);
                CurrentState = state;
                CurrentStateSeconds = 0;
            }
            // Also runs when the state is unchanged, so repeating a state still refreshes the
            // modification stamp.
            DataModifiedUtcTicks = nowUtc.Ticks;
            Save();
        }
    }

    public static void SetAutoSync(bool enabled) { lock (Gate) { AutoSync = enabled; DataModifiedUtcTicks = DateTime.UtcNow.Ticks; Save(); } }

    public static void SetTimer(string title, DateTime startLocal)
    {
        lock (Gate)
        {
            // Blank titles fall back to the default; others are trimmed and cut to 40 characters.
            var cleanTitle = string.IsNullOrWhiteSpace(title) ? "和星星相伴" : title.Trim();
            TimerTitle = cleanTitle.Substring(0, Math.Min(40, cleanTitle.Length));
            // The start is read as China Standard Time wall-clock time whatever its Kind;
            // resetting the Kind to Unspecified lets ConvertTimeToUtc accept a value marked Local.
            TimerStartUtcTicks = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(startLocal, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById("China Standard Time")).Ticks;
            DataModifiedUtcTicks = DateTime.UtcNow.Ticks;
            Save();
        }
    }

    public static void MarkSynced(DateTime nowUtc) { lock (Gate) { LastSyncUtcTicks = nowUtc.Ticks; Save(); } }

    public static string TimerLabel
    {
        get { lock (Gate) {
            // Ticks of at least 1 keep the DateTime valid; a start in the future shows as zero.
            var start = new DateTime(Math.Max(1, TimerStartUtcTicks), DateTimeKind.Utc);
            var elapsed = DateTime.UtcNow - start;
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            // The output is the title, two spaces, whole days, "天" and the remaining hh:mm:ss,
            // e.g. "1天 02:03:04" after 26 h 3 min 4 s.
            return TimerTitle + "  " + (int)elapsed.TotalDays + "天 " + elapsed.ToString("hh\\:mm\\:ss");
        } }
    }
    public static string TimerTitleValue { get { lock (Gate) return TimerTitle; } }
    public static DateTime TimerStartLocal { get { lock (Gate) return TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Math.Max(1, TimerStartUtcTicks), DateTimeKind.Utc), TimeZoneInfo.FindSystemTimeZoneById("China Standard Time")); } }
    public static long LastSyncTicks { get { lock (Gate) return LastSyncUtcTicks; } }
    /// <summary>
    /// Due when auto sync is on and either there has been no sync yet or 5 minutes have passed
    /// since the last one.
    /// </summary>
    public static bool ShouldAutoSync(DateTime nowUtc) { lock (Gate) return AutoSync && (LastSyncUtcTicks <= 0 || nowUtc.Ticks - LastSyncUtcTicks >= TimeSpan.FromMinutes(5).Ticks); }

    public static int PetDays
    {
        get { lock (Gate) {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
            var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date;
            var start = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Math.Max(1, AdoptedAtUtcTicks), DateTimeKind.Utc), tz).Date;
            // Counts calendar days in China Standard Time, starting at 1: adopted today gives 1,
            // adopted yesterday gives 2.
            return Math.Max(1, (now - start).Days + 1);
        } }
    }

    /// <summary>
    /// Builds the payload for the remote copy; the maps and the event list are copied under the
    /// lock, but the event dictionaries inside the list are the same objects.
    /// </summary>
    public static object CloudData()
    {
        lock (Gate) return new
        {
            activityValue = ActivityValue,
            workStudy = WorkStudy,
            watchingRemainder = WatchingRemainder,
            awayRemainder = AwayRemainder,
            adoptedAtUtcTicks = AdoptedAtUtcTicks,
            petDays = PetDays,
            timerTitle = TimerTitle,
            timerStartUtcTicks = TimerStartUtcTicks,
            currentState = CurrentState,
            currentStateSeconds = CurrentStateSeconds,
            stateDurations = new Dictionary<string, double>(StateDurations),
            longestStateSeconds = new Dictionary<string, double>(LongestStateSeconds),
            stateEvents = StateEvents.ToList(),
            stateChangeCount = StateChangeCount,
            awaySecondsTotal = AwaySecondsTotal,
            offlineSecondsTotal = OfflineSecondsTotal,
            syncMode = AutoSync ? "auto" : "manual",
            updatedAtUtcTicks = DateTime.UtcNow.Ticks
        };
    }

    /// <summary>
    /// Overwrites local values with those present in data; the state maps and event list are
    /// replaced entirely, not merged.
    /// </summary>
    public static void ImportCloudData(Dictionary<string, object> data)
    {
        if (data == null) return;
        lock (Gate)
        {
            object raw;
            if (data.TryGetValue("activityValue", out raw)) ActivityValue = Math.Max(0, Math.Min(120, Convert.ToInt32(raw)));
            if (data.TryGetValue("watchingRemainder", out raw)) WatchingRemainder = Math.Max(0d, Convert.ToDouble(raw));
            if (data.TryGetValue("awayRemainder", out raw)) AwayRemainder = Math.Max(0d, Convert.ToDouble(raw));
            if (data.TryGetValue("workStudy", out raw)) WorkStudy = Convert.ToBoolean(raw);
            if (data.TryGetValue("adoptedAtUtcTicks", out raw)) AdoptedAtUtcTicks = Convert.ToInt64(raw);
            if (data.TryGetValue("timerStartUtcTicks", out raw)) TimerStartUtcTicks = Convert.ToInt64(raw);
            if (data.TryGetValue("timerTitle", out raw)) TimerTitle = Convert.ToString(raw) ?? "和星星相伴";
            if (data.TryGetValue("currentState", out raw)) CurrentState = Convert.ToString(raw) ?? "平静";
            if (data.TryGetValue("currentStateSeconds", out raw)) CurrentStateSeconds = Convert.ToDouble(raw);
            if (data.TryGetValue("stateChangeCount", out raw)) StateChangeCount = Convert.ToInt64(raw);
            if (data.TryGetValue("awaySecondsTotal", out raw)) AwaySecondsTotal = Convert.ToDouble(raw);
            if (data.TryGetValue("offlineSecondsTotal", out raw)) OfflineSecondsTotal = Convert.ToInt64(raw);
            // Any syncMode other than "manual" turns auto sync on.
            if (data.TryGetValue("syncMode", out raw)) AutoSync = Convert.ToString(raw) != "manual";
            StateDurations.Clear(); LongestStateSeconds.Clear(); StateEvents.Clear();
            ReadDoubleMap(data, "stateDurations", StateDurations);
            ReadDoubleMap(data, "longestStateSeconds", LongestStateSeconds);
            if (data.TryGetValue("stateEvents", out raw) && raw is System.Collections.IEnumerable)
                foreach (var item in (System.Collections.IEnumerable)raw) if (item is Dictionary<string, object>) StateEvents.Add((Dictionary<string, object>)item);
            // Imported data may use old mood names, so it is normalized the same way as the file.
            RenameMoodStateData();
            // Moving the anchor to now means the interval before the import is never charged.
            LastUpdateUtcTicks = DateTime.UtcNow.Ticks;
            LastSeenUtcTicks = LastUpdateUtcTicks;
            // Takes the remote update time as the modification stamp when present, otherwise the
            // import time.
            DataModifiedUtcTicks = data.TryGetValue("updatedAtUtcTicks", out raw) ? Convert.ToInt64(raw) : LastUpdateUtcTicks;
            // Watching starts off after an import, so only new heartbeats count.
            Watching = false;
            HadLocalData = true;
            Save();
        }
    }

    public static void MarkCloudSaved() { lock (Gate) { LastSyncUtcTicks = DateTime.UtcNow.Ticks; HadLocalData = true; Save(); } }

    public static string StatusText
    {
        get { lock (Gate) {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("China Standard Time");
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
            // Counts as watching only with a heartbeat from the last 45 seconds, matching the rule
            // AdvanceTo applies.
            var watching = Watching && LastWatchHeartbeatUtcTicks > 0 &&
                DateTime.UtcNow.Ticks - LastWatchHeartbeatUtcTicks <= WatchHeartbeatTimeout.Ticks;
            if (watching)
            {
                // Seconds to the next +1 come from the watched remainder, at least 1; e.g. a
                // remainder of 15 s shows 285.
                int seconds = Math.Max(1, 300 - (int)WatchingRemainder);
                return "北京时间 " + local.ToString("HH:mm") + " · 正在观看，" + seconds + " 秒后 +1";
            }
            else
            {
                // Minutes to the next −2 use integer division; e.g. an away remainder of 100 s
                // leaves 3500 s, shown as 58 minutes.
                int seconds = Math.Max(1, 3600 - (int)AwayRemainder);
                return "北京时间 " + local.ToString("HH:mm") + " · 未观看，" + (seconds / 60) + " 分钟后 -2";
            }
        } }
    }
}
