/*
 * Tracks how long a user actively works on each SolidWorks document and shows the totals in a task
 * pane. ConnectToSW builds the SessionTracker, loads settings, creates the pane and hooks
 * application events in that order, and addinReady then lets the handlers run. Command-close,
 * model-change and idle callbacks decide when a work session starts, continues, lapses or goes
 * idle, and report each change to the tracker. They share timestamp fields, a sketch-resume arm,
 * an OS input window and a pending Save As watch. Every step is logged to a size-capped file under
 * local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Reflection;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

[ComVisible(true), Guid("D8A1A7F7-8E8C-4B57-9B3A-7F0E9A7A1001")]
public partial class AlnoNorAddin : ISwAddin {

    ISldWorks swApp;
    int cookie;
    DSldWorksEvents_Event swEvents;
    /// <summary>
    /// The handlers are kept in fields so that DisconnectFromSW can remove the same delegate
    /// instances it added.
    /// </summary>
    DSldWorksEvents_ActiveDocChangeNotifyEventHandler activeDocChangeDelegate;
    DSldWorksEvents_FileOpenNotify2EventHandler fileOpenDelegate;
    DSldWorksEvents_FileCloseNotifyEventHandler fileCloseDelegate;
    DSldWorksEvents_CommandCloseNotifyEventHandler commandCloseDelegate;
    DSldWorksEvents_OnIdleNotifyEventHandler idleDelegate;

    SessionTracker tracker;
    ITaskpaneView dashboardPane;
    DashboardPane dashboardPaneControl;

    static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW");
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "sw_events.log");
    static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "settings.json");
    /// <summary>
    /// The log is trimmed only once it passes 2,097,152 bytes, and then only the newest 2000 lines
    /// are kept.
    /// </summary>
    const long LogMaxBytes = 2L * 1024 * 1024;
    const int LogKeepLines = 2000;

    [DllImport("user32.dll")] static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    /// <summary>
    /// Holds Unix seconds from Now(). Zero means no idle countdown is running, and OnIdle returns
    /// before its idle check.
    /// </summary>
    long lastActivityTime = 0;
    bool isIdle = false;
    int _logWriteCounter = 0;
    bool addinReady = false;
    long loadTime = 0;
    DateTime _lastDashboardRefresh = DateTime.MinValue;
    bool _watchingForSaveAs = false;
    string _saveAsWatchDoc = null;
    const int VK_LBUTTON = 0x01;
    /// <summary>
    /// The millisecond fields below hold Environment.TickCount values. Zero in _inputWindowStartMs
    /// means no OS input window is open.
    /// </summary>
    long _osInputFirstDetectedTimeMs = 0;
    uint _lastObservedInputTick = 0;
    int _inputChangeCount = 0;
    long _inputWindowStartMs = 0;
    bool _clickDetectedInWindow = false;
    bool _wasMouseDown = false;
    bool _osWindowLogged = false;
    long _lastFocusMismatchLog = 0;
    long _lastInputChangeTimeMs = 0;
    string _pendingRenameFrom = null;
    /// <summary>
    /// Maps the string form of a document's IUnknown pointer to a generated "unsaved:" id, so a
    /// document without a path keeps one id across calls.
    /// </summary>
    readonly Dictionary<string, string> _unsavedDocIds = new Dictionary<string, string>();

    /// <summary>
    /// True while the user is counted as working. Only a whitelisted command, a ModifyNotify, a
    /// sketch resume or an OS input window sets it.
    /// </summary>
    bool _sessionActive = false;
    long _lastCommandTime = 0;
    int _lastCommandId = 0;
    string _pendingSketchDocId = null;
    long _lastDocSwitchTime = 0;
    long _lastSketchToggleTime = 0;
    long _lastDocReturnTime = 0;
    /// <summary>
    /// Maps a document key to the action that removes that document's event handlers. Keys are
    /// compared case-insensitively.
    /// </summary>
    readonly Dictionary<string, Action> _docSubs = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
    long _fileOpenTime = 0;

    /// <summary>
    /// Command ids that may start a session when none is active. Command 45 gets extra handling in
    /// OnCommandClose, and ids 2 and 3457 are handled before this set is consulted.
    /// </summary>
    static readonly HashSet<int> ModellingWhitelist = new HashSet<int>
    {
        45, 89, 567,
        43, 44, 46, 47, 49, 57, 59, 62, 63, 69, 72, 76,
        79, 80, 87, 109, 305, 358, 2864, 2865, 2866, 2867,
        38, 66, 68, 81, 346, 347, 348, 3096, 3405, 3490,
        8, 9, 10, 11, 18, 24, 25, 32, 48, 64, 65, 73, 82, 125, 623, 2794,
        13, 90, 2114
    };

    /// <summary>
    /// If the last closed command has one of these ids, it does not trigger a sketch resume in
    /// OnIdle.
    /// </summary>
    static readonly HashSet<int> NavNoiseCommands = new HashSet<int>
    {
        0, 329, 330, 331, 332, 333, 341, 349, 354, 355, 605, 606, 169
    };

    /// <summary>
    /// Returns whole seconds since the last OS input, or long.MaxValue if the call fails. The uint
    /// subtraction wraps, so the result stays right when the tick counter rolls over: now=5000 and
    /// dwTime=2000 give 3000 ms, which returns 3.
    /// </summary>
    static long GetLastInputSeconds()
    {
        var info = new LASTINPUTINFO();
        info.cbSize = (uint)Marshal.SizeOf(info);
        if (!GetLastInputInfo(ref info))
            return long.MaxValue;
        uint now = (uint)Environment.TickCount;
        uint elapsed = now - info.dwTime;
        return elapsed / 1000;
    }

    /// <summary>
    /// Returns the raw tick of the last OS input, or 0 on failure. OnIdle only compares these
    /// values for change and never treats them as durations.
    /// </summary>
    static uint GetLastInputTick()
    {
        var info = new LASTINPUTINFO();
        info.cbSize = (uint)Marshal.SizeOf(info);
        if (!GetLastInputInfo(ref info))
            return 0;
        return info.dwTime;
    }

    /// <summary>
    /// The tracker must exist before LoadSettings, which writes the idle threshold into it.
    /// addinReady is set and events are hooked last, so no handler runs against a half-built
    /// add-in. Any exception is logged and shown, and the method still returns true.
    /// </summary>
    public bool ConnectToSW(object ThisSW, int Cookie) {
        try { Directory.CreateDirectory(DataDir); } catch {}
        try {
            swApp = (ISldWorks)ThisSW;
            cookie = Cookie;
            swApp.SetAddinCallbackInfo2(0, this, cookie);
            tracker = new SessionTracker();
            HtmlBuilder.SetTracker(tracker);
            LoadSettings();
            Log("ADDIN_LOADED | cookie=" + Cookie);
            CreateTaskPane();
            // loadTime lets OnCommandClose ignore commands in the first seconds after load.
            loadTime = Now(); lastActivityTime = Now(); addinReady = true;
            HookEvents();
            return true;
        } catch (Exception ex) { Log("CONNECT_ERROR | " + ex); ShowStartupError("AlnoNor failed to start:\r\n\r\n" + ex.GetType().FullName + ": " + ex.Message, ex); return true; }
    }

    /// <summary>
    /// Compares the foreground window handle with the SolidWorks frame handle and returns false on
    /// any exception. A mismatch is logged at most once every 5 seconds, and only while an input
    /// window is open and not idle.
    /// </summary>
    bool IsSolidWorksFocused()
    {
        try
        {
            IntPtr fg = GetForegroundWindow();
            IFrame swFrame = (IFrame)swApp.Frame();
            if (swFrame == null) return false;
            int hwnd = swFrame.GetHWnd();
            bool focused = fg == new IntPtr(hwnd);
            if (!focused && _inputWindowStartMs > 0 && !isIdle)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (now - _lastFocusMismatchLog >= 5)
                {
                    _lastFocusMismatchLog = now;
                    Log("FOCUS_MISMATCH | fg=" + fg + " sw=" + hwnd);
                }
            }
            return focused;
        }
        catch { return false; }
    }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// Clearing addinReady first makes the handlers that check it return early during teardown. The
    /// active document's segment is closed before the pane and events are removed.
    /// </summary>
    public bool DisconnectFromSW() {
        addinReady = false;
        _watchingForSaveAs = false;
        _saveAsWatchDoc = null;
        tracker.OnFileClose(GetActiveDocName(), GetActiveDocId(), Now());
        RemoveTaskPane();
        if (swEvents != null) {
            // Each removal has its own try, so one failure does not stop the rest.
            try { swEvents.ActiveDocChangeNotify -= activeDocChangeDelegate; } catch {}
            try { swEvents.FileOpenNotify2 -= fileOpenDelegate; } catch {}
            try { swEvents.FileCloseNotify -= fileCloseDelegate; } catch {}
            try { swEvents.CommandCloseNotify -= commandCloseDelegate; } catch {}
            try { swEvents.OnIdleNotify -= idleDelegate; } catch {}
            swEvents = null;
        }
        // The keys are copied first because UnsubscribeDocEvents removes entries from _docSubs
        // during the loop.
        foreach (string key in new List<string>(_docSubs.Keys))
            UnsubscribeDocEvents(key);
        Log("ADDIN_UNLOADED");
        swApp = null;
        return true;
    }

    /// <summary>
    /// step records the stage reached, so an error message names where pane creation stopped. The
    /// icon version is tried first, and the plain taskpane is used when it returns null.
    /// </summary>
    void CreateTaskPane() {
        string step = "begin";
        try {
            step = "new DashboardPane()";
            dashboardPaneControl = new DashboardPane();
            string[] iconList = GetTaskPaneIconList();
            step = "CreateTaskpaneView3";
            if (iconList != null)
                dashboardPane = swApp.CreateTaskpaneView3(iconList, "AlnoNor");
            if (dashboardPane == null)
            {
                // Fall back to the plain taskpane when the icon version is unavailable.
                if (iconList != null) Log("TASKPANE_VIEW3_NULL | falling back to default tab");
                step = "CreateTaskpaneView2 (fallback)";
                dashboardPane = swApp.CreateTaskpaneView2(null, "AlnoNor");
            }
            if (dashboardPane == null)
            {
                Log("TASKPANE_NULL | View3 and View2 both returned null");
                ShowStartupError("AlnoNor: SolidWorks returned a null taskpane. Try with no document open, or restart SolidWorks.", null);
                return;
            }
            step = "DisplayWindowFromHandle";
            // Reading Handle forces the control's window to be created so SolidWorks can host it.
            bool displayed = dashboardPane.DisplayWindowFromHandle(dashboardPaneControl.Handle.ToInt32());
            Log("TASKPANE_DISPLAY | DisplayWindowFromHandle=" + displayed);
            step = "ShowView";
            bool shown = dashboardPane.ShowView();
            Log("TASKPANE_SHOW | ShowView=" + shown);
            Log("TASKPANE_CREATED");
            // Initialize the web view once the pane window exists.
            dashboardPaneControl.BeginInvoke((Action)(() => {
                dashboardPaneControl.EnsureWebViewInitialized();
            }));
        } catch (Exception ex) { Log("TASKPANE_ERROR | step=" + step + " | " + ex); ShowStartupError("AlnoNor failed to build its panel at step: " + step + "\r\n\r\n" + ex.GetType().FullName + ": " + ex.Message, ex); }
    }

    /// <summary>
    /// Returns all six icon paths in ascending size order, or null if any file is missing. A null
    /// makes CreateTaskPane fall back to the plain taskpane.
    /// </summary>
    string[] GetTaskPaneIconList()
    {
        try
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            int[] sizes = new int[] { 20, 32, 40, 64, 96, 128 };
            string[] list = new string[sizes.Length];
            for (int i = 0; i < sizes.Length; i++)
            {
                string f = Path.Combine(folder, "alnonor_icon_" + sizes[i] + ".png");
                bool hit = File.Exists(f);
                Log("TASKPANE_ICON | size=" + sizes[i] + " | exists=" + hit + " | path=" + f);
                if (!hit) return null;
                list[i] = f;
            }
            return list;
        }
        catch (Exception ex)
        {
            Log("TASKPANE_ICON_ERROR | " + ex.Message);
            return null;
        }
    }

    void ShowStartupError(string message, Exception ex)
    {
        // Always write a marker file so a failure is obvious even if no dialog is seen.
        try
        {
            // The timestamp uses the "u" format, and the exception text is appended only when an
            // exception was passed.
            File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AlnoNor_STARTUP_ERROR.txt"),
                DateTime.Now.ToString("u") + Environment.NewLine + message + Environment.NewLine + Environment.NewLine + (ex != null ? ex.ToString() : ""));
        }
        catch {}
        try
        {
            MessageBox.Show(message, "AlnoNor startup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch {}
    }

    /// <summary>
    /// Sets dashboardPane to null after deletion, so a second call does nothing.
    /// </summary>
    void RemoveTaskPane() {
        try {
            if (dashboardPane != null) {
                dashboardPane.DeleteView();
                dashboardPane = null;
            }
        } catch (Exception ex) { Log("REMOVE_TASKPANE_ERROR | " + ex.Message); }
    }

    /// <summary>
    /// The null-conditional calls let the button work without throwing when pane creation failed
    /// earlier.
    /// </summary>
    public void OnAlnoNorButton() {
        if (!addinReady) return;
        Log("BUTTON_CLICKED");
        try {
            dashboardPaneControl?.EnsureWebViewInitialized();
            dashboardPaneControl?.RefreshDashboard();
            dashboardPane?.ShowView();
        } catch (Exception ex) { Log("REFRESH_ERROR | " + ex.Message); }
    }

    public int OnAlnoNorButtonEnable() { return 1; }

    public void OnDashboardButton() {
        if (!addinReady) return;
        Log("DASHBOARD_CLICKED");
        try {
            dashboardPaneControl?.RefreshDashboard();
            dashboardPane?.ShowView();
        } catch (Exception ex) { Log("DASHBOARD_ERROR | " + ex.Message); }
    }

    public int OnDashboardButtonEnable() { return 1; }

    /// <summary>
    /// Records the switch time for the sketch-resume settle check. If the new document already has
    /// an open sketch, it arms a sketch resume and sets _lastDocReturnTime, so ModifyNotify noise
    /// over the next 5 seconds is ignored.
    /// </summary>
    int OnActiveDocChange() {
        if (!addinReady) return 0;
        string name = GetActiveDocName();
        Log("ACTIVE_DOC_CHANGE | " + name + " | pending=" + (_pendingRenameFrom ?? "null"));
        Log("DOC_SWITCH | " + name);
        _lastDocSwitchTime = Now();

        try
        {
            ModelDoc2 doc = swApp.IActiveDoc2;
            bool inSketch = doc?.SketchManager?.ActiveSketch != null;
            string swDocId = GetActiveDocId();
            if (inSketch)
            {
                _pendingSketchDocId = swDocId;
                _lastDocReturnTime = Now();
                Log("SKETCH_RESUME_ARMED | " + name);
            }
            else { _pendingSketchDocId = null; _lastDocReturnTime = 0; }
        }
        catch { _pendingSketchDocId = null; }

        // Names starting with "part", "assem" or "drawing" mark a possible rename in progress.
        // While this is set, OnIdle does not report a document change.
        string lower = name.ToLower();
        if (lower.StartsWith("part") || lower.StartsWith("assem") || lower.StartsWith("drawing"))
            _pendingRenameFrom = name;
        else
            _pendingRenameFrom = null;

        // While a Save As is being watched, the switch is not reported, so the new name can be
        // credited to the same work as a rename.
        if (_watchingForSaveAs && _saveAsWatchDoc != null)
        {
            Log("DOC_SWITCH_SKIPPED_FOR_SAVEAS | " + name);
        }
        else
        {
            tracker.OnDocSwitch(name, GetActiveDocId(), Now());
            // A switch always ends the current session, so the new document needs fresh activity
            // to count.
            _sessionActive = false;
        }
        _osInputFirstDetectedTimeMs = 0;
        _osWindowLogged = false;
        try
        {
            IModelDoc2 newModel = swApp.IActiveDoc2;
            if (newModel != null) SubscribeDocEvents(newModel);
        }
        catch (Exception ex) { Log("DOC_SWITCH_SUBSCRIBE_ERROR | " + ex.Message); }

        SafeRefreshDashboard();
        return 0;
    }

    /// <summary>
    /// Does not check addinReady. _fileOpenTime suppresses commands for about 3 seconds afterwards.
    /// </summary>
    int OnFileOpen(string fileName) {
        string name = Path.GetFileName(fileName);
        Log("FILE_OPEN | " + name);
        _fileOpenTime = Now();

        try
        {
            IModelDoc2 newModel = swApp.IActiveDoc2;
            if (newModel != null) SubscribeDocEvents(newModel);
        }
        catch (Exception ex) { Log("FILE_OPEN_SUBSCRIBE_ERROR | " + ex.Message); }
        return 0;
    }

    /// <summary>
    /// Removes the handlers of every subscribed document, not just the one closing. The closing
    /// file's name is then passed with the currently active document's id.
    /// </summary>
    int OnFileClose(string fileName, int reason) {
        if (!addinReady) return 0;
        string name = Path.GetFileName(fileName);
        Log("FILE_CLOSE | " + name);
        _sessionActive = false;
        _osInputFirstDetectedTimeMs = 0;
        try
        {
            foreach (string key in new List<string>(_docSubs.Keys))
                UnsubscribeDocEvents(key);
        }
        catch (Exception ex) { Log("UNSUBSCRIBE_ON_CLOSE_ERROR | " + ex.Message); }
        tracker.OnFileClose(name, GetActiveDocId(), Now());
        return 0;
    }

    /// <summary>
    /// Commands are counted only after these gates pass. Because Now() is whole seconds, a load at
    /// 100 blocks a command at 102 and allows one at 103.
    /// </summary>
    int OnCommandClose(int command, int reason) {
        if (!DashboardPane.IsTrackingAllowed()) return 0;
        Log("CMD_CLOSE | addinReady=" + addinReady + " cmd=" + command + " age=" + (Now() - loadTime));
        if (!addinReady) return 0;
        if (Now() - loadTime < 3) { Log("CMD_BLOCKED | too_soon_after_load cmd=" + command); return 0; }
        if (Now() - _fileOpenTime < 3) { Log("CMD_BLOCKED | too_soon_after_fileopen cmd=" + command); return 0; }

        long now = Now();
        _lastCommandTime = now;
        _lastCommandId = command;

        // Commands 2 and 3457 only arm the Save As watch, and only when the current tracker file
        // id is unsaved. They never start or extend a session.
        if (command == 2 || command == 3457)
        {
            string fid = tracker.GetCurrentFileId();
            if (!string.IsNullOrEmpty(fid) && fid.StartsWith("unsaved:"))
            {
                _watchingForSaveAs = true;
                _saveAsWatchDoc = tracker.GetCurrentDocName();
                Log("SAVEAS_WATCH_START | cmd=" + command + " | " + _saveAsWatchDoc);
            }
            else
            {
                Log("SAVEAS_NOT_ARMED | cmd=" + command + " | watchFid=" + (fid ?? "null"));
            }
            return 0;
        }

        string docName = GetActiveDocName();
        string docId = GetActiveDocId();
        // Rejects the placeholder values that GetActiveDocName and GetActiveDocId return when
        // there is no document or a read fails.
        if (string.IsNullOrWhiteSpace(docName) || docName == "(none)" || docName == "(error)" || string.IsNullOrWhiteSpace(docId) || docId == "(none)")
        {
            Log("BLOCKED_INVALID_DOC | OnCommandClose | cmd=" + command + " | doc=" + (docName ?? "null") + " | fileId=" + (docId ?? "null"));
            return 0;
        }

        if (!_sessionActive)
        {
            if (ModellingWhitelist.Contains(command))
            {
                // If command 45 closes while a sketch is still active, it is treated as leaving
                // the sketch. It is ignored and sets _lastDocReturnTime, so the ModifyNotify that
                // follows within 5 seconds does not start a session.
                if (command == 45)
                {
                    _lastSketchToggleTime = now;
                    bool wasInSketch = false;
                    try { wasInSketch = swApp.IActiveDoc2?.SketchManager?.ActiveSketch != null; }
                    catch { }
                    if (wasInSketch)
                    {
                        _lastDocReturnTime = now;
                        Log("CMD_IGNORED | sketch exit | cmd=45 | " + docName);
                        return 0;
                    }
                }
                Log("ACTIVE_START | whitelist cmd=" + command + " | " + docName);
                _sessionActive = true;
                _lastDocReturnTime = 0;
                _osInputFirstDetectedTimeMs = 0;
                lastActivityTime = now;
                isIdle = false;
                tracker.OnActive(docName, docId, now);
                SafeRefreshDashboard();
            }
            else
            {
                Log("CMD_IGNORED | no session | cmd=" + command + " | " + docName);
            }
        }
        else
        {
            // The session continues only if the gap is under the threshold in seconds. With
            // threshold 300 and last activity at 1000, a command at 1250 continues it, while one
            // at 1300 lapses it. A lapsing command does not itself start a new session.
            long thresh = tracker.GetIdleThreshold();
            if (now - lastActivityTime < thresh)
            {
                Log("ACTIVE_CONTINUE | cmd=" + command + " | " + docName);
                lastActivityTime = now;
                isIdle = false;
                tracker.OnActive(docName, docId, now);
                SafeRefreshDashboard();
            }
            else
            {
                Log("SESSION_LAPSED | cmd=" + command + " | " + docName);
                _sessionActive = false;
            }
        }
        return 0;
    }

    /// <summary>
    /// Runs a fixed sequence of checks on each idle callback, and several of them return early. The
    /// order is: tracking allowed, tracking reset, Save As completion, undetected document switch,
    /// sketch resume, OS input window, countdown reset, then the idle transition.
    /// </summary>
    int OnIdle() {
        if (!addinReady) return 0;
        // With tracking disallowed, an open session is closed once and nothing else runs.
        if (!DashboardPane.IsTrackingAllowed())
        {
            if (_sessionActive)
            {
                _sessionActive = false;
                tracker.OnFileClose(GetActiveDocName(), GetActiveDocId(), Now());
                SafeRefreshDashboard();
            }
            return 0;
        }
        // After a tracker reset, all local detection state is cleared. If the active document is
        // in a sketch, it is re-armed as idle with the current input tick as baseline, so only new
        // input can resume it.
        if (tracker.ConsumeTrackingStateReset())
        {
            _sessionActive = false;
            _osInputFirstDetectedTimeMs = 0;
            _inputWindowStartMs = 0;
            _inputChangeCount = 0;
            _clickDetectedInWindow = false;
            _osWindowLogged = false;
            lastActivityTime = 0;

            try
            {
                string resumeDocName = GetActiveDocName();
                string resumeDocId = GetActiveDocId();
                if (resumeDocName != "(none)" && resumeDocName != "(error)")
                {
                    bool inSketch = false;
                    try { inSketch = swApp.IActiveDoc2?.SketchManager?.ActiveSketch != null; }
                    catch { }
                    if (inSketch)
                    {
                        _pendingSketchDocId = resumeDocId;
                        isIdle = true;
                        _lastObservedInputTick = GetLastInputTick();
                        _lastInputChangeTimeMs = Environment.TickCount;
                        Log("TRACKING_RESUMED | armed_sketch | " + resumeDocName);
                    }
                    else
                    {
                        isIdle = false;
                        _pendingSketchDocId = null;
                        Log("TRACKING_RESUMED | not_in_sketch | waiting_for_cmd | " + resumeDocName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("TRACKING_RESUME_ERROR | " + ex.Message);
            }
        }

        long now = Now();
        // The watch completes on the first pass where the active document has a path. The tracker
        // gets the new name and lower-case path as a rename plus activity, and the pass ends
        // there.
        if (_watchingForSaveAs && _saveAsWatchDoc != null)
        {
            try
            {
                ModelDoc2 doc = swApp.IActiveDoc2;
                if (doc != null)
                {
                    string path = doc.GetPathName();
                    if (!string.IsNullOrEmpty(path))
                    {
                        string newName = Path.GetFileName(path);
                        string newPath = path.ToLowerInvariant();
                        Log("SAVEAS_DETECTED | " + _saveAsWatchDoc + " -> " + newName);
                        tracker.OnRename(newName, newPath);
                        lastActivityTime = now;
                        isIdle = false;
                        tracker.OnActive(newName, newPath, now);
                        _pendingRenameFrom = null;
                        _watchingForSaveAs = false;
                        _saveAsWatchDoc = null;
                        SafeRefreshDashboard();
                        return 0;
                    }
                }
            }
            catch (Exception ex) { Log("SAVEAS_CHECK_ERROR | " + ex.Message); }
        }

        string docName = GetActiveDocName();
        string docId = GetActiveDocId();

        // Catches a document change that no event reported. It is deferred while a rename may be
        // pending. Setting lastActivityTime to 0 stops the idle countdown until new activity.
        string prevFile = tracker.GetCurrentSegment().doc;
        if (prevFile != null && docName != "(none)" && docName != "(error)" && prevFile != docName)
        {
            if (_pendingRenameFrom != null)
            {
                return 0;
            }
            Log("DOC_SWITCH_IDLE | " + docName);
            tracker.OnDocSwitch(docName, docId, now);
            isIdle = false;
            lastActivityTime = 0;
            return 0;
        }

        // A sketch resume needs the same document, no session, a sketch still open, a non-noise
        // command closed in the last 3 seconds, and more than 1 second since the switch. For
        // example, a switch at 100 and a command at 101, checked at 102, gives sinceCommand=1 and
        // a settle of 2, so it starts.
        if (!string.IsNullOrEmpty(docId) && _pendingSketchDocId != null)
        {
            if (_pendingSketchDocId == docId && !_sessionActive)
            {
                try
                {
                    ModelDoc2 activeDoc = swApp.IActiveDoc2;
                    bool sketchOpen = activeDoc?.SketchManager?.ActiveSketch != null;
                    if (!sketchOpen)
                    {
                        _pendingSketchDocId = null;
                    }
                    else
                    {
                        long sinceCommand = now - _lastCommandTime;
                        bool recentCommand = sinceCommand < 3 && _lastCommandTime > 0;
                        bool commandSeen = _lastCommandId > 0;
                        bool notNavNoise = !NavNoiseCommands.Contains(_lastCommandId);
                        bool switchSettled = now - _lastDocSwitchTime > 1;
                        if (recentCommand && commandSeen && notNavNoise && switchSettled)
                        {
                            Log("SKETCH_RESUME_TRIGGER | cmd=" + _lastCommandId + " | " + docName);
                            Log("ACTIVE_START | sketch_resume | cmd=" + _lastCommandId + " | " + docName);
                            _sessionActive = true;
                            _lastDocReturnTime = 0;
                            _osInputFirstDetectedTimeMs = 0;
                            lastActivityTime = now;
                            isIdle = false;
                            tracker.OnActive(docName, docId, now);
                            _pendingSketchDocId = null;
                            SafeRefreshDashboard();
                        }
                    }
                }
                catch (Exception ex) { Log("SKETCH_RESUME_ERROR | " + ex.Message); }
            }
            else
            {
                // An armed document that is no longer active, or a session already running, drops
                // the arm.
                _pendingSketchDocId = null;
            }
        }

        bool stillInSketch = false;
        try { stillInSketch = swApp.IActiveDoc2?.SketchManager?.ActiveSketch != null; }
        catch { stillInSketch = false; }

        // OS input can only start a session for a document in a sketch, with no session, while
        // idle or armed for sketch resume.
        if ((isIdle || _pendingSketchDocId != null) && !_sessionActive && !string.IsNullOrEmpty(docId) && stillInSketch)
        {
            try
            {
                long nowMs = Environment.TickCount;
                uint currentInputTick = GetLastInputTick();
                bool inputChanged = currentInputTick != _lastObservedInputTick;
                bool swFocused = IsSolidWorksFocused();

                // Losing focus discards the window and adopts the current tick as baseline, so
                // input made in other applications is never counted.
                if (!swFocused)
                {
                    _osInputFirstDetectedTimeMs = 0;
                    _inputChangeCount = 0;
                    _inputWindowStartMs = 0;
                    _clickDetectedInWindow = false;
                    _wasMouseDown = false;
                    _lastInputChangeTimeMs = 0;
                    _lastObservedInputTick = currentInputTick;
                }
                else
                {
                if (inputChanged)
                {
                    // The high bit of GetAsyncKeyState means the left button is down now, and only
                    // an up-to-down edge marks a click.
                    bool isMouseDown = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
                    if (isMouseDown && !_wasMouseDown)
                        _clickDetectedInWindow = true;
                    _wasMouseDown = isMouseDown;

                    _lastInputChangeTimeMs = nowMs;

                    if (_inputWindowStartMs == 0)
                    {
                        _inputWindowStartMs = nowMs;
                        _inputChangeCount = 1;
                        if (!_osWindowLogged)
                        {
                            Log("OS_INPUT_WINDOW_START | " + docName);
                            _osWindowLogged = true;
                        }
                    }
                    else
                    {
                        _inputChangeCount++;
                    }
                }
                else
                {
                    // More than 1000 ms without an input change closes the window. This is checked
                    // only on passes where the input did not change.
                    long gap = nowMs - _lastInputChangeTimeMs;
                    if (_inputWindowStartMs > 0 && _lastInputChangeTimeMs > 0 && gap > 1000)
                    {
                        Log("OS_INPUT_RESET | gap_exceeded | " + docName);
                        _inputChangeCount = 0;
                        _inputWindowStartMs = 0;
                        _clickDetectedInWindow = false;
                        _wasMouseDown = false;
                        _osInputFirstDetectedTimeMs = 0;
                    }
                }

                // A session starts once a window has lasted at least 3000 ms and contains a click.
                // For example, input from 10000 with gaps under 1 s and a click at 11500 starts it
                // on the first pass at or after 13000.
                if (_inputWindowStartMs > 0 && (nowMs - _inputWindowStartMs) >= 3000 && _clickDetectedInWindow)
                {
                    Log("ACTIVE_START | os_input_resume | " + docName);
                    _sessionActive = true;
                    _osInputFirstDetectedTimeMs = 0;
                    _inputChangeCount = 0;
                    _inputWindowStartMs = 0;
                    _clickDetectedInWindow = false;
                    _wasMouseDown = false;
                    _osWindowLogged = false;
                    _pendingSketchDocId = null;
                    lastActivityTime = now;
                    isIdle = false;
                    tracker.OnActive(docName, docId, now);
                    SafeRefreshDashboard();
                }

                // The baseline advances on every focused pass, so each change is seen once.
                _lastObservedInputTick = currentInputTick;
                }
            }
            catch (Exception ex) { Log("OS_INPUT_ERROR | " + ex.Message); }
        }
        else
        {
            if (_osInputFirstDetectedTimeMs != 0 && !isIdle)
                _osInputFirstDetectedTimeMs = 0;
        }

        // A tracker-requested countdown reset restarts the idle timer from now.
        if (tracker.ConsumeIdleCountdownReset())
        {
            lastActivityTime = now;
            isIdle = false;
        }

        // Idle is entered once the threshold has passed since the last activity. With threshold
        // 600 and last activity at 1000, the first pass at or after 1600 goes idle.
        if (isIdle) return 0;
        if (lastActivityTime == 0) return 0;
        if (now - lastActivityTime < tracker.GetIdleThreshold()) return 0;
        isIdle = true;
        _sessionActive = false;
        _osInputFirstDetectedTimeMs = 0;
        _lastInputChangeTimeMs = 0;
        // Taking the current tick as baseline means later OS input detection counts only input
        // after going idle.
        _lastObservedInputTick = GetLastInputTick();
        tracker.OnIdle(docName, docId, now);
        // The tracker decides whether the segment really became IDLE, and the log line follows its
        // state.
        if (tracker.GetCurrentSegment().state == "IDLE") Log("IDLE | " + docName);
        SafeRefreshDashboard();
        return 0;
    }

    /// <summary>
    /// Refreshes at most once every 2 seconds, and a skipped refresh is dropped rather than
    /// deferred. The timestamp advances even when the control is null. Calls from other threads are
    /// marshalled with BeginInvoke.
    /// </summary>
    void SafeRefreshDashboard()
    {
        if ((DateTime.Now - _lastDashboardRefresh).TotalSeconds < 2.0) return;
        _lastDashboardRefresh = DateTime.Now;
        if (dashboardPaneControl == null) return;
        if (dashboardPaneControl.InvokeRequired)
            dashboardPaneControl.BeginInvoke((Action)(() => dashboardPaneControl.RefreshDashboard()));
        else
            dashboardPaneControl.RefreshDashboard();
    }

    /// <summary>
    /// Returns the lower-case path, or the title for an unsaved document, or null if either call
    /// throws.
    /// </summary>
    string GetDocKey(IModelDoc2 doc)
    {
        try
        {
            string path = doc.GetPathName();
            return string.IsNullOrEmpty(path) ? doc.GetTitle() : path.ToLowerInvariant();
        }
        catch { return null; }
    }

    /// <summary>
    /// The handlers are removed by invoking the stored action before the entry is deleted. If the
    /// action throws, the entry stays and a later call can try again.
    /// </summary>
    void UnsubscribeDocEvents(string key)
    {
        if (key == null || !_docSubs.ContainsKey(key)) return;
        try
        {
            _docSubs[key]();
            _docSubs.Remove(key);
            Log("DOC_UNSUBSCRIBED | " + key);
        }
        catch (Exception ex) { Log("UNSUBSCRIBE_ERROR | " + ex.Message); }
    }

    /// <summary>
    /// With a session running, any source refreshes activity, and the tracker is called only for a
    /// valid document. Without a session, only "ModifyNotify" can start one, and not within 5
    /// seconds of a document return.
    /// </summary>
    int OnModelChange(string source) {
        if (!addinReady) return 0;
        if (!DashboardPane.IsTrackingAllowed()) return 0;
        string docName = GetActiveDocName();
        string docId = GetActiveDocId();
        long now = Now();
        Log("MODEL_CHANGE | " + source + " | sessionActive=" + _sessionActive + " | " + docName);

        if (_sessionActive)
        {
            lastActivityTime = now;
            isIdle = false;
            if (!string.IsNullOrWhiteSpace(docName) && docName != "(none)" && docName != "(error)" &&
                !string.IsNullOrWhiteSpace(docId) && docId != "(none)")
            {
                tracker.OnActive(docName, docId, now);
            }
            else
            {
                Log("SKIP_ONACTIVE_INVALID_DOC | OnModelChange | src=" + source);
            }
            SafeRefreshDashboard();
            return 0;
        }

        if (source == "ModifyNotify")
        {
            if (_lastDocReturnTime > 0 && now - _lastDocReturnTime < 5)
            {
                Log("MODIFY_IGNORED | doc return noise | " + docName);
                return 0;
            }
            Log("ACTIVE_START | ModifyNotify | " + docName);
            _sessionActive = true;
            _osInputFirstDetectedTimeMs = 0;
        }
        else
        {
            return 0;
        }
        lastActivityTime = now;
        isIdle = false;
        tracker.OnActive(docName, docId, now);
        SafeRefreshDashboard();
        return 0;
    }

    /// <summary>
    /// Returns the file name, or the title when the document has no path. "(none)" and "(error)"
    /// are the placeholders that callers check.
    /// </summary>
    string GetActiveDocName() {
        try {
            ModelDoc2 doc = swApp.IActiveDoc2;
            if (doc == null) return "(none)";
            string path = doc.GetPathName();
            if (string.IsNullOrEmpty(path))
                return doc.GetTitle();
            return Path.GetFileName(path);
        } catch (Exception ex) { Log("GET_DOC_NAME_ERROR | " + ex.Message); return "(error)"; }
    }

    /// <summary>
    /// A saved document's id is its lower-case path. An unsaved one gets a generated id cached by
    /// its COM pointer, and Release balances the reference taken by GetIUnknownForObject. Errors
    /// return "(none)", never "(error)".
    /// </summary>
    string GetActiveDocId() {
        try {
            ModelDoc2 doc = swApp.IActiveDoc2;
            if (doc == null) return "(none)";
            string path = doc.GetPathName();
            if (!string.IsNullOrEmpty(path))
                return path.ToLowerInvariant();
            IntPtr pUnk = Marshal.GetIUnknownForObject(doc);
            string ptrKey = pUnk.ToString();
            Marshal.Release(pUnk);
            string cached;
            if (!_unsavedDocIds.TryGetValue(ptrKey, out cached))
            {
                cached = "unsaved:" + Guid.NewGuid().ToString("N");
                _unsavedDocIds[ptrKey] = cached;
            }
            return cached;
        } catch (Exception ex) { Log("GET_DOC_ID_ERROR | " + ex.Message); return "(none)"; }
    }

    /// <summary>
    /// Session timing uses whole Unix seconds from here, while OS input detection uses TickCount
    /// milliseconds.
    /// </summary>
    static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

    /// <summary>
    /// Reads only the integer idleMinutes value and converts it to seconds, so 10 becomes 600. A
    /// missing file or key leaves the tracker's own threshold, and a parse overflow is caught and
    /// logged.
    /// </summary>
    void LoadSettings() {
        try {
            if (File.Exists(SettingsPath)) {
                string json = File.ReadAllText(SettingsPath);
                Match m = Regex.Match(json, @"""idleMinutes""\s*:\s*(\d+)");
                if (m.Success) tracker.SetIdleThreshold(int.Parse(m.Groups[1].Value) * 60);
            }
        } catch (Exception ex) { Log("LOAD_SETTINGS_ERROR | " + ex.Message); }
    }

    /// <summary>
    /// The size check runs every 200 writes rather than on each line. All failures are swallowed,
    /// so logging never interrupts tracking.
    /// </summary>
    void Log(string msg) {
        try {
            Directory.CreateDirectory(DataDir);
            string line = Now() + " | " + msg + Environment.NewLine;
            File.AppendAllText(LogPath, line);
            if (++_logWriteCounter >= 200)
            {
                _logWriteCounter = 0;
                TrimLogIfNeeded();
            }
        } catch { }
    }

    /// <summary>
    /// Rewrites the file only when it is over the byte limit and has more than 2000 lines. With
    /// 5000 lines, lines from index 3000 onward are kept.
    /// </summary>
    void TrimLogIfNeeded() {
        try {
            if (!File.Exists(LogPath)) return;
            var fi = new FileInfo(LogPath);
            if (fi.Length <= LogMaxBytes) return;
            string[] lines = File.ReadAllLines(LogPath);
            if (lines.Length <= LogKeepLines) return;
            string[] keep = new string[LogKeepLines];
            Array.Copy(lines, lines.Length - LogKeepLines, keep, 0, LogKeepLines);
            File.WriteAllLines(LogPath, keep);
        } catch {}
    }
}
