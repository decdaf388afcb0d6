/*
 * Runs a notification-area program that ends processes matching blacklist rules, together with
 * their descendants, and records each attempt in the history. Detection takes two paths. WMI
 * process-start events call CheckProcess on the watcher's thread. MonitorLoop, on a background
 * thread, takes full snapshots every scan interval or whenever ScanSoon signals it, and polls
 * every 250 ms when start events are unavailable. Both paths lead to AttemptKill, whose
 * collections under killSync stop two threads from ending the same id at once. Results reach the
 * UI thread through OnUi, and file changes on disk are debounced by a timer, read in the
 * background and then applied.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TrayProcessSniper
{
  // SniperContext lives in the notification area. It watches for programs on the
  // blacklist, ends them together with their child processes, and keeps the history.
  class SniperContext : ApplicationContext
  {
    /// <summary>
    /// Wait between polls when process-start events are unavailable; with them, the loop wakes
    /// every second instead.
    /// </summary>
    const int PollMilliseconds = 250;
    /// <summary>
    /// Minimum gap between "program ended" balloons. Names ended in the meantime wait in
    /// endedWaiting until UiTimer_Tick or the next NotifyEnded sends them.
    /// </summary>
    const int QuietSeconds = 10;
    /// <summary>
    /// Pause end and alert-cleared times are stored in this invariant format, and parsed back with
    /// it, so both sides must match.
    /// </summary>
    const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    NotifyIcon trayIcon;
    Icon activeIcon;
    Icon pausedIcon;
    Icon alertIcon;
    Icon pausedAlertIcon;
    Control uiInvoker;
    Thread monitorThread;
    ManagementEventWatcher processWatcher;
    bool instantDetection;
    System.Windows.Forms.Timer uiTimer;
    System.Windows.Forms.Timer historyTimer;
    System.Windows.Forms.Timer hourlyTimer;
    /// <summary>
    /// 0 or 1, swapped with Interlocked in Record so a burst of new history entries queues only one
    /// icon refresh on the UI thread.
    /// </summary>
    int iconUpdateQueued;
    readonly Settings settings;
    readonly History history;
    StatsForm viewer;
    PickerForm picker;
    /// <summary>
    /// Only history entries ended after this moment count toward the alert icon and the ended count
    /// in the tooltip.
    /// </summary>
    DateTime alertClearedAt;
    MenuItem clearAlertMenuItem;
    /// <summary>
    /// Program that a click on the current balloon would offer to allow; null whenever the last
    /// balloon was about something else.
    /// </summary>
    string lastEndedProgram;
    FileSystemWatcher fileWatcher;
    System.Windows.Forms.Timer reloadTimer;
    /// <summary>
    /// Set by FileChanged and consumed by ReloadTimer_Tick. reloadTries counts retries while the
    /// blacklist can't be read, up to 10.
    /// </summary>
    bool blacklistChanged;
    bool settingsChanged;
    int reloadTries;
    MenuItem startupMenuItem;
    MenuItem pauseMenu;
    MenuItem allowMenu;
    AboutForm about;

    /// <summary>
    /// Read by the monitor thread on every loop; ExitApp clears it to end that loop.
    /// </summary>
    volatile bool isRunning = true;
    /// <summary>
    /// Wakes MonitorLoop for a full scan. Because it resets itself, several Set calls before the
    /// loop waits collapse into one scan.
    /// </summary>
    readonly AutoResetEvent scanNow = new AutoResetEvent(false);
    /// <summary>
    /// Guards isPausedIndefinitely and pauseEndTime, which the monitor and WMI threads read through
    /// IsPaused.
    /// </summary>
    readonly object pauseSync = new object();
    bool isPausedIndefinitely = false;
    DateTime? pauseEndTime = null;
    /// <summary>
    /// Pause state at the last tray update; UiTimer_Tick compares against it to notice a timed
    /// pause running out.
    /// </summary>
    bool wasPausedLastCheck = false;
    bool saveErrorShown = false;
    /// <summary>
    /// Programs allowed until a given time; CheckProcess skips any that are allowed at the moment
    /// of the check.
    /// </summary>
    AllowList allowed = new AllowList();
    /// <summary>
    /// Per program, case-insensitive, the times it was ended; entries older than 60 seconds are
    /// trimmed when a balloon is shown. Touched only on the UI thread.
    /// </summary>
    readonly Dictionary<string, List<DateTime>> endedTimes =
      new Dictionary<string, List<DateTime>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names ended since the last balloon, in order and without duplicates.
    /// </summary>
    readonly List<string> endedWaiting = new List<string>();
    DateTime lastEndedNotification = DateTime.MinValue;
    /// <summary>
    /// Volatile because the monitor thread reads these while the UI thread applies reloaded
    /// settings.
    /// </summary>
    volatile int scanIntervalSeconds = 60;
    volatile bool showNotifications = true;
    int logRetentionDays = 7;
    int statsRetentionDays = 30;
    /// <summary>
    /// Replaced as a whole and never changed in place, so a reader that copies the field once sees
    /// one consistent rule set for a whole scan.
    /// </summary>
    volatile RuleSet blacklist = new RuleSet(new List<string>());
    /// <summary>
    /// Guards the three collections below, which both the monitor thread and the WMI event thread
    /// use.
    /// </summary>
    readonly object killSync = new object();
    /// <summary>
    /// Failures per process id. At 5, AttemptKill stops trying; full scans drop ids that are no
    /// longer running.
    /// </summary>
    readonly Dictionary<int, int> failedKillAttempts = new Dictionary<int, int>();
    /// <summary>
    /// Ids being terminated right now, so a start event and a scan can't both work on the same
    /// process.
    /// </summary>
    readonly HashSet<int> ending = new HashSet<int>();
    /// <summary>
    /// Id and time of each successful end. Repeat attempts are skipped while the process lingers in
    /// snapshots, for at most 2 seconds.
    /// </summary>
    readonly Dictionary<int, DateTime> recentlyEnded = new Dictionary<int, DateTime>();

    /// <summary>
    /// CheckProcess never considers this program's own id.
    /// </summary>
    static readonly int ownId = Process.GetCurrentProcess().Id;

    public SniperContext() {
      // The control is created on the UI thread and given a handle here, so later BeginInvoke
      // calls from other threads run on this thread.
      uiInvoker = new Control();
      uiInvoker.CreateControl();
      Background.Start(uiInvoker);
      Settings.CreateIfMissing(WorkingFolder.File("process-sniper.ini"));
      settings = new Settings(WorkingFolder.File("process-sniper.ini"));
      // Must run before Prune below, which uses the retention days it reads.
      ApplySettings();
      // An end time that has passed or can't be parsed leaves pauseEndTime null, so the program
      // starts unpaused unless the indefinite flag is set.
      lock (pauseSync) {
        isPausedIndefinitely = settings.GetBool("pause", "indefinitely", false);
        DateTime until;
        if (DateTime.TryParseExact(settings.GetStr("pause", "until", ""), DateFormat,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out until) &&
            until > DateTime.Now)
          pauseEndTime = until;
      }
      // Keeps the first UiTimer tick from taking the restored pause as a change.
      wasPausedLastCheck = IsPaused;
      allowed = AllowList.Parse(settings.GetStr("allow", "programs", ""), DateTime.Now);
      LoadBlacklist();
      history = new History(WorkingFolder.File("history.json"));
      history.Load();
      history.Prune(logRetentionDays, statsRetentionDays);
      // With no stored cleared time, the alert starts cleared now, so existing history doesn't
      // raise the alert on first run. ClearAlert skips the tray update here because trayIcon
      // doesn't exist yet.
      if (settings.GetStr("alert", "cleared", "") == "") ClearAlert();

      activeIcon = LoadIcon(App.IconPath, Color.Red, false);
      pausedIcon = LoadIcon(App.PausedIconPath, Color.Gray, false);
      alertIcon = LoadIcon(App.AlertIconPath, Color.Red, true);
      pausedAlertIcon = LoadIcon(App.PausedAlertIconPath, Color.Gray, true);

      clearAlertMenuItem = new MenuItem("Clear the alert", (s, e) => ClearAlert());
      // Checked whenever any Run value is registered, whatever command it holds.
      startupMenuItem = new MenuItem("Run at startup", ToggleStartup) {
        Checked = StartupCommand() != null
      };
      pauseMenu = new MenuItem("Pause monitoring");
      pauseMenu.MenuItems.Add(new MenuItem("For 5 minutes", (s, e) => SetPause(5)));
      pauseMenu.MenuItems.Add(new MenuItem("For 15 minutes", (s, e) => SetPause(15)));
      pauseMenu.MenuItems.Add(new MenuItem("For 1 hour", (s, e) => SetPause(60)));
      pauseMenu.MenuItems.Add(new MenuItem("Indefinitely", (s, e) => SetPause(-1)));
      pauseMenu.MenuItems.Add(new MenuItem("-"));
      pauseMenu.MenuItems.Add(new MenuItem("Resume monitoring", (s, e) => SetPause(0)));
      allowMenu = new MenuItem("Allow a program for a while");
      // The placeholder gives the item a submenu to open; FillAllowMenu replaces the whole list on
      // each Popup.
      allowMenu.MenuItems.Add(new MenuItem("-"));
      allowMenu.Popup += (s, e) => FillAllowMenu();

      trayIcon = new NotifyIcon {
        Icon = activeIcon,
        ContextMenu = new ContextMenu(new MenuItem[] {
          new MenuItem("View stats and logs", ShowStatsGUI),
          clearAlertMenuItem,
          new MenuItem("Clear stats and logs", ClearDataCommand),
          new MenuItem("-"),
          new MenuItem("Edit settings", EditSettings),
          new MenuItem("Edit blacklist", EditBlacklist),
          new MenuItem("Add a running program to the blacklist", ShowPicker),
          new MenuItem("-"),
          pauseMenu,
          allowMenu,
          startupMenuItem,
          new MenuItem("-"),
          new MenuItem("About Process Sniper", (s, e) => ShowAbout(null)) {
            Visible = Branding.IsListed
          },
          new MenuItem("Exit", ExitApp)
        }),
        Visible = true,
        Text = "Process Sniper"
      };
      trayIcon.BalloonTipClicked += BalloonClicked;
      trayIcon.DoubleClick += ShowStatsGUI;

      try {
        // If the subscription fails, for example without enough rights, instantDetection stays
        // false and MonitorLoop polls.
        processWatcher = new ManagementEventWatcher(
          new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
        processWatcher.EventArrived += ProcessStartedEvent;
        processWatcher.Start();
        instantDetection = true;
      } catch (Exception) {
        // Without start events the monitor loop polls instead.
        instantDetection = false;
      }

      UpdateTrayIconState(true);
      if (history.Warning != null)
        Notify("Process Sniper", history.Warning, ToolTipIcon.Warning, true);

      // Every 2 seconds: sends waiting ended-balloons, expires allowances and notices a timed
      // pause ending.
      uiTimer = new System.Windows.Forms.Timer();
      uiTimer.Interval = 2000;
      uiTimer.Tick += UiTimer_Tick;
      uiTimer.Start();
      // Not started here; Record starts it, so history is saved and the viewer refreshed 3 seconds
      // after the first of a burst of entries.
      historyTimer = new System.Windows.Forms.Timer { Interval = 3000 };
      historyTimer.Tick += HistoryTimer_Tick;
      hourlyTimer = new System.Windows.Forms.Timer { Interval = 3600000 };
      hourlyTimer.Tick += HourlyTimer_Tick;
      hourlyTimer.Start();
      WatchFiles();

      // A background thread, so it never keeps the process alive after Application.Exit.
      monitorThread = new Thread(MonitorLoop) { IsBackground = true };
      monitorThread.Start();
    }

    /// <summary>
    /// Re-run after each settings reload. A cleared time that can't be parsed falls back to
    /// MinValue, which makes every ended entry count toward the alert.
    /// </summary>
    void ApplySettings() {
      scanIntervalSeconds = settings.GetInt("monitoring", "scan_interval_seconds", 60, 1, 3600);
      showNotifications = settings.GetBool("monitoring", "show_notifications", true);
      logRetentionDays = settings.GetInt("retention", "log_days", 7, 1, 3650);
      statsRetentionDays = settings.GetInt("retention", "stats_days", 30, 1, 3650);
      DateTime cleared;
      alertClearedAt = DateTime.TryParseExact(settings.GetStr("alert", "cleared", ""),
        DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out cleared) ?
        cleared : DateTime.MinValue;
    }

    void SaveSettings() {
      settings.SaveLater();
    }

    string BlacklistPath {
      get { return WorkingFolder.File("blacklist.txt"); }
    }

    // ReadBlacklist writes a starter blacklist if there is none, and returns null if the file can't be read.
    List<string> ReadBlacklist() {
      try {
        // The starter file is written only when the folder can be saved; otherwise ReadAllLines
        // throws and the method returns null.
        if (!File.Exists(BlacklistPath) && WorkingFolder.CanSave)
          File.WriteAllText(BlacklistPath, Blacklist.DefaultText);
        return Blacklist.Parse(File.ReadAllLines(BlacklistPath));
      } catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// On null the current rule set stays. At startup that is the empty set, which CheckProcess
    /// treats as nothing to end.
    /// </summary>
    void LoadBlacklist() {
      List<string> rules = ReadBlacklist();
      if (rules != null) blacklist = new RuleSet(rules);
    }

    /// <summary>
    /// The reload timer debounces events for 500 ms. SynchronizingObject delivers watcher events on
    /// the UI thread, which FileChanged relies on because it touches the timer and flags without
    /// locking.
    /// </summary>
    void WatchFiles() {
      reloadTimer = new System.Windows.Forms.Timer { Interval = 500 };
      reloadTimer.Tick += ReloadTimer_Tick;
      try {
        fileWatcher = new FileSystemWatcher(WorkingFolder.Path) {
          NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
          SynchronizingObject = uiInvoker
        };
        fileWatcher.Changed += (s, e) => FileChanged(e.Name);
        fileWatcher.Created += (s, e) => FileChanged(e.Name);
        fileWatcher.Renamed += (s, e) => FileChanged(e.Name);
        fileWatcher.Error += (s, e) => RestartWatching();
        fileWatcher.EnableRaisingEvents = true;
      } catch (Exception) {
        // The hourly check still picks up changed files.
      }
    }

    /// <summary>
    /// Marks both files changed even when nothing changed; Reloaded stays silent unless the rules
    /// differ. The retention days are copied to locals before the background prune.
    /// </summary>
    void HourlyTimer_Tick(object sender, EventArgs e) {
      FileChanged("blacklist.txt");
      FileChanged("process-sniper.ini");
      int logDays = logRetentionDays;
      int statsDays = statsRetentionDays;
      Background.Run<int>(() => {
        history.Prune(logDays, statsDays);
        return 0;
      }, done => UpdateTrayIconState(true));
    }

    /// <summary>
    /// After a watcher error events may have been lost, so watching is restarted and both files are
    /// reloaded regardless.
    /// </summary>
    void RestartWatching() {
      try {
        fileWatcher.EnableRaisingEvents = false;
        fileWatcher.EnableRaisingEvents = true;
      } catch (Exception) {
        // Keep going; the hourly check still reloads the files.
      }
      FileChanged("blacklist.txt");
      FileChanged("process-sniper.ini");
    }

    /// <summary>
    /// Other files in the folder are ignored. Restarting the timer means a burst of events yields
    /// one reload 500 ms after the last one; an editor's rename onto blacklist.txt counts as well.
    /// </summary>
    void FileChanged(string name) {
      if (string.Equals(name, "blacklist.txt", StringComparison.OrdinalIgnoreCase))
        blacklistChanged = true;
      else if (string.Equals(name, "process-sniper.ini", StringComparison.OrdinalIgnoreCase))
        settingsChanged = true;
      else
        return;
      reloadTries = 0;
      reloadTimer.Stop();
      reloadTimer.Start();
    }

    /// <summary>
    /// The flags are copied and cleared before reading, so a change arriving during the background
    /// read sets them again and triggers another reload.
    /// </summary>
    void ReloadTimer_Tick(object sender, EventArgs e) {
      reloadTimer.Stop();
      bool readSettings = settingsChanged;
      bool readBlacklist = blacklistChanged;
      settingsChanged = blacklistChanged = false;
      Background.Run<List<string>>(() => {
        if (readSettings) settings.Reload();
        return readBlacklist ? ReadBlacklist() : null;
      }, rules => Reloaded(readSettings, readBlacklist, rules));
    }

    void Reloaded(bool readSettings, bool readBlacklist, List<string> rules) {
      // Exit may have happened while the read ran in the background.
      if (!isRunning) return;
      if (readSettings) {
        ApplySettings();
        UpdateTrayIconState(true);
      }
      if (!readBlacklist) return;
      // Retries every 500 ms for up to 10 tries, about 5 seconds; a new file event resets the
      // count to 0.
      if (rules == null) {
        // The file may still be locked by the editor; try again a few times.
        blacklistChanged = true;
        if (++reloadTries < 10) reloadTimer.Start();
      } else {
        // The rule set is replaced even when unchanged. The comparison is exact and
        // order-sensitive, so merely reordering lines still notifies and rescans.
        List<string> old = blacklist.Rules;
        blacklist = new RuleSet(rules);
        if (old.SequenceEqual(rules)) return;
        Notify("Process Sniper", "Blacklist reloaded: " + RuleCount(rules.Count) + ".",
          ToolTipIcon.Info, true);
        ScanSoon();
      }
    }

    /// <summary>
    /// For example, 1 gives "1 rule" and 0 gives "0 rules".
    /// </summary>
    static string RuleCount(int count) {
      return count + (count == 1 ? " rule" : " rules");
    }

    // LoadIcon loads the icon file, or draws a crossed circle with an amber dot for an alert.
    static Icon LoadIcon(string path, Color color, bool alert) {
      try {
        if (File.Exists(path)) return new Icon(path, SystemInformation.SmallIconSize);
      } catch (Exception) {
        // Draw one instead.
      }
      // The pen is an eighth of the icon: 2 px at 16 px. The circle is inset by half a pen so the
      // stroke stays inside the bitmap.
      int size = SystemInformation.SmallIconSize.Width;
      using (var bitmap = new Bitmap(size, size)) {
        using (var g = Graphics.FromImage(bitmap)) {
          g.SmoothingMode = SmoothingMode.AntiAlias;
          g.Clear(Color.Transparent);
          float width = size / 8f;
          using (var pen = new Pen(color, width)) {
            g.DrawEllipse(pen, width / 2f, width / 2f, size - width - 1f, size - width - 1f);
            // The slash runs from 25% to 72% of the size, top left to bottom right.
            g.DrawLine(pen, size * 0.25f, size * 0.25f, size * 0.72f, size * 0.72f);
          }
          if (alert) {
            float dot = size * 0.5f;
            float gap = size / 16f;
            // SourceCopy writes the transparent brush as is, punching a clear ring around the dot.
            // At 16 px: dot 8, gap 1, clear circle from 6 to 16, amber dot from 7 to 15.
            g.CompositingMode = CompositingMode.SourceCopy;
            using (var clear = new SolidBrush(Color.Transparent))
              g.FillEllipse(clear, size - dot - 2f * gap, size - dot - 2f * gap,
                dot + 2f * gap, dot + 2f * gap);
            g.CompositingMode = CompositingMode.SourceOver;
            using (var amber = new SolidBrush(Color.FromArgb(250, 204, 21)))
              g.FillEllipse(amber, size - dot - gap, size - dot - gap, dot, dot);
          }
        }
        // GetHicon makes a separate icon handle, so disposing the bitmap afterwards leaves the
        // icon usable.
        return Icon.FromHandle(bitmap.GetHicon());
      }
    }

    void ClearAlert() {
      // EndedSince now is 0, so the alert icon and count go away until the next ended program.
      alertClearedAt = DateTime.Now;
      settings.Set("alert", "cleared",
        alertClearedAt.ToString(DateFormat, CultureInfo.InvariantCulture));
      SaveSettings();
      if (trayIcon != null) UpdateTrayIconState(true);
    }

    /// <summary>
    /// The indefinite flag wins. A timed pause lapses on its own with no callback; UiTimer_Tick
    /// notices it within 2 seconds.
    /// </summary>
    bool IsPaused {
      get {
        lock (pauseSync)
          return isPausedIndefinitely ||
            pauseEndTime.HasValue && DateTime.Now < pauseEndTime.Value;
      }
    }

    // SetPause pauses for the given minutes; -1 pauses indefinitely and 0 resumes.
    void SetPause(int minutes) {
      bool wasPaused = IsPaused;
      bool indefinitely = minutes == -1;
      // For example, 15 gives an end 15 minutes from now, while 0 and -1 give no end time.
      DateTime? until = minutes <= 0 ? null : (DateTime?)DateTime.Now.AddMinutes(minutes);
      lock (pauseSync) {
        isPausedIndefinitely = indefinitely;
        pauseEndTime = until;
      }
      settings.SetBool("pause", "indefinitely", indefinitely);
      settings.Set("pause", "until", until.HasValue ?
        until.Value.ToString(DateFormat, CultureInfo.InvariantCulture) : "");
      SaveSettings();
      UpdateTrayIconState(true);
      // Rescans at once on resume so programs started during the pause are ended.
      if (wasPaused && !IsPaused) ScanSoon();
    }

    void UiTimer_Tick(object sender, EventArgs e) {
      if (endedWaiting.Count > 0 &&
          (DateTime.Now - lastEndedNotification).TotalSeconds >= QuietSeconds)
        ShowEndedNotification();
      // When an allowance expires, UpdateTrayIconState also records the pause state, so the pause
      // branch is skipped for that tick.
      List<string> expired = allowed.RemoveExpired(DateTime.Now);
      if (expired.Count > 0) {
        SaveAllowed();
        UpdateTrayIconState(true);
        Notify("Process Sniper", string.Join(", ", expired) +
          (expired.Count == 1 ? " is" : " are") + " blocked again.", ToolTipIcon.Info, true);
        ScanSoon();
      } else if (IsPaused != wasPausedLastCheck) {
        UpdateTrayIconState(true);
        if (!IsPaused) ScanSoon();
      }
    }

    /// <summary>
    /// Called from the balloon click and the allow menu. No scan is needed, since allowing never
    /// ends anything.
    /// </summary>
    public void AllowFor(string name, int minutes) {
      DateTime until = DateTime.Now.AddMinutes(minutes);
      allowed.Allow(name, until);
      SaveAllowed();
      UpdateTrayIconState(true);
      Notify("Process Sniper", name + " is allowed until " + until.ToString("HH:mm") + ".",
        ToolTipIcon.Info, true);
    }

    void StopAllowing(string name) {
      allowed.Remove(name);
      SaveAllowed();
      UpdateTrayIconState(true);
      Notify("Process Sniper", name + " is blocked again.", ToolTipIcon.Info, true);
      // Scans so copies of the program already running are ended now.
      ScanSoon();
    }

    void SaveAllowed() {
      settings.Set("allow", "programs", allowed.Format());
      SaveSettings();
    }

    // FillAllowMenu lists the programs ended most recently, and those allowed now.
    void FillAllowMenu() {
      allowMenu.MenuItems.Clear();
      DateTime now = DateTime.Now;
      // Successful ends only, newest first, one per name ignoring case, skipping programs allowed
      // now, at most 10.
      List<string> recent = history.LogSnapshot()
        .Where(entry => entry.Status == "Success")
        .OrderByDescending(entry => entry.Time)
        .Select(entry => entry.Process)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Where(program => !allowed.IsAllowed(program, now))
        .Take(10)
        .ToList();
      foreach (string name in recent) {
        var item = new MenuItem(name);
        // Each lambda captures its own loop variable, so every item allows its own program.
        item.MenuItems.Add(new MenuItem("For 15 minutes", (s, e) => AllowFor(name, 15)));
        item.MenuItems.Add(new MenuItem("For 1 hour", (s, e) => AllowFor(name, 60)));
        allowMenu.MenuItems.Add(item);
      }
      if (recent.Count == 0)
        allowMenu.MenuItems.Add(new MenuItem("No programs ended recently") { Enabled = false });
      List<KeyValuePair<string, DateTime>> entries = allowed.Entries();
      if (entries.Count > 0) allowMenu.MenuItems.Add(new MenuItem("-"));
      foreach (KeyValuePair<string, DateTime> entry in entries) {
        string name = entry.Key;
        allowMenu.MenuItems.Add(new MenuItem("Block " + name + " again (allowed until " +
          entry.Value.ToString("HH:mm") + ")", (s, e) => StopAllowing(name)));
      }
    }

    void BalloonClicked(object sender, EventArgs e) {
      // Read and cleared together, so a second click on the same balloon asks nothing.
      string program = lastEndedProgram;
      lastEndedProgram = null;
      if (program == null) return;
      DialogResult answer = MessageBox.Show("Allow " + program +
        " to run for the next 15 minutes?", "Process Sniper", MessageBoxButtons.YesNo,
        MessageBoxIcon.Question);
      if (answer == DialogResult.Yes) AllowFor(program, 15);
    }

    public string StateText {
      get {
        bool indefinitely;
        DateTime? until;
        // Both fields are copied under the lock and formatted outside it. A pause hides the allow
        // details; otherwise, for example, "Monitoring, allowing 2 programs".
        lock (pauseSync) {
          indefinitely = isPausedIndefinitely;
          until = pauseEndTime;
        }
        if (indefinitely) return "Paused indefinitely";
        if (until.HasValue && DateTime.Now < until.Value)
          return "Paused until " + until.Value.ToString("HH:mm");
        string state = "Monitoring";
        List<KeyValuePair<string, DateTime>> entries = allowed.Entries();
        if (entries.Count == 1)
          state += ", allowing " + entries[0].Key + " until " + entries[0].Value.ToString("HH:mm");
        else if (entries.Count > 1)
          state += ", allowing " + entries.Count + " programs";
        return state;
      }
    }

    /// <summary>
    /// Chooses among four icons from pause and alert state. Record passes false because
    /// HistoryTimer_Tick refreshes the viewer soon after.
    /// </summary>
    void UpdateTrayIconState(bool refreshViewer = true) {
      wasPausedLastCheck = IsPaused;
      int ended = history.EndedSince(alertClearedAt);
      if (ended > 0) trayIcon.Icon = IsPaused ? pausedAlertIcon : alertIcon;
      else trayIcon.Icon = IsPaused ? pausedIcon : activeIcon;
      clearAlertMenuItem.Enabled = ended > 0;
      string tip = "Process Sniper (" + StateText.ToLowerInvariant() + ")";
      if (ended > 0)
        tip = "Process Sniper: " + ended + (ended == 1 ? " program" : " programs") +
          " ended\n" + StateText;
      // The notification area takes at most 63 characters.
      trayIcon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
      if (refreshViewer && viewer != null && !viewer.IsDisposed) viewer.RefreshData();
    }

    void ScanSoon() {
      scanNow.Set();
    }

    void ProcessStartedEvent(object sender, EventArrivedEventArgs e) {
      // Runs on the WMI event thread. ProcessName carries the extension, so "app.exe" is checked
      // as "app"; the blacklist field is read once for this check.
      if (IsPaused) return;
      try {
        string name = Path.GetFileNameWithoutExtension(
          e.NewEvent.Properties["ProcessName"].Value.ToString());
        int pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value);
        int parentId = 0;
        try {
          parentId = Convert.ToInt32(e.NewEvent.Properties["ParentProcessID"].Value);
        } catch (Exception) {
          // No parent then.
        }
        CheckProcess(pid, name, parentId, blacklist, DateTime.Now);
      } catch (Exception) {
        // The next full scan catches it.
      }
    }

    // MonitorLoop scans all programs every scan interval, or whenever asked to.
    // Without start events it also polls, checking only programs new since the last poll.
    void MonitorLoop() {
      HashSet<int> seen = null;
      DateTime nextFullScan = DateTime.MinValue;
      bool fullScan = true;
      while (isRunning) {
        if (IsPaused) seen = null;
        else if (fullScan || !instantDetection) {
          try {
            List<ProcessInfo> processes = Native.Snapshot();
            // The next full scan is counted from this snapshot. The initial MinValue doesn't
            // matter because fullScan starts true.
            if (fullScan) nextFullScan = DateTime.Now.AddSeconds(scanIntervalSeconds);
            CheckPrograms(processes, fullScan ? null : seen);
            seen = new HashSet<int>(processes.Select(p => p.Id));
          } catch (Exception) {
            seen = null;
          }
        }
        // With instant detection and a 60 s interval the wait is at most 1000 ms, so pause and
        // exit are noticed within a second. Without it, the wait is 250 ms.
        double untilScan = Math.Max(0d, (nextFullScan - DateTime.Now).TotalMilliseconds);
        int wait = IsPaused ? 1000 :
          (int)Math.Min(untilScan, instantDetection ? 1000 : PollMilliseconds);
        // WaitOne returns true when ScanSoon was called, which forces a full scan.
        fullScan = scanNow.WaitOne(wait) || DateTime.Now >= nextFullScan;
      }
    }

    void CheckPrograms(List<ProcessInfo> processes, HashSet<int> skip) {
      // One rule set for the whole pass, even if a reload swaps the field meanwhile.
      RuleSet rules = blacklist;
      DateTime now = DateTime.Now;
      foreach (ProcessInfo process in processes)
        if (skip == null || !skip.Contains(process.Id))
          CheckProcess(process.Id, process.Name, process.ParentId, rules, now);
      var running = new HashSet<int>(processes.Select(p => p.Id));
      lock (killSync) {
        // Entries drop once the id leaves the snapshot or is older than 2 seconds. Failure counts
        // are cleared only on full scans.
        foreach (int pid in recentlyEnded
            .Where(kv => !running.Contains(kv.Key) || (now - kv.Value).TotalSeconds > 2d)
            .Select(kv => kv.Key).ToList())
          recentlyEnded.Remove(pid);
        if (skip == null)
          foreach (int pid in failedKillAttempts.Keys.Where(k => !running.Contains(k)).ToList())
            failedKillAttempts.Remove(pid);
      }
    }

    void CheckProcess(int pid, string name, int parentId, RuleSet rules, DateTime now) {
      if (pid == ownId || rules.Count == 0 || allowed.IsAllowed(name, now)) return;
      string path = null;
      // The path is looked up at most once, and only if MatchingRule asks for it.
      Func<string> getPath = () => path ?? (path = Native.ProcessPath(pid));
      string rule = rules.MatchingRule(name, getPath);
      if (rule != null) AttemptKill(pid, name, parentId, rule, getPath);
    }

    // AttemptKill ends the program and its children; after 5 failures it stops trying.
    void AttemptKill(int pid, string name, int parentId, string rule, Func<string> path) {
      int attempts;
      lock (killSync) {
        // The checks and the claim on the id happen under one lock, so a concurrent start event
        // and scan can't both proceed.
        if (failedKillAttempts.TryGetValue(pid, out attempts) && attempts >= 5) return;
        if (recentlyEnded.ContainsKey(pid) || !ending.Add(pid)) return;
      }
      try {
        Native.Ended result = Native.Terminate(pid);
        // Already gone: nothing is recorded.
        if (result.Gone) return;
        if (result.Error != null) {
          lock (killSync) {
            // The count is re-read under the lock; the third failure records "Failed (attempt 3)",
            // and after the fifth the check above returns early.
            failedKillAttempts.TryGetValue(pid, out attempts);
            failedKillAttempts[pid] = ++attempts;
          }
          Record(name, result.Path != "" ? result.Path : path(), rule,
            "Failed (attempt " + attempts + ")", ParentOf(parentId, result.Started, null));
          return;
        }
        // Marked before children are ended, so a scan running meanwhile skips this id.
        lock (killSync) recentlyEnded[pid] = DateTime.Now;
        List<ProcessInfo> processes = EndChildren(pid, result.Started);
        Record(name, result.Path, rule, "Success", ParentOf(parentId, result.Started, processes));
        NotifyEnded(name);
      } finally {
        // Releases the claim even if Terminate or recording throws.
        lock (killSync) ending.Remove(pid);
      }
    }

    // EndChildren ends the descendants of an ended program. Without its start time
    // a reused process id can't be told apart, so nothing else is ended.
    static List<ProcessInfo> EndChildren(int pid, DateTime? started) {
      List<ProcessInfo> processes = Native.Snapshot();
      if (!started.HasValue) return processes;
      // If the ended process already left the snapshot, a placeholder with ParentId -1 stands in
      // so its children still hang from it.
      ProcessInfo ended = processes.FirstOrDefault(p => p.Id == pid);
      if (ended == null) {
        ended = new ProcessInfo { Id = pid, ParentId = -1, Name = "" };
        processes.Add(ended);
      }
      ended.Started = started;
      ILookup<int, ProcessInfo> children = processes.ToLookup(p => p.ParentId);
      var queue = new Queue<int>();
      // visited stops a reused id from looping the walk. Every descendant gets a start time, so
      // ProcessTree.Descendants has them for the whole tree.
      var visited = new HashSet<int> { pid };
      queue.Enqueue(pid);
      while (queue.Count > 0) {
        foreach (ProcessInfo child in children[queue.Dequeue()]) {
          if (!visited.Add(child.Id)) continue;
          child.Started = Native.ProcessStartTime(child.Id);
          queue.Enqueue(child.Id);
        }
      }
      // Terminate results for children are ignored; the snapshot is returned for ParentOf.
      foreach (int descendant in ProcessTree.Descendants(processes, pid))
        Native.Terminate(descendant);
      return processes;
    }

    // ParentOf names the parent, unless it started after the child and so only reuses its id.
    static string ParentOf(int parentId, DateTime? childStarted, List<ProcessInfo> processes) {
      if (parentId <= 0) return "";
      DateTime? parentStarted = Native.ProcessStartTime(parentId);
      if (parentStarted.HasValue && childStarted.HasValue &&
          parentStarted.Value > childStarted.Value)
        return "";
      string path = Native.ProcessPath(parentId);
      // Prefers the parent's path and falls back to its snapshot name. On the failure path no
      // snapshot is passed, so the result is then empty.
      if (path != "") return path;
      ProcessInfo parent = processes == null ? null :
        processes.FirstOrDefault(p => p.Id == parentId);
      return parent != null ? parent.Name : "";
    }

    void Record(string name, string path, string rule, string status, string parent) {
      // Called from the monitor or WMI thread. The flag is cleared inside the UI callback before
      // updating, so a later entry queues another refresh.
      history.Add(name, path, rule, status, parent);
      if (Interlocked.Exchange(ref iconUpdateQueued, 1) == 1) return;
      OnUi(() => {
        Interlocked.Exchange(ref iconUpdateQueued, 0);
        UpdateTrayIconState(false);
        if (!historyTimer.Enabled) historyTimer.Start();
      });
    }

    void HistoryTimer_Tick(object sender, EventArgs e) {
      historyTimer.Stop();
      if (viewer != null && !viewer.IsDisposed) viewer.RefreshData();
      // A save error is shown at most once per run, since saveErrorShown is never reset.
      Background.Run<string>(() => history.SaveIfChanged(), error => {
        if (error == null || saveErrorShown) return;
        saveErrorShown = true;
        // A warning balloon must not offer to allow the program ended last when clicked.
        lastEndedProgram = null;
        trayIcon.ShowBalloonTip(5000, "Process Sniper", error, ToolTipIcon.Warning);
      });
    }

    void OnUi(Action action) {
      try {
        // BeginInvoke queues the action without waiting, so background threads never block on the
        // UI.
        uiInvoker.BeginInvoke(action);
      } catch (InvalidOperationException) {
        // The UI thread is gone.
      }
    }

    void Notify(string title, string text, ToolTipIcon icon, bool always) {
      OnUi(() => {
        // Messages with always false respect show_notifications. The new balloon replaces any
        // ended balloon, so its click target is dropped.
        if (!always && !showNotifications) return;
        lastEndedProgram = null;
        trayIcon.ShowBalloonTip(3000, title, text, icon);
      });
    }

    /// <summary>
    /// If a balloon went out in the last 10 seconds the name waits. For example, ends at 0 s and 4
    /// s show one balloon at 0 s, and the uiTimer sends the second name at 10 s or later.
    /// </summary>
    void NotifyEnded(string name) {
      OnUi(() => {
        if (!showNotifications) return;
        List<DateTime> times;
        if (!endedTimes.TryGetValue(name, out times))
          endedTimes[name] = times = new List<DateTime>();
        times.Add(DateTime.Now);
        if (!endedWaiting.Contains(name, StringComparer.OrdinalIgnoreCase))
          endedWaiting.Add(name);
        if ((DateTime.Now - lastEndedNotification).TotalSeconds >= QuietSeconds)
          ShowEndedNotification();
      });
    }

    // ShowEndedNotification sums up the programs ended since the last one, counting the last minute.
    void ShowEndedNotification() {
      DateTime now = DateTime.Now;
      // Times older than 60 seconds are removed, and then any name left with none.
      foreach (List<DateTime> list in endedTimes.Values)
        list.RemoveAll(t => (now - t).TotalSeconds > 60d);
      foreach (string key in endedTimes.Where(kv => kv.Value.Count == 0)
          .Select(kv => kv.Key).ToList())
        endedTimes.Remove(key);
      List<string> names = endedWaiting.ToList();
      endedWaiting.Clear();
      lastEndedNotification = now;
      // Never below 1, so a waiting name whose times were trimmed still reads "once".
      Func<string, int> count = n => {
        List<DateTime> recent;
        return endedTimes.TryGetValue(n, out recent) ? Math.Max(1, recent.Count) : 1;
      };
      // A single name: for example, three ends in a minute read "app was ended 3 times in the last
      // minute". Only this balloon offers the click-to-allow.
      if (names.Count == 1) {
        string program = names[0];
        int times = count(program);
        lastEndedProgram = program;
        trayIcon.ShowBalloonTip(3000, "Program ended",
          (times == 1 ? program + " and its child processes were ended." :
            program + " was ended " + times + " times in the last minute.") +
          " Click here to allow it for 15 minutes.", ToolTipIcon.Warning);
      } else {
        lastEndedProgram = null;
        trayIcon.ShowBalloonTip(3000, "Programs ended", "Ended in the last minute: " +
          string.Join(", ", names.Select(n => n + " " +
            (count(n) == 1 ? "once" : count(n) + " times"))) + ".", ToolTipIcon.Warning);
      }
    }

    void ShowStatsGUI(object sender, EventArgs e) {
      // One viewer at a time; a second request restores and refreshes the open one.
      if (viewer == null || viewer.IsDisposed) {
        viewer = new StatsForm(this, settings, history);
        viewer.Show();
      } else {
        if (viewer.WindowState == FormWindowState.Minimized)
          viewer.WindowState = FormWindowState.Normal;
        viewer.RefreshData();
        viewer.Activate();
      }
    }

    public void ShowAbout(Form over) {
      if (about == null || about.IsDisposed) {
        // The owner form is used only while it is still visible.
        about = new AboutForm(settings,
          over == null || over.IsDisposed || !over.Visible ? null : over);
        about.Show();
      } else {
        about.Activate();
      }
    }

    public void RestartWithoutAdministrator() {
      // The flag is set before exiting, so it is in place when the program's shutdown runs.
      Program.RestartUnelevated = true;
      ExitApp(null, EventArgs.Empty);
    }

    public void ClearData() {
      // Button2 makes No the default, so pressing Enter keeps the data.
      DialogResult answer = MessageBox.Show("Permanently delete all statistics and logs?",
        "Process Sniper", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,
        MessageBoxDefaultButton.Button2);
      if (answer != DialogResult.Yes) return;
      Background.Run<string>(() => history.Clear(), error => {
        if (error != null)
          MessageBox.Show(error, "Process Sniper", MessageBoxButtons.OK,
            MessageBoxIcon.Exclamation);
        else
          Notify("Process Sniper", "Stats and logs cleared.", ToolTipIcon.Info, true);
        UpdateTrayIconState(true);
      });
    }

    void ClearDataCommand(object sender, EventArgs e) {
      ClearData();
    }

    void EditSettings(object sender, EventArgs e) {
      Process.Start("notepad.exe", "\"" + settings.FilePath + "\"");
    }

    void EditBlacklist(object sender, EventArgs e) {
      // Re-reading first writes the starter file if it's missing, so Notepad opens an existing
      // file.
      Background.Run<List<string>>(() => ReadBlacklist(), rules => {
        if (rules != null) blacklist = new RuleSet(rules);
        Process.Start("notepad.exe", "\"" + BlacklistPath + "\"");
      });
    }

    void ShowPicker(object sender, EventArgs e) {
      if (picker == null || picker.IsDisposed) {
        picker = new PickerForm(this, settings);
        picker.Show();
      } else {
        if (picker.WindowState == FormWindowState.Minimized)
          picker.WindowState = FormWindowState.Normal;
        picker.Activate();
      }
    }

    // AddToBlacklist calls done with null on success, or with the error message.
    public void AddToBlacklist(string rule, Action<string> done) {
      // Checked case-insensitively against the loaded rules; in that case done is called at once
      // on the calling thread.
      if (blacklist.Rules.Any(r => string.Equals(r, rule, StringComparison.OrdinalIgnoreCase))) {
        done(rule + " is already on the blacklist.");
        return;
      }
      Background.Run<string>(() => {
        try {
          // A missing file starts from the starter text, so the new rule joins the defaults.
          string text = File.Exists(BlacklistPath) ?
            File.ReadAllText(BlacklistPath) : Blacklist.DefaultText;
          WorkingFolder.WriteAtomic(BlacklistPath, Blacklist.AddRule(text, rule));
        } catch (Exception ex) {
          return "⚠ Couldn't add " + rule + " to " + BlacklistPath + ":\n" + ex.Message;
        }
        // Loaded here so the new rule applies without waiting for the watcher's debounce.
        LoadBlacklist();
        return null;
      }, error => {
        if (error == null) {
          Notify("Process Sniper", "Added " + rule + " to the blacklist.", ToolTipIcon.Info, true);
          ScanSoon();
        }
        done(error);
      });
    }

    // RemoveFromBlacklist calls done with null on success, or with the error message.
    public void RemoveFromBlacklist(string rule, Action<string> done) {
      Background.Run<string>(() => {
        try {
          // A missing file is treated as empty, and RemoveRule returning null becomes the "isn't a
          // rule" message.
          string text = File.Exists(BlacklistPath) ? File.ReadAllText(BlacklistPath) : "";
          string changed = Blacklist.RemoveRule(text, rule);
          if (changed == null) return rule + " isn't a rule in the blacklist now.";
          WorkingFolder.WriteAtomic(BlacklistPath, changed);
        } catch (Exception ex) {
          return "⚠ Couldn't remove " + rule + " from " + BlacklistPath + ":\n" + ex.Message;
        }
        LoadBlacklist();
        return null;
      }, error => {
        if (error == null)
          Notify("Process Sniper", "Removed " + rule + " from the blacklist.", ToolTipIcon.Info, true);
        done(error);
      });
    }

    static string StartupCommandLine() {
      // For example, the quoted exe path, plus --working-folder-path and the quoted folder when it
      // isn't the default.
      string command = "\"" + Application.ExecutablePath + "\"";
      if (!WorkingFolder.IsDefault)
        command += " --working-folder-path \"" + WorkingFolder.Path + "\"";
      return command;
    }

    static string StartupCommand() {
      try {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(App.RunKeyPath, false)) {
          // A missing key or value, or any registry error, reads as not registered.
          return key == null ? null : key.GetValue(App.RunValueName) as string;
        }
      } catch (Exception) {
        return null;
      }
    }

    void ToggleStartup(object sender, EventArgs e) {
      try {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(App.RunKeyPath)) {
          // DeleteValue with false doesn't throw when the value is already gone. The checkmark
          // flips only after the write succeeds.
          if (startupMenuItem.Checked) key.DeleteValue(App.RunValueName, false);
          else key.SetValue(App.RunValueName, StartupCommandLine());
        }
        startupMenuItem.Checked = !startupMenuItem.Checked;
      } catch (Exception ex) {
        MessageBox.Show("⚠ Couldn't change Run at startup:\n" + ex.Message, "Process Sniper",
          MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      }
    }

    void ExitApp(object sender, EventArgs e) {
      // The loop is stopped first, and Set wakes it at once instead of after its wait.
      isRunning = false;
      scanNow.Set();
      if (viewer != null && !viewer.IsDisposed) viewer.Close();
      if (picker != null && !picker.IsDisposed) picker.Close();
      if (about != null && !about.IsDisposed) about.Close();
      if (uiTimer != null) uiTimer.Stop();
      if (historyTimer != null) historyTimer.Stop();
      if (hourlyTimer != null) hourlyTimer.Stop();
      if (reloadTimer != null) reloadTimer.Stop();
      if (fileWatcher != null) fileWatcher.Dispose();
      if (processWatcher != null) {
        try {
          processWatcher.Stop();
        } catch (Exception) {
          // Exiting anyway.
        }
        processWatcher.Dispose();
      }
      // The synchronous saves run last, after timers and watchers are stopped and background work
      // is told to stop; each error gets its own box.
      Background.Stop();
      string error = settings.Save();
      if (error != null)
        MessageBox.Show(error, "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      error = history.SaveIfChanged();
      if (error != null)
        MessageBox.Show(error, "Process Sniper", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
      // The icon is hidden before exit so it doesn't stay in the notification area.
      trayIcon.Visible = false;
      Application.Exit();
    }
  }
}
