/*
 * Hosts a WebView2 control that shows a local HTML dashboard and answers its messages with figures
 * computed from a SQLite database of tracked time segments, plus licence, trial and update state.
 * The page posts 'action|json' strings. The WebMessageReceived handler passes each action to a
 * method that queries SQLite or a web API, builds JSON by hand and pushes it back through
 * ExecuteScriptAsync to window.fusionJavaScriptHandler.handle. Senders do nothing until
 * InitWebView has created CoreWebView2. IsTrackingAllowed merges static caches, app_state rows,
 * settings.json and registry values into one answer, which a 30-second watchdog polls to stop or
 * resume the session held by HtmlBuilder.Tracker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Data.SQLite;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>
/// A user control whose only child is the WebView2, acting as the bridge between the dashboard page
/// and local data. Instance fields hold the raw-data selection and a per-instance entitlement
/// cache. Static fields hold the caches read by the static IsTrackingAllowed, which can be called
/// without any instance of the control.
/// </summary>
public class DashboardPane : UserControl
{
    private WebView2 webView;
    private const int SESSION_GAP_SECONDS = 300;
    private const bool UseTestWorker = false;
    private const string ProductionWorker = "https://api-worker.example";
    private const string TestWorker       = "https://api-worker-test.example";
    /// <summary>
    /// Every endpoint used below is built on this base: the company activate, entitlement and
    /// release URLs, the individual entitlement query, checkout and portal sessions, the sign-in
    /// code calls, sign-out and the version check.
    /// </summary>
    private static string ApiBase { get { return ProductionWorker; } }

    private const int TrialDays = 14;
    /// <summary>
    /// 7 × 24 × 60 × 60 = 604,800 seconds. A stored positive entitlement, individual or company,
    /// still counts for this long after it was saved, whenever no in-memory cache value is
    /// available to decide instead.
    /// </summary>
    private const long OfflineGraceSeconds = 7 * 24 * 60 * 60;
    /// <summary>
    /// Lifetime of the per-instance cache read by BuildTrialStatusJson. Within 30 seconds of the
    /// last answer it reuses the cached value. After that it makes a new blocking request.
    /// IsTrackingAllowed uses its own 300-second window on the static cache.
    /// </summary>
    private const int EntitlementCacheSeconds = 30;
    /// <summary>
    /// All per-user state lives under one folder in LocalApplicationData: the SQLite database,
    /// settings.json, sw_events.log, the generated raw-data page and the WebView2 cache folders.
    /// </summary>
    private static readonly string DbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "alnonor.db");
    private static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW");
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "settings.json");
    private static readonly string AssemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    /// <summary>
    /// The dashboard page ships beside the assembly and is loaded unchanged. The raw-data page at
    /// RawDataHtmlPath is regenerated and written into the data folder each time NavigateRawData
    /// runs.
    /// </summary>
    private static readonly string DashboardHtmlPath = Path.Combine(AssemblyDir, "ui", "alnonor_dashboard.html");
    private static readonly string RawDataHtmlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "ui", "alnonor_rawdata.html");
    /// <summary>
    /// Compared component by component with the server's version in IsNewerVersion, and reported to
    /// the page in both the diagnostics and the update payloads.
    /// </summary>
    private const string CurrentVersion = "1.0.3";
    /// <summary>
    /// 1800 seconds is 30 minutes. RefreshDashboardAsync runs a version check only when this much
    /// time has passed since the last one.
    /// </summary>
    private const int UpdateCheckIntervalSeconds = 1800;

    /// <summary>
    /// Result of the last company entitlement request. Active says whether the other fields hold a
    /// server answer at all. CheckedAt is its Unix time and is compared with CompanyCacheSeconds
    /// before a background refresh is started. ClearCompanyEntitlementCache resets all five fields.
    /// </summary>
    private static bool _companyEntCacheActive = false;
    private static bool _companyEntCacheValue = false;
    private static string _companyEntCacheStatus = "";
    private static string _companyEntCacheOrg = "";
    private static long _companyEntCacheCheckedAt = 0;
    private const int CompanyCacheSeconds = 300;
    /// <summary>
    /// Set while a background company refresh is pending. Repeated IsTrackingAllowed or
    /// BuildTrialStatusJson calls then skip starting another request until the finally block clears
    /// it.
    /// </summary>
    private static bool _companyEntRefreshPending = false;

    /// <summary>
    /// The three company endpoints. Activate and release take a JSON POST body. Entitlement is a
    /// GET with install_id in the query string.
    /// </summary>
    private static string CompanyActivateUrl    { get { return ApiBase + "/company/activate"; } }
    private static string CompanyEntitlementUrl { get { return ApiBase + "/company/entitlement"; } }
    private static string CompanyReleaseUrl     { get { return ApiBase + "/company/release"; } }

    // Raw Data state - tracked by selected doc and skip "X mins ago" updates
    private string _rawDataSelectedDoc = null;
    /// <summary>
    /// DocKey holds the text after the '|KEY|' marker of a selectDoc message and is null when the
    /// marker is absent. All three fields are cleared by viewrawdata, backdashboard and clearDoc,
    /// and only RefreshRawData reads them.
    /// </summary>
    private string _rawDataSelectedDocKey = null;
    private string _rawDataSelectedSession = null;

    // Entitlement cache
    private bool _entitlementCacheActive = false;
    /// <summary>
    /// Per-instance entitlement cache, filled by the request in BuildTrialStatusJson and by
    /// HandleVerifyOtp. SendTrialStatus copies its value and time into the static cache so the
    /// static IsTrackingAllowed sees the latest answer. Interval holds the billing interval text
    /// from the response and is only echoed back to the page.
    /// </summary>
    private bool _entitlementCacheValue = false;
    private string _entitlementCacheStatus = "";
    private string _entitlementCacheInterval = "";
    private long _entitlementCacheCheckedAt = 0;
    /// <summary>
    /// Set by EnsureWebViewInitialized once InitWebView has been started, so later calls do not
    /// create a second environment.
    /// </summary>
    private bool _webViewInitialized = false;
    /// <summary>
    /// Makes OnResize force the hosted layout only on the very first resize.
    /// </summary>
    private bool _initialResizeDone = false;
    /// <summary>
    /// Unix seconds of the last version check. It starts at 0, so the first dashboard refresh
    /// always checks.
    /// </summary>
    private long _lastUpdateCheck = 0;
    /// <summary>
    /// Static cache used by IsTrackingAllowed for individual licences. RefreshEntitlementAsync,
    /// HandleVerifyOtp and SendTrialStatus fill it. It counts as fresh for 300 seconds. The pending
    /// flag keeps repeated calls from starting another request while one is in flight.
    /// </summary>
    private static bool _staticEntitlementCacheActive = false;
    private static bool _staticEntitlementCacheValue = false;
    private static string _staticEntitlementCacheStatus = "";
    private static long _staticEntitlementCacheCheckedAt = 0;
    private static bool _staticEntitlementRefreshPending = false;
    /// <summary>
    /// Holds the System.Threading.Timer created by StartEntitlementWatchdog. Keeping a reference
    /// stops the garbage collector from collecting it while the control lives.
    /// </summary>
    private System.Threading.Timer _entitlementWatchdog = null;
    /// <summary>
    /// The watchdog's previous IsTrackingAllowed result. It starts true, so a first tick that finds
    /// tracking blocked is treated as a change and stops the session.
    /// </summary>
    private bool _prevTrackingAllowed = true;

    /// <summary>
    /// Builds the control and its WebView2 child but does not create the browser. A caller must
    /// invoke EnsureWebViewInitialized for that. AutoScaleMode.None keeps WinForms from rescaling
    /// the child by font or DPI.
    /// </summary>
    public DashboardPane()
    {
        this.Dock = DockStyle.Fill;
        this.AutoScaleMode = AutoScaleMode.None;
        webView = new WebView2();
        webView.Dock = DockStyle.Fill;
        webView.Margin = Padding.Empty;
        this.Controls.Add(webView);

        // WebView2 init happens in EnsureWebViewInitialized()
        this.Load += DashboardPane_Load;
        // Size changes and handle creation both run ForceHostedResize so the browser always covers
        // the client area. The Load handler is empty, and the OnLoad override below does the
        // deferred layout.
        this.SizeChanged += DashboardPane_SizeChanged;
        this.HandleCreated += DashboardPane_HandleCreated;
    }

    /// <summary>
    /// Entry point for starting the browser. Once the flag is set, later calls return at once. A
    /// synchronous exception from InitWebView is logged and leaves the flag false, so a later call
    /// tries again.
    /// </summary>
    public void EnsureWebViewInitialized()
    {
        if (_webViewInitialized) return;
        try
        {
            InitWebView();
            // InitWebView is async void and returns at its first await, so the flag is set while
            // environment creation is still running. Failures after that point surface in
            // InitWebView's own message box, not here.
            _webViewInitialized = true;
        }
        catch (Exception ex)
        {
            LogError("EnsureWebViewInitialized", ex);
        }
    }

    private void DashboardPane_HandleCreated(object sender, EventArgs e)
    {
        // Just force resize to match parent
        ForceHostedResize();
    }

    private void DashboardPane_Load(object sender, EventArgs e)
    {
    }
    
    private void DashboardPane_SizeChanged(object sender, EventArgs e)
    {
        ForceHostedResize();
    }

    public void ForceResize()
    {
        ForceHostedResize();
    }

    /// <summary>
    /// Switches the browser from docking to explicit bounds. The browser is undocked, sized to
    /// ClientRectangle, anchored on all four sides, then both controls are repainted at once with
    /// Update. Clearing MinimumSize and reassigning Bounds to the current values forces a layout
    /// pass without changing the size.
    /// </summary>
    private void ForceHostedResize()
    {
        if (this.IsDisposed) return;

        // SuspendLayout pairs with ResumeLayout(true) below, so the bound changes cause a single
        // layout pass instead of one per property.
        this.SuspendLayout();

        this.MinimumSize = new Size(0, 0);
        this.Bounds = new Rectangle(this.Left, this.Top, this.Width, this.Height);

        if (webView != null && !webView.IsDisposed)
        {
            webView.Dock = DockStyle.None;
            webView.Bounds = this.ClientRectangle;
            webView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            webView.Invalidate();
            webView.Update();
        }

        this.ResumeLayout(true);
        this.PerformLayout();
        this.Invalidate();
        this.Update();
    }

    /// <summary>
    /// BeginInvoke posts the extra layout and refresh to the message queue, so they run after the
    /// load event has finished and the control has been placed in its parent.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        this.BeginInvoke((Action)(() =>
        {
            this.PerformLayout();
            this.Refresh();
        }));
    }

    /// <summary>
    /// Only the first resize forces the hosted layout. Later size changes are handled by the
    /// SizeChanged handler set in the constructor.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (!_initialResizeDone)
        {
            _initialResizeDone = true;
            ForceHostedResize();
        }
    }

    /// <summary>
    /// Creates the WebView2 environment, wires the message and navigation handlers, opens the
    /// dashboard and starts the watchdog, in that order. The method is async void, so exceptions
    /// after the first await never reach the caller. The outer catch shows them in a message box
    /// instead.
    /// </summary>
    private async void InitWebView()
    {
        try
        {
            // Each init writes a start marker here and a completion marker further down. The
            // inline catch swallows file errors so logging cannot stop initialisation.
            try { string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW"); Directory.CreateDirectory(logDir); string logPath = Path.Combine(logDir, "sw_events.log"); File.AppendAllText(logPath, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() + " | WEBVIEW_INIT_START\n"); } catch { }
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW");
            string cacheFolder = Path.Combine(baseDir, "webview2cache");
            string runtimeFolder = Path.Combine(AssemblyDir, "WebView2Runtime");
            // The bundled runtime folder is used only if it contains msedgewebview2.exe. Otherwise
            // null makes CreateAsync use the WebView2 runtime installed on the machine.
            if (!File.Exists(Path.Combine(runtimeFolder, "msedgewebview2.exe"))) runtimeFolder = null;
            CoreWebView2Environment env;
            try
            {
                // Up to three attempts follow: the shared cache folder, the same folder after
                // deleting it, then a new folder. Only a failure of the last attempt escapes to
                // the outer catch.
                env = await CoreWebView2Environment.CreateAsync(runtimeFolder, cacheFolder, null);
                await webView.EnsureCoreWebView2Async(env);
            }
            catch
            {
                // Delete the shared cache folder and try once more with that same folder;
                // if it still fails, fall back to a uniquely-stamped cache path.
                try { if (Directory.Exists(cacheFolder)) Directory.Delete(cacheFolder, true); } catch { }
                try
                {
                    // Second attempt on the emptied cache folder. The deletion above is itself
                    // wrapped in an empty catch, so a locked folder still leads here.
                    env = await CoreWebView2Environment.CreateAsync(runtimeFolder, cacheFolder, null);
                    await webView.EnsureCoreWebView2Async(env);
                }
                catch
                {
                    // The third attempt uses a folder named webview2cache_ followed by the current
                    // Unix seconds, so no earlier content is reused. Each time this path runs,
                    // another such folder is left in the data directory.
                    cacheFolder = Path.Combine(baseDir, "webview2cache_" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
                    env = await CoreWebView2Environment.CreateAsync(runtimeFolder, cacheFolder, null);
                    await webView.EnsureCoreWebView2Async(env);
                }
            }
            
            // Clean up any backslashed file_ids in hidden_projects on startup
            CleanupHiddenProjectsBackslashes();
            
            // Written after CleanupHiddenProjectsBackslashes, so the two markers bracket both
            // environment creation and the hidden_projects rewrite.
            try { string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW"); Directory.CreateDirectory(logDir); File.AppendAllText(Path.Combine(logDir, "sw_events.log"), DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() + " | WEBVIEW_INIT_COMPLETE\n"); } catch { }

            // Messages are plain strings. The text before the first '|' is the action, and the
            // rest is dataStr, defaulting to '{}' when there is no bar. For example,
            // 'hideProject|{"doc_name":"Bracket"}' gives the action hideProject and the dataStr
            // {"doc_name":"Bracket"}. selectDoc, clearDoc and selectSession are tested against the
            // whole message, because their payload follows a colon.
            webView.CoreWebView2.WebMessageReceived += (s, e) =>
            {
                var msg = e.TryGetWebMessageAsString();
                // Split('|')[0] is the text before the first bar. A message such as
                // 'selectDoc:a|KEY|b' therefore yields the action 'selectDoc:a', which matches
                // none of the action branches and falls through to the StartsWith tests.
                string action = msg.Contains("|") ? msg.Split('|')[0] : msg;
                string dataStr = msg.Contains("|") ? msg.Substring(msg.IndexOf('|') + 1) : "{}";

                if (action == "viewrawdata")
                {
                    // Opening the raw-data page starts with no document or session selected, and
                    // NavigateRawData builds the page without a selection.
                    _rawDataSelectedDoc = null;
                    _rawDataSelectedDocKey = null;
                    _rawDataSelectedSession = null;
                    NavigateRawData();
                }
                else if (action == "backdashboard")
                {
                    _rawDataSelectedDoc = null;
                    _rawDataSelectedDocKey = null;
                    _rawDataSelectedSession = null;
                    NavigateDashboard();
                }
                else if (action == "refresh")
                {
                    // The current page is recognised by its file name in the URL. On the raw-data
                    // page only the script update runs, and on any other page the dashboard
                    // payload is rebuilt and pushed.
                    if (webView.Source != null && webView.Source.AbsolutePath.Contains("alnonor_rawdata"))
                    {
                        RefreshRawData();
                    }
                    else
                    {
                        RefreshDashboard();
                    }
                }
                else if (msg.StartsWith("selectDoc:"))
                {
                    // Format: fileId|KEY|docName or just docName
                    string payload = msg.Substring("selectDoc:".Length);
                    // '|KEY|' is five characters, hence keyIdx + 5. For
                    // 'selectDoc:Bracket|KEY|abc', the text before the marker, Bracket, goes to
                    // _rawDataSelectedDoc and abc goes to _rawDataSelectedDocKey.
                    int keyIdx = payload.IndexOf("|KEY|");
                    if (keyIdx >= 0)
                    {
                        _rawDataSelectedDoc = payload.Substring(0, keyIdx);
                        _rawDataSelectedDocKey = payload.Substring(keyIdx + 5);
                    }
                    else
                    {
                        _rawDataSelectedDoc = payload;
                        _rawDataSelectedDocKey = null;
                    }
                }
                else if (msg == "clearDoc")
                {
                    _rawDataSelectedDoc = null;
                    _rawDataSelectedDocKey = null;
                    _rawDataSelectedSession = null;
                }
                else if (msg.StartsWith("selectSession:"))
                {
                    // Only stored here. The new session takes effect on the next refresh of the
                    // raw-data page.
                    _rawDataSelectedSession = msg.Substring("selectSession:".Length);
                }
                else if (action == "refreshDashboard")
                {
                    RefreshDashboard();
                }
                else if (action == "dashboardReady")
                {
                    // The page sends dashboardReady once its script has loaded, and that first
                    // refresh fills the empty static HTML with today's data.
                    RefreshDashboard();
                }
                else if (action == "openHistory")
                {
                    // ParseFrom and ParseTo return 0 when the range keys are missing. A pair of
                    // zeros makes BuildHistoryPayload cover all recorded time.
                    long fromTs = ParseFrom(dataStr);
                    long toTs = ParseTo(dataStr);
                    SendHistoryData(fromTs, toTs);
                }
                else if (action == "openBrowseHistory")
                {
                    int days = 30;
                    // Defaults to 30 days when the key is missing or unreadable. The pattern
                    // accepts a minus sign because -1 asks BuildBrowseHistoryPayload for all
                    // dates.
                    try { var m = System.Text.RegularExpressions.Regex.Match(dataStr, "\"days\"\\s*:\\s*(-?\\d+)"); if (m.Success) days = int.Parse(m.Groups[1].Value); } catch { }
                    SendBrowseHistoryData(days);
                }
                else if (action == "exportPDF")
                {
                    ExportPdf(dataStr);
                }
                else if (action == "getSettings")
                {
                    SendSettings();
                }
                else if (action == "saveSettings")
                {
                    SaveSettingsFromDashboard(dataStr);
                }
                else if (action == "getDiagnostics")
                {
                    SendDiagnostics();
                }
                else if (action == "openDiagnosticsFolder")
                {
                    // Opens the data folder, which holds the database, settings and event log, in
                    // the Windows file manager.
                    System.Diagnostics.Process.Start("explorer.exe", DataDir);
                }
                else if (action == "hideProject")
                {
                    // Fields are pulled with regular expressions rather than a JSON parser, so
                    // each value is the raw text between the quotes, with JSON escapes still in
                    // place.
                    var dMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"doc_name\"\\s*:\\s*\"([^\"]*)\"");
                    var fidMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"file_id\"\\s*:\\s*\"([^\"]*)\"");
                    if (dMatch.Success)
                    {
                        string docName = dMatch.Groups[1].Value;
                        // JSON writes each backslash as two, so pairs are collapsed to match the
                        // stored ids. Captured text C:\\work\\a.prt becomes C:\work\a.prt. A
                        // missing file_id becomes the empty string, which IsHidden and HideProject
                        // also use for null.
                        string fileId = fidMatch.Success ? fidMatch.Groups[1].Value.Replace("\\\\", "\\") : "";
                        HideProject(docName, fileId);
                        // Both views are refreshed because hiding affects today's sessions and the
                        // history list. SendHistoryData with no arguments sends the unbounded
                        // history.
                        RefreshDashboard();
                        SendHistoryData();
                    }
                }
                else if (action == "restoreProject")
                {
                    var dMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"doc_name\"\\s*:\\s*\"([^\"]*)\"");
                    var fidMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"file_id\"\\s*:\\s*\"([^\"]*)\"");
                    if (dMatch.Success)
                    {
                        string docName = dMatch.Groups[1].Value;
                        string fileId = fidMatch.Success ? fidMatch.Groups[1].Value.Replace("\\\\", "\\") : "";
                        RestoreProject(docName, fileId);
                        // A restore only resends the hidden list. The dashboard itself is not
                        // refreshed here.
                        SendHiddenProjectsData();
                    }
                }
                else if (action == "getHiddenProjects")
                {
                    SendHiddenProjectsData();
                }
                else if (action == "subscribe")
                {
                    HandleSubscribe(dataStr);
                }
                else if (action == "checkEntitlement")
                {
                    HandleCheckEntitlement();
                }
                else if (action == "manageSubscription")
                {
                    HandleManageSubscription();
                }
                else if (action == "restoreRequestCode")
                {
                    HandleRequestOtp(dataStr);
                }
                else if (action == "restoreVerifyCode")
                {
                    HandleVerifyOtp(dataStr);
                }
                else if (action == "signOut")
                {
                    HandleSignOut();
                }
                else if (action == "activateCompanyKey")
                {
                    HandleActivateCompanyKey(dataStr);
                }
                else if (action == "releaseCompanySeat")
                {
                    HandleReleaseCompanySeat();
                }
                else if (action == "openUpdatePage")
                {
                    HandleOpenUpdatePage();
                }
                else if (action == "dismissUpdateBanner")
                {
                    HandleDismissUpdateBanner();
                }
                else if (action == "openManagerReportModal")
                {
                    // Invoke runs the form creation on the thread that owns this control, and the
                    // form is shown without blocking the page.
                    this.Invoke((Action)(() =>
                    {
                        var form = new TimesheetForm();
                        form.Show();
                    }));
                }
                // PROJECT MANAGEMENT ACTIONS
                else if (action == "getProjects")
                {
                    SendProjectList();
                }
                else if (action == "assignProject")
                {
                    HandleAssignProject(dataStr);
                }
                else if (action == "openProjectsView")
                {
                    // The projects view takes the same optional from and to keys as openHistory.
                    SendProjectsViewData(ParseFrom(dataStr), ParseTo(dataStr));
                }
                else if (action == "exportProjectPDF")
                {
                    HandleExportProjectPDF(dataStr);
                }
                else if (action == "exportProjectSummaryPdf")
                {
                    HandleExportProjectSummaryPdf(dataStr);
                }
                else if (action == "renameProject")
                {
                    HandleRenameProject(dataStr);
                }
                else if (action == "deleteProject")
                {
                    HandleDeleteProject(dataStr);
                }
                else if (action == "hideProjectGroup")
                {
                    HandleHideProjectGroup(dataStr);
                }
                else if (action == "restoreProjectGroup")
                {
                    HandleRestoreProjectGroup(dataStr);
                }
                else if (action == "getHiddenProjectGroups")
                {
                    SendHiddenProjectGroups();
                }
            };

            // After every navigation a resize is posted. Only on the dashboard page is a shim
            // injected: window.adsk.fusionSendData(action, dataStr) posts 'action|dataStr', the
            // same format the message handler splits. The raw-data page gets no shim.
            webView.NavigationCompleted += async (s, e) =>
            {
                if (webView.Source != null && webView.Source.AbsolutePath.Contains("alnonor_dashboard"))
                {
                    await webView.CoreWebView2.ExecuteScriptAsync(@"
    window.adsk = window.adsk || {};
    window.adsk.fusionSendData = function(action, dataStr) {
        window.chrome.webview.postMessage(action + '|' + dataStr);
    };
");
                }

                this.BeginInvoke((Action)(() =>
                {
                    ForceHostedResize();
                }));
            };

            // The dashboard is requested before the watchdog starts. The timer's first tick comes
            // 30 seconds later, by which time the page can receive trial status.
            NavigateDashboard();
            StartEntitlementWatchdog();
        }
        catch (Exception ex)
        {
            // Any failure that escapes the three environment attempts, or the handler wiring, ends
            // up here as a message box.
            MessageBox.Show("WebView2 init failed: " + ex.Message);
        }
    }

    public void NavigateDashboard()
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            // Navigate directly to static HTML
            // All data updates happen via JavaScript ExecuteScriptAsync calls
            webView.CoreWebView2.Navigate("file:///" + DashboardHtmlPath.Replace("\\", "/"));
        }
        catch {}
    }

    /// <summary>
    /// Pushes a script that updates the open raw-data page in place, for the current document, key
    /// and session.
    /// </summary>
    public async void RefreshRawData()
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            
            // Build the update script with all dynamic data
            string selectedDoc = _rawDataSelectedDoc;
            // The selection fields are copied to locals before Task.Run, so the background build
            // works on one consistent selection even if a message changes the fields meanwhile.
            string selectedDocKey = _rawDataSelectedDocKey;
            string selectedSession = _rawDataSelectedSession;
            
            string script = await Task.Run(() => HtmlBuilder.BuildUpdateScript(selectedDoc, selectedSession, selectedDocKey));
            await webView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch {}
    }

    /// <summary>
    /// Builds the full raw-data page with no selection on a worker thread, writes it under the data
    /// folder and navigates to it. The file must exist first because navigation is by file URL.
    /// </summary>
    public async void NavigateRawData()
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            string html = await Task.Run(() => HtmlBuilder.Build(null, null));
            Directory.CreateDirectory(Path.GetDirectoryName(RawDataHtmlPath));
            File.WriteAllText(RawDataHtmlPath, html);
            webView.CoreWebView2.Navigate("file:///" + RawDataHtmlPath.Replace("\\", "/"));
        }
        catch {}
    }

    /// <summary>
    /// Callable from any thread. Off the UI thread it re-posts itself with BeginInvoke, because
    /// WebView2 calls must run on the thread that created the control.
    /// </summary>
    public void RefreshDashboard()
    {
        if (this.InvokeRequired)
        {
            this.BeginInvoke((Action)(() => RefreshDashboard()));
            return;
        }
        RefreshDashboardAsync();
    }

    /// <summary>
    /// Rebuilds today's payload on a worker thread, hands it to the page, sends trial status and,
    /// every 30 minutes at most, an update check. Any failure, including an absent CoreWebView2,
    /// ends silently.
    /// </summary>
    private async void RefreshDashboardAsync()
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            
            // Build JSON payload on background thread
            string payload = await Task.Run(() => BuildDashboardPayload());
            
            // Send to existing HTML via JavaScript
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('updateAll', '" + 
                payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
            
            SendTrialStatus();

            // Periodic update check (every 30 minutes)
            long nowTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // _lastUpdateCheck is updated before the request is sent, so a failed check also waits
            // a full interval before the next one.
            if (nowTs - _lastUpdateCheck > UpdateCheckIntervalSeconds)
            {
                _lastUpdateCheck = nowTs;
                SendUpdateInfo();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns the page's selection into filter lists, builds the report data and opens ReportForm.
    /// Every failure is reported to the page through SendExportResult instead of being thrown.
    /// </summary>
    private void ExportPdf(string dataStr)
    {
        try
        {
            // Parse selected project identifiers from dataStr
            var filterFileIds = new List<string>();
            var filterDocNames = new List<string>();

            // Captures the "projects" array up to the first closing bracket. Singleline lets the
            // match cross line breaks in formatted JSON.
            var projMatch = Regex.Match(dataStr, "\"projects\"\\s*:\\s*(\\[.*?\\])", RegexOptions.Singleline);
            if (projMatch.Success)
            {
                string projectsArr = projMatch.Groups[1].Value;
                // Each {...} without nested braces is read as one project entry.
                var fileIdMatches = Regex.Matches(projectsArr, @"\{[^}]*\}");
                foreach (Match m in fileIdMatches)
                {
                    var fidMatch = Regex.Match(m.Value, "\"file_id\"\\s*:\\s*\"([^\"]*)\"");
                    // The name may come from doc_name, project or name, whichever appears first in
                    // the entry. A name and a file id are collected independently, so one entry
                    // can feed both lists.
                    var docNameMatch = Regex.Match(m.Value, "\"(?:doc_name|project|name)\"\\s*:\\s*\"([^\"]*)\"");
                    if (docNameMatch.Success) filterDocNames.Add(docNameMatch.Groups[1].Value);
                    if (fidMatch.Success && !string.IsNullOrEmpty(fidMatch.Groups[1].Value))
                        filterFileIds.Add(fidMatch.Groups[1].Value.Replace("\\\\", "\\"));
                }
                // When no entry gave a value, every quoted string inside the array is taken as a
                // document name. This covers a plain array such as ["Bracket","Housing"].
                if (filterFileIds.Count == 0 && filterDocNames.Count == 0)
                {
                    var bareStrings = Regex.Matches(projectsArr, @"""([^""]+)""");
                    foreach (Match bs in bareStrings) filterDocNames.Add(bs.Groups[1].Value);
                }
            }

            // Filter log
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "sw_events.log");
            // The chosen filters are logged before any query, so an empty report can be matched
            // against what the page sent.
            File.AppendAllText(logPath, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + " | REPORT_FILTER | fileIds=[" + string.Join(",", filterFileIds) + "] docNames=[" + string.Join(",", filterDocNames) + "]\n");

            if (filterFileIds.Count == 0 && filterDocNames.Count == 0)
            {
                SendExportResult(false, "No projects selected for export.");
                return;
            }

            // Build report data from SQLite
            var reportData = BuildReportPayload(filterFileIds, filterDocNames);

            // Null means either no rows matched or BuildReportPayload hit an exception. The two
            // cases are not distinguished here.
            if (reportData == null)
            {
                SendExportResult(false, "No data found for selected projects.");
                return;
            }

            // Open ReportForm on UI thread
            this.Invoke((Action)(() =>
            {
                var reportForm = new ReportForm(reportData);
                reportForm.Show();
            }));
        }
        catch (Exception ex)
        {
            SendExportResult(false, "Report failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds report rows from ACTIVE segments only, filtered by file_id when any ids are given and
    /// otherwise by doc_name; the other list is then ignored. Open segments with no end_ts are
    /// capped at now. The tracker's in-progress segment is added when it is ACTIVE and matches the
    /// filter. Returns null when nothing matched or on any error.
    /// </summary>
    private ReportData BuildReportPayload(List<string> filterFileIds, List<string> filterDocNames)
    {
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool usesFileId = filterFileIds.Count > 0;
            // The file_ids come in as stored, already unescaped. The live-segment match below uses
            // this same list.
            var filterValues = usesFileId ? filterFileIds.Cast<object>().ToList() : filterDocNames.Cast<object>().ToList();
            string filterCol = usesFileId ? "seg.file_id" : "seg.doc_name";
            string filterColS = usesFileId ? "s.file_id" : "s.doc_name";
            // One positional marker per filter value. Three file ids give "?,?,?", which is
            // spliced into the IN clause, while the values themselves are still bound as
            // parameters.
            string placeholders = string.Join(",", Enumerable.Repeat("?", filterValues.Count));

            // Collect all session rows grouped by date + doc
            var sessionRows = new List<(string date, string doc, string fileId, long earliest, long latest, long totalActive)>();
            long totalActiveAll = 0;
            long? firstTs = null, lastTs = null;

            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Rows are grouped by the local calendar date of each segment's start,
                    // document and file. A segment running past midnight counts entirely toward
                    // the day it started.
                    cmd.CommandText = $@"
                        SELECT
                            date(datetime(seg.start_ts, 'unixepoch', 'localtime')) as session_date,
                            seg.doc_name,
                            seg.file_id,
                            MIN(seg.start_ts) as earliest_start,
                            MAX(MIN(COALESCE(seg.end_ts, ?), ?)) as latest_end,
                            COALESCE(SUM(MAX(0, MIN(COALESCE(seg.end_ts, ?), ?) - seg.start_ts)), 0) as total_active
                        FROM segments seg
                        WHERE seg.state = 'ACTIVE'
                          AND seg.start_ts < ?
                          AND {filterCol} IN ({placeholders})
                        GROUP BY session_date, seg.doc_name, seg.file_id
                        ORDER BY session_date DESC, earliest_start ASC";
                    // Parameters are positional with empty names, so they bind in the order they
                    // are added. The five now values must come before the filter values to match
                    // the order of the markers in the SQL text: two for latest_end, two for
                    // total_active and one for the start_ts bound.
                    cmd.Parameters.AddWithValue("", now);   // latest_end cap
                    cmd.Parameters.AddWithValue("", now);   // latest_end cap
                    cmd.Parameters.AddWithValue("", now);   // total_active cap
                    cmd.Parameters.AddWithValue("", now);   // total_active cap
                    cmd.Parameters.AddWithValue("", now);   // day boundary
                    foreach (var fval in filterValues) cmd.Parameters.AddWithValue("", fval);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            sessionRows.Add((
                                r.GetString(0),
                                r.GetString(1),
                                r.GetString(2),
                                r.GetInt64(3),
                                r.GetInt64(4),
                                r.GetInt64(5)
                            ));
                        }
                    }
                }

                using (var cmd = conn.CreateCommand())
                {
                    // Second query over the same filter, returning overall active seconds and the
                    // earliest start and latest capped end that label the report's date range.
                    cmd.CommandText = $@"
                        SELECT
                            COALESCE(SUM(MAX(0, MIN(COALESCE(s.end_ts, ?), ?) - s.start_ts)), 0),
                            MIN(s.start_ts),
                            MAX(MIN(COALESCE(s.end_ts, ?), ?))
                        FROM segments s
                        WHERE s.state = 'ACTIVE'
                          AND s.start_ts < ?
                          AND {filterColS} IN ({placeholders})";
                    // Same positional order as the first query: four caps, the start bound, then
                    // the filter values.
                    cmd.Parameters.AddWithValue("", now);
                    cmd.Parameters.AddWithValue("", now);
                    cmd.Parameters.AddWithValue("", now);
                    cmd.Parameters.AddWithValue("", now);
                    cmd.Parameters.AddWithValue("", now);
                    foreach (var fval in filterValues) cmd.Parameters.AddWithValue("", fval);

                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            // SUM over no rows gives NULL, hence the DBNull checks. firstTs and
                            // lastTs stay null when nothing matched.
                            totalActiveAll = r.IsDBNull(0) ? 0 : r.GetInt64(0);
                            if (!r.IsDBNull(1)) firstTs = r.GetInt64(1);
                            if (!r.IsDBNull(2)) lastTs = r.GetInt64(2);
                        }
                    }
                }
            }

            // Inject live tracker segment
            if (HtmlBuilder.Tracker != null)
            {
                var (liveState, liveDoc, liveStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
                string liveFid = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
                // Only an ACTIVE live segment that started before now is added. An IDLE one is
                // left out, as are the stored rows, since the report counts active time only.
                if (liveState == "ACTIVE" && liveDoc != null && liveStart > 0 && liveStart < now)
                {
                    // The live segment matches by file id or by document name, using the same list
                    // that filtered the SQL.
                    bool liveMatchesProject = usesFileId
                        ? filterFileIds.Contains(liveFid)
                        : filterDocNames.Contains(liveDoc);
                    if (liveMatchesProject)
                    {
                        // The live segment counts from its start to now. A segment started 600
                        // seconds ago adds 600 seconds.
                        long liveActive = now - liveStart;
                        totalActiveAll += liveActive;

                        // Update or add a row for the live session's date + this doc/file so it isn't missing from the report
                        string liveDateKey = DateTimeOffset.FromUnixTimeSeconds(liveStart).ToLocalTime().ToString("yyyy-MM-dd");
                        // The live time is merged into an existing row for the same local date,
                        // document and file, extending its end to now. Otherwise it becomes a new
                        // row.
                        int existIdx = sessionRows.FindIndex(r => r.date == liveDateKey && r.doc == liveDoc && r.fileId == liveFid);
                        if (existIdx >= 0)
                        {
                            var prev = sessionRows[existIdx];
                            sessionRows[existIdx] = (prev.date, prev.doc, prev.fileId,
                                prev.earliest, Math.Max(prev.latest, now), prev.totalActive + liveActive);
                        }
                        else
                        {
                            sessionRows.Add((liveDateKey, liveDoc, liveFid, liveStart, now, liveActive));
                        }

                        // The live segment can widen the date range in either direction, since it
                        // is not in the table the second query read.
                        if (!firstTs.HasValue || liveStart < firstTs.Value) firstTs = liveStart;
                        if (!lastTs.HasValue || now > lastTs.Value) lastTs = now;
                    }
                }
            }

            if (sessionRows.Count == 0) return null;

            // Each row is converted with TimeFmt.SecsToDisplayMinutes before summing, then the
            // total is formatted once for the header.
            long cadTime = sessionRows.Sum(r => TimeFmt.SecsToDisplayMinutes(r.totalActive));
            string fmtTotal = TimeFmt.FmtMinutes(cadTime);

            // Date range label
            string dateFrom = firstTs.HasValue
                ? DateTimeOffset.FromUnixTimeSeconds(firstTs.Value).ToLocalTime().ToString("dd MMM yyyy")
                : "";
            string dateTo = lastTs.HasValue
                ? DateTimeOffset.FromUnixTimeSeconds(lastTs.Value).ToLocalTime().ToString("dd MMM yyyy")
                : "";
            // A single-day report shows one date. Otherwise the label joins both ends with an en
            // dash.
            string dateRange = (dateFrom == dateTo) ? dateFrom : (dateFrom + " – " + dateTo);

            // Generated timestamp
            string generated = DateTime.Now.ToString("dd MMM yyyy, HH:mm");

            // Build rows
            var rows = new List<ReportRow>();
            foreach (var session in sessionRows)
            {
                // Rows with less than a minute show "0m" instead of a seconds format.
                string totalStr = session.totalActive >= 60 ? FmtSeconds(session.totalActive) : "0m";
                // SQLite's date() returns yyyy-MM-dd, so an exact parse is enough to reformat it
                // as dd MMM yyyy.
                var d = DateTime.ParseExact(session.date, "yyyy-MM-dd", null);
                rows.Add(new ReportRow
                {
                    Project = session.doc ?? "Untitled",
                    Date = d.ToString("dd MMM yyyy"),
                    Active = totalStr,   // for SW, total = active (no idle)
                    Total = totalStr
                });
            }

            return new ReportData
            {
                DateRange = dateRange,
                Generated = generated,
                CadTotal = fmtTotal,
                Rows = rows
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sends an exportResult event. The message is JSON-escaped first, then the whole JSON is
    /// escaped again for the single-quoted script literal.
    /// </summary>
    private async void SendExportResult(bool success, string message)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            string json = "{\"success\":" + (success ? "true" : "false") + ",\"message\":\"" + EscJson(message) + "\"}";
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('exportResult', '" + json.Replace("\\", "\\\\").Replace("'", "\\'") + "');");
        }
        catch {}
    }

    /// <summary>
    /// Builds today's dashboard JSON. Every ACTIVE or IDLE segment overlapping local today is read,
    /// except hidden projects and the '(none)' and '(error)' placeholders, and the tracker's live
    /// segment is added. Each file and document pair is collapsed into one session. On any error
    /// the zero payload at the end is returned.
    /// </summary>
    private string BuildDashboardPayload()
    {
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var todayStart = DateTime.Now.Date;
            // A local DateTime carries the machine's offset into DateTimeOffset, so dayStart is
            // local midnight in Unix seconds. On a daylight-saving change day the span is 23 or 25
            // hours.
            long dayStart = new DateTimeOffset(todayStart).ToUnixTimeSeconds();
            long dayEnd = new DateTimeOffset(todayStart.AddDays(1)).ToUnixTimeSeconds();

            var rows = new List<(string doc, string fileId, string state, long start, long end)>();

            try
            {
                using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The LEFT JOIN with hp.doc_name IS NULL keeps only segments with no
                        // hidden_projects row for the same name and file. The overlap test uses
                        // the open end as now, so a segment still running counts as reaching now.
                        cmd.CommandText = @"
                            SELECT seg.doc_name, seg.file_id, seg.state, seg.start_ts,
                                   COALESCE(seg.end_ts, @now) as end_ts
                            FROM segments seg
                            LEFT JOIN hidden_projects hp ON seg.doc_name = hp.doc_name AND seg.file_id = hp.file_id
                            WHERE hp.doc_name IS NULL
                              AND seg.doc_name != '(none)'
                              AND seg.doc_name != '(error)'
                              AND seg.start_ts < @dayEnd
                              AND COALESCE(seg.end_ts, @now) > @dayStart
                            ORDER BY seg.start_ts ASC";
                        cmd.Parameters.AddWithValue("@now", now);
                        cmd.Parameters.AddWithValue("@dayStart", dayStart);
                        cmd.Parameters.AddWithValue("@dayEnd", dayEnd);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                rows.Add((
                                    reader.GetString(0),
                                    reader.GetString(1),
                                    reader.GetString(2),
                                    reader.GetInt64(3),
                                    reader.GetInt64(4)
                                ));
                            }
                        }
                    }
                }
            }
            catch {}

            // The live segment is added in any state with end = now, unless its document and file
            // are hidden. Unlike the SQL, placeholder names are not filtered here and are dropped
            // later in the loop.
            if (HtmlBuilder.Tracker != null)
            {
                var (currentState, currentDocName, currentStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
                if (currentState != null && currentDocName != null && currentStart > 0)
                {
                    string currentFid = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
                    if (!IsHidden(currentDocName, currentFid))
                        rows.Add((currentDocName, currentFid, currentState, currentStart, now));
                }
            }

            var projectSessions = new Dictionary<string, List<(string state, long start, long end)>>();

            foreach (var r in rows)
            {
                // The key is fileId|doc, for example abc|Bracket, so the same document name under
                // two file ids gives two sessions.
                string key = r.fileId + "|" + r.doc;
                if (!projectSessions.ContainsKey(key))
                    projectSessions[key] = new List<(string, long, long)>();
                projectSessions[key].Add((r.state, r.start, r.end));
            }

            var sessions = new List<(string doc, string fileId, long start, long end, long active, long idle, bool isActive)>();

            string currentFileId = "";
            string currentDoc = "";
            // Only an ACTIVE live segment marks its session as active. An IDLE one leaves both
            // strings empty.
            if (HtmlBuilder.Tracker != null)
            {
                var (currentState, currentDocName, currentStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
                if (currentState == "ACTIVE")
                {
                    currentFileId = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
                    currentDoc = currentDocName ?? "";
                }
            }

            foreach (var kv in projectSessions)
            {
                // A count of 2 splits at the first bar only. abc|A|B gives the file id abc and the
                // document A|B.
                var parts = kv.Key.Split(new[] { '|' }, 2);
                string fileId = parts[0];
                string doc = parts.Length > 1 ? parts[1] : "";
                var evs = kv.Value;
                evs.Sort((a, b) => a.start.CompareTo(b.start));

                long activeSeconds = 0;
                long idleSeconds = 0;
                long sessionStart = 0;
                long sessionEnd = 0;

                foreach (var ev in evs)
                {
                    // Each segment is clipped to today. A segment from 23:30 yesterday to 00:20
                    // today adds 1200 seconds.
                    long evStart = Math.Max(ev.start, dayStart);
                    long evEnd = Math.Min(ev.end, dayEnd);
                    long evLength = Math.Max(0, evEnd - evStart);

                    if (ev.state == "ACTIVE")
                    {
                        // Segments are sorted, so the session begins at the first ACTIVE segment.
                        // IDLE time before it is ignored. For IDLE 09:00–09:10, ACTIVE 09:10–09:40
                        // and IDLE 09:40–09:45, the result is start 09:10, end 09:45, 1800 active
                        // and 300 idle seconds.
                        if (sessionStart == 0) sessionStart = evStart;
                        activeSeconds += evLength;
                        sessionEnd = Math.Max(sessionEnd, evEnd);
                    }
                    else if (ev.state == "IDLE" && sessionStart > 0)
                    {
                        idleSeconds += evLength;
                        sessionEnd = Math.Max(sessionEnd, evEnd);
                    }
                }

                // A document with only idle time today has sessionStart 0 and produces no session.
                if (sessionStart > 0)
                {
                    sessions.Add((doc, fileId, sessionStart, sessionEnd, activeSeconds, idleSeconds, doc == currentDoc && fileId == currentFileId));
                }
            }

            sessions.Sort((a, b) => a.start.CompareTo(b.start));

            var fileProjectMap = GetFileProjectMap();

            long totalActive = 0;
            long totalIdle = 0;
            bool hasActiveTime = false;
            bool hasIdleTime = false;

            foreach (var s in sessions)
            {
                // Totals sum per-session display minutes. The has flags let FmtMinutesDashboard
                // tell true zero from a few seconds that round down.
                totalActive += TimeFmt.SecsToDisplayMinutes(s.active);
                totalIdle += TimeFmt.SecsToDisplayMinutes(s.idle);
                if (s.active > 0) hasActiveTime = true;
                if (s.idle > 0) hasIdleTime = true;
            }

            var sb = new System.Text.StringBuilder();
            sb.Append("{\"stats\":{");
            sb.Append("\"activeTime\":\"" + TimeFmt.FmtMinutesDashboard(totalActive, hasActiveTime) + "\",");
            sb.Append("\"idleTime\":\"" + TimeFmt.FmtMinutesDashboard(totalIdle, hasIdleTime) + "\",");
            sb.Append("\"totalTime\":\"" + TimeFmt.FmtMinutes(totalActive + totalIdle) + "\"");
            sb.Append("},\"sessions\":[");

            bool first = true;
            foreach (var s in sessions)
            {
                // The SQL already excludes these names, so this check only catches the live
                // segment added from the tracker. Each one skipped is logged.
                if (s.doc == "(none)" || s.doc == "(error)")
                {
                    string logPath = Path.Combine(DataDir, "sw_events.log");
                    File.AppendAllText(logPath, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + " | HIDDEN_INVALID_DOC | doc=" + s.doc + " | fileId=" + s.fileId + "\n");
                    continue;
                }

                if (!first) sb.Append(",");
                first = false;

                var st = DateTimeOffset.FromUnixTimeSeconds(s.start).ToLocalTime();
                var en = DateTimeOffset.FromUnixTimeSeconds(s.end).ToLocalTime();
                // Local start and end, for example 09:10 - 09:45.
                string timeWindow = st.ToString("HH:mm") + " - " + en.ToString("HH:mm");

                string projectName = "";
                // The project name comes from the case-insensitive file_id map and stays empty for
                // unassigned files.
                if (fileProjectMap.TryGetValue(s.fileId, out string pName)) projectName = pName;

                sb.Append("{");
                sb.Append("\"projects\":\"" + EscJson(s.doc) + "\",");
                sb.Append("\"file_id\":\"" + EscJson(s.fileId) + "\",");
                sb.Append("\"project_name\":\"" + EscJson(projectName) + "\",");
                sb.Append("\"sessionTime\":\"" + timeWindow + "\",");
                sb.Append("\"activeTime\":\"" + TimeFmt.FmtMinutesDashboard(TimeFmt.SecsToDisplayMinutes(s.active), s.active > 0) + "\",");
                sb.Append("\"idleTime\":\"" + TimeFmt.FmtMinutesDashboard(TimeFmt.SecsToDisplayMinutes(s.idle), s.idle > 0) + "\",");
                sb.Append("\"totalTime\":\"" + TimeFmt.FmtMinutes(TimeFmt.SecsToDisplayMinutes(s.active) + TimeFmt.SecsToDisplayMinutes(s.idle)) + "\",");
                sb.Append("\"isActive\":" + (s.isActive ? "true" : "false"));
                sb.Append("}");
            }

            sb.Append("]}");
            return sb.ToString();
        }
        catch
        {
            // On any error the page still gets well-formed JSON with zero totals and no sessions.
            return "{\"stats\":{\"activeTime\":\"0m\",\"idleTime\":\"0m\",\"totalTime\":\"0m\"},\"sessions\":[]}";
        }
    }

    /// <summary>
    /// Sends per-document history totals for the range. Both arguments at 0 mean all time, which is
    /// how hideProject refreshes it.
    /// </summary>
    private async void SendHistoryData(long fromTs = 0, long toTs = 0)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;

            string payload = await Task.Run(() => BuildHistoryPayload(fromTs, toTs));
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('updateHistory', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    /// <summary>
    /// Reads "from":"yyyy-MM-dd" and returns local midnight of that date in Unix seconds. A missing
    /// or differently shaped value gives 0, which callers treat as no lower bound.
    /// </summary>
    private static long ParseFrom(string j)
    {
        var m = System.Text.RegularExpressions.Regex.Match(j ?? "", "\"from\"\\s*:\\s*\"(\\d{4}-\\d{2}-\\d{2})\"");
        if (!m.Success) return 0;
        // from is inclusive — start at midnight of that date
        return new DateTimeOffset(DateTime.Parse(m.Groups[1].Value).Date).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Returns an exclusive upper bound. A to of the 10th of a month gives midnight starting the
    /// 11th, so the whole 10th is included. A missing value gives 0, meaning up to now.
    /// </summary>
    private static long ParseTo(string j)
    {
        var m = System.Text.RegularExpressions.Regex.Match(j ?? "", "\"to\"\\s*:\\s*\"(\\d{4}-\\d{2}-\\d{2})\"");
        if (!m.Success) return 0;
        // to is inclusive — end at midnight of the NEXT day so the whole day is included
        var toDate = DateTime.Parse(m.Groups[1].Value).Date;
        return new DateTimeOffset(toDate.AddDays(1)).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Sums ACTIVE and IDLE seconds per file and document, with each segment clipped to the range.
    /// Hidden projects and placeholder names are excluded, and the live segment's overlap is added.
    /// On any error the result is an empty array.
    /// </summary>
    private string BuildHistoryPayload(long fromTs = 0, long toTs = 0)
    {
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var combined = new Dictionary<string, (string doc, string fileId, long active, long idle)>();

            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // MAX(start, @lo) and MIN(end, @hi) clip each segment. A segment starting 1800
                    // seconds before @lo and ending 600 seconds after it adds 600 seconds.
                    cmd.CommandText = @"
                        SELECT seg.doc_name, seg.file_id,
                               SUM(CASE WHEN seg.state='ACTIVE' THEN MAX(0, MIN(COALESCE(seg.end_ts,@now),@hi) - MAX(seg.start_ts,@lo)) ELSE 0 END),
                               SUM(CASE WHEN seg.state='IDLE'   THEN MAX(0, MIN(COALESCE(seg.end_ts,@now),@hi) - MAX(seg.start_ts,@lo)) ELSE 0 END)
                        FROM segments seg
                        LEFT JOIN hidden_projects hp ON seg.doc_name = hp.doc_name AND seg.file_id = hp.file_id
                        WHERE hp.doc_name IS NULL
                          AND seg.doc_name != '(none)'
                          AND seg.doc_name != '(error)'
                          AND seg.start_ts < @hi
                          AND COALESCE(seg.end_ts,@now) >= @lo
                        GROUP BY seg.doc_name, seg.file_id
                        ORDER BY SUM(CASE WHEN seg.state='ACTIVE' THEN MAX(0, MIN(COALESCE(seg.end_ts,@now),@hi) - MAX(seg.start_ts,@lo)) ELSE 0 END) DESC";
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.Parameters.AddWithValue("@lo", fromTs > 0 ? fromTs : 0L);
                    // With no range, @lo is 0 and @hi is now + 1, so every segment that has
                    // started is included in full.
                    cmd.Parameters.AddWithValue("@hi", toTs > 0 ? toTs : now + 1L);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string doc = r.GetString(0);
                            string fid = r.GetString(1);
                            string key = fid + "|" + doc;
                            combined[key] = (doc, fid, r.GetInt64(2), r.GetInt64(3));
                        }
                    }
                }
            }

            if (HtmlBuilder.Tracker != null)
            {
                var (liveState, liveDoc, liveStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
                string liveFid = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
                bool unboundedHistory = fromTs == 0 && toTs == 0;
                long liveRangeFrom = fromTs > 0 ? fromTs : 0L;
                long liveRangeTo   = toTs > 0 ? toTs : (now + 1);
                // With no range, the live segment counts from its start to now. Otherwise its
                // overlap with the range is taken. A segment that started an hour before the range
                // opened, with now two hours into the range, adds 7200 seconds.
                long liveOverlap   = unboundedHistory ? (now - liveStart) : Math.Max(0, Math.Min(now, liveRangeTo) - Math.Max(liveStart, liveRangeFrom));
                if (liveState != null && liveDoc != null && liveStart > 0 && liveOverlap > 0 && !IsHidden(liveDoc, liveFid))
                {
                    string key = liveFid + "|" + liveDoc;
                    // The live segment may belong to a file with no stored rows yet, so an empty
                    // entry is created before adding its time to the column for its state.
                    if (!combined.ContainsKey(key)) combined[key] = (liveDoc, liveFid, 0, 0);
                    var cur = combined[key];
                    combined[key] = (cur.doc, cur.fileId,
                        cur.active + (liveState == "ACTIVE" ? liveOverlap : 0),
                        cur.idle   + (liveState == "IDLE"   ? liveOverlap : 0));
                }
            }

            var fileProjectMap = GetFileProjectMap();
            var sb = new System.Text.StringBuilder();
            sb.Append("[");
            bool first = true;
            foreach (var p in combined.Values)
            {
                // Stored rows already exclude these names, so only the live segment can reach this
                // branch.
                if (p.doc == "(none)" || p.doc == "(error)")
                {
                    string logPath = Path.Combine(DataDir, "sw_events.log");
                    File.AppendAllText(logPath, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + " | HIDDEN_INVALID_DOC | doc=" + p.doc + " | fileId=" + p.fileId + "\n");
                    continue;
                }

                if (!first) sb.Append(",");
                first = false;

                string projectName = "";
                if (fileProjectMap.TryGetValue(p.fileId, out string pName)) projectName = pName;

                sb.Append("{");
                sb.Append("\"project\":\"" + EscJson(p.doc) + "\",");
                sb.Append("\"file_id\":\"" + EscJson(p.fileId) + "\",");
                sb.Append("\"project_name\":\"" + EscJson(projectName) + "\",");
                sb.Append("\"activeTime\":\"" + FmtHm(p.active) + "\",");
                sb.Append("\"idleTime\":\"" + FmtHm(p.idle) + "\",");
                // Per-file times are formatted from seconds. The total is built from display
                // minutes, summed and then formatted.
                sb.Append("\"totalTime\":\"" + TimeFmt.FmtMinutes(TimeFmt.SecsToDisplayMinutes(p.active) + TimeFmt.SecsToDisplayMinutes(p.idle)) + "\"");
                sb.Append("}");
            }
            sb.Append("]");
            return sb.ToString();
        }
        catch
        {
            return "[]";
        }
    }

    private async void SendBrowseHistoryData(int days)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            string payload = await Task.Run(() => BuildBrowseHistoryPayload(days));
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('updateBrowseHistory', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    /// <summary>
    /// Builds a day-by-day list for the last days days. startTs is local midnight (days - 1) days
    /// ago, so 1 means today only and 30 means today and the 29 days before. -1 sets startTs to 0
    /// for all dates. 0 moves the start to tomorrow and matches only the live segment.
    /// </summary>
    private string BuildBrowseHistoryPayload(int days)
    {
        try
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            DateTime today = DateTime.Now;
            DateTime endOfToday = new DateTime(today.Year, today.Month, today.Day, 23, 59, 59);
            // The upper bound is 23:59:59 today, local time.
            long endTs = new DateTimeOffset(endOfToday).ToUnixTimeSeconds();
            long startTs = 0;
            if (days != -1)
            {
                DateTime startDate = new DateTime(today.Year, today.Month, today.Day, 0, 0, 0).AddDays(-(days - 1));
                startTs = new DateTimeOffset(startDate).ToUnixTimeSeconds();
            }

            var rows = new List<(string dateKey, string doc, string fileId, long start, long end, long active)>();
            var idleByDateDoc = new Dictionary<string, long>();

            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // One row per local start date, document and file, with the earliest start,
                    // the latest end capped at now and the ACTIVE seconds. A segment that started
                    // before startTs but runs into the window still appears under its own start
                    // date, with its time unclipped.
                    cmd.CommandText = @"
                        SELECT
                            date(datetime(seg.start_ts, 'unixepoch', 'localtime')) as session_date,
                            seg.doc_name, seg.file_id,
                            MIN(seg.start_ts) as earliest_start,
                            MAX(MIN(COALESCE(seg.end_ts, @now), @now)) as latest_end,
                            COALESCE(SUM(CASE WHEN seg.state = 'ACTIVE' THEN
                                MAX(0, MIN(COALESCE(seg.end_ts, @now), @now) - seg.start_ts)
                            ELSE 0 END), 0) as total_active
                        FROM segments seg
                        LEFT JOIN hidden_projects hp ON seg.doc_name = hp.doc_name AND seg.file_id = hp.file_id
                        WHERE hp.doc_name IS NULL
                          AND seg.start_ts <= @endTs
                          AND COALESCE(seg.end_ts, @now) >= @startTs
                        GROUP BY session_date, seg.doc_name, seg.file_id
                        ORDER BY session_date DESC, earliest_start ASC";
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.Parameters.AddWithValue("@startTs", startTs);
                    cmd.Parameters.AddWithValue("@endTs", endTs);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rows.Add((
                                reader.GetString(0),
                                reader.GetString(1),
                                reader.GetString(2),
                                reader.GetInt64(3),
                                reader.GetInt64(4),
                                reader.GetInt64(5)
                            ));
                        }
                    }
                }

                using (var cmd = conn.CreateCommand())
                {
                    // Idle seconds come from a separate query over IDLE segments that start inside
                    // the window, keyed date|doc|fileId to match the rows above.
                    cmd.CommandText = @"
                        SELECT date(datetime(seg.start_ts, 'unixepoch', 'localtime')) as seg_date,
                               seg.doc_name, seg.file_id,
                               SUM(COALESCE(seg.end_ts, @now) - seg.start_ts) as idle_seconds
                        FROM segments seg
                        LEFT JOIN hidden_projects hp ON seg.doc_name = hp.doc_name AND seg.file_id = hp.file_id
                        WHERE hp.doc_name IS NULL
                          AND seg.state = 'IDLE'
                          AND seg.start_ts >= @startTs AND seg.start_ts <= @endTs
                        GROUP BY seg_date, seg.doc_name, seg.file_id";
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.Parameters.AddWithValue("@startTs", startTs);
                    cmd.Parameters.AddWithValue("@endTs", endTs);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string idleKey = reader.GetString(0) + "|" + reader.GetString(1) + "|" + reader.GetString(2);
                            idleByDateDoc[idleKey] = reader.GetInt64(3);
                        }
                    }
                }
            }

            if (HtmlBuilder.Tracker != null)
            {
                var (liveState, liveDoc, liveStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
                string liveFid = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
                // The live segment is included only when its start falls inside the window and its
                // document and file are not hidden.
                if (liveState != null && liveDoc != null && liveStart > 0 && liveStart >= startTs && liveStart <= endTs && !IsHidden(liveDoc, liveFid))
                {
                    string liveDateKey = DateTimeOffset.FromUnixTimeSeconds(liveStart).ToLocalTime().ToString("yyyy-MM-dd");
                    // Elapsed time goes to the active total for an ACTIVE segment and to the idle
                    // map for an IDLE one. Either way the row's end is extended to now.
                    long liveElapsed = now - liveStart;

                    int existing = rows.FindIndex(r => r.dateKey == liveDateKey && r.doc == liveDoc && r.fileId == liveFid);
                    if (existing >= 0)
                    {
                        var r = rows[existing];
                        rows[existing] = (r.dateKey, r.doc, r.fileId, r.start, Math.Max(r.end, now), r.active + (liveState == "ACTIVE" ? liveElapsed : 0));
                    }
                    else
                    {
                        rows.Add((liveDateKey, liveDoc, liveFid, liveStart, now, liveState == "ACTIVE" ? liveElapsed : 0));
                    }

                    if (liveState == "IDLE")
                    {
                        string idleKey = liveDateKey + "|" + liveDoc + "|" + liveFid;
                        if (!idleByDateDoc.ContainsKey(idleKey)) idleByDateDoc[idleKey] = 0;
                        idleByDateDoc[idleKey] += liveElapsed;
                    }
                }
            }

            var groupedByDate = new Dictionary<string, List<(string project, string timeRange, long active, long idle)>>();
            foreach (var r in rows)
            {
                string idleKey = r.dateKey + "|" + r.doc + "|" + r.fileId;
                long idle = idleByDateDoc.ContainsKey(idleKey) ? idleByDateDoc[idleKey] : 0;

                string startTime = DateTimeOffset.FromUnixTimeSeconds(r.start).ToLocalTime().ToString("HH:mm");
                string endTime = DateTimeOffset.FromUnixTimeSeconds(r.end).ToLocalTime().ToString("HH:mm");

                if (!groupedByDate.ContainsKey(r.dateKey)) groupedByDate[r.dateKey] = new List<(string, string, long, long)>();
                // A null document shows as "Untitled". The time range is the local earliest start
                // and latest end of the day's segments.
                groupedByDate[r.dateKey].Add((r.doc ?? "Untitled", startTime + " - " + endTime, r.active, idle));
            }

            var sortedDates = new List<(string dateKey, string dateDisplay, List<(string project, string timeRange, long active, long idle)> sessions)>();
            foreach (var kv in groupedByDate)
            {
                var dt = DateTime.ParseExact(kv.Key, "yyyy-MM-dd", null);
                sortedDates.Add((kv.Key, dt.ToString("MMMM dd, yyyy"), kv.Value));
            }
            // The yyyy-MM-dd keys are fixed width, so a descending ordinal compare puts the newest
            // date first.
            sortedDates.Sort((a, b) => string.Compare(b.dateKey, a.dateKey, StringComparison.Ordinal));

            var sb = new System.Text.StringBuilder();
            sb.Append("[");
            bool firstDate = true;
            foreach (var d in sortedDates)
            {
                if (!firstDate) sb.Append(",");
                firstDate = false;
                sb.Append("{");
                sb.Append("\"date\":\"" + EscJson(d.dateDisplay) + "\",");
                sb.Append("\"dateKey\":\"" + EscJson(d.dateKey) + "\",");
                // projectCount is the number of rows for that date, one per document and file
                // pair.
                sb.Append("\"projectCount\":" + d.sessions.Count + ",");
                sb.Append("\"projects\":[");
                bool firstProj = true;
                foreach (var s in d.sessions)
                {
                    if (!firstProj) sb.Append(",");
                    firstProj = false;
                    long activeMins = TimeFmt.SecsToDisplayMinutes(s.active);
                    long idleMins = TimeFmt.SecsToDisplayMinutes(s.idle);
                    sb.Append("{");
                    sb.Append("\"project\":\"" + EscJson(s.project) + "\",");
                    sb.Append("\"timeRange\":\"" + EscJson(s.timeRange) + "\",");
                    // Active and idle are formatted from seconds. The total is the sum of both in
                    // display minutes.
                    sb.Append("\"activeTime\":\"" + FmtSeconds(s.active) + "\",");
                    sb.Append("\"idleTime\":\"" + FmtSeconds(s.idle) + "\",");
                    sb.Append("\"totalTime\":\"" + FmtMinutes(activeMins + idleMins) + "\"");
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]");
            return sb.ToString();
        }
        catch
        {
            return "[]";
        }
    }

    private static string FmtSeconds(long seconds) => TimeFmt.FmtSeconds(seconds);
    private static string FmtMinutes(long minutes) => TimeFmt.FmtMinutes(minutes);
    /// <summary>
    /// FmtHm and FmtSeconds give the same output. FmtM converts to display minutes and marks
    /// non-zero input for the dashboard format.
    /// </summary>
    private static string FmtHm(long seconds) => TimeFmt.FmtSeconds(seconds);
    private static string FmtM(long seconds) => TimeFmt.FmtMinutesDashboard(TimeFmt.SecsToDisplayMinutes(seconds), seconds > 0);

    /// <summary>
    /// Sends idle minutes, the signed-in email and the trial fields in one loadSettings event. The
    /// trial JSON is built on a worker thread because BuildTrialStatusJson may make a blocking web
    /// request.
    /// </summary>
    private async void SendSettings()
    {
        try
        {
            // Defaults to 5 when settings.json or its idleMinutes key is missing.
            int idleMinutes = 5;
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);
                var m = System.Text.RegularExpressions.Regex.Match(json, "\"idleMinutes\"\\s*:\\s*(\\d+)");
                if (m.Success) idleMinutes = int.Parse(m.Groups[1].Value);
            }
            string trialStatusJson = await Task.Run(() => BuildTrialStatusJson());
            // Merge trial status fields into the settings payload
            // BuildTrialStatusJson returns {"isPro":...,"trialDaysLeft":...,"trialSecondsLeft":...,...}
            // Extract only the inner fields (skip outer braces)
            string trialInner = trialStatusJson.Trim();
            // The braces are stripped so the trial fields can be appended. {"isPro":false,...}
            // contributes "isPro":false,... after signedInEmail.
            if (trialInner.StartsWith("{") && trialInner.EndsWith("}"))
                trialInner = trialInner.Substring(1, trialInner.Length - 2);
            // A signed-out state always sends an empty email, even if signed_in_email still holds
            // a value.
            string signedInEmail = GetAppState("signed_out") == "1" ? "" : (GetAppState("signed_in_email") ?? "");
            string payload = "{\"idleMinutes\":" + idleMinutes + ",\"signedInEmail\":\"" + EscJson(signedInEmail) + "\"" + (string.IsNullOrEmpty(trialInner) ? "" : "," + trialInner) + "}";
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('loadSettings', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    /// <summary>
    /// Accepts only a non-negative integer for idleMinutes, saves it, passes it to the tracker in
    /// seconds (5 becomes 300) and restarts its countdown. SendDiagnostics then re-reads the file,
    /// so the page shows the stored value.
    /// </summary>
    private void SaveSettingsFromDashboard(string dataStr)
    {
        try
        {
            var idleMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"idleMinutes\"\\s*:\\s*(\\d+)");
            if (!idleMatch.Success) return;

            int idleMinutes = int.Parse(idleMatch.Groups[1].Value);
            SaveSettings(idleMinutes);

            if (HtmlBuilder.Tracker != null)
            {
                HtmlBuilder.Tracker.SetIdleThreshold(idleMinutes * 60);
                HtmlBuilder.Tracker.ResetIdleCountdown();
            }

            SendDiagnostics();
        }
        catch {}
    }

    private void SaveSettings(int idleMinutes)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            // Read, modify, write, so other keys such as install_id and the trial timestamps
            // survive the save.
            var dict = LoadSettingsRaw();
            dict["idleMinutes"] = idleMinutes.ToString();
            WriteSettingsRaw(dict);
        }
        catch {}
    }

    /// <summary>
    /// A flat parser for settings.json built on one regular expression. Keys are word characters.
    /// Values may be quoted and stop at the first quote, comma, brace or whitespace, so
    /// {"idleMinutes":5,"install_id":"abc-123"} yields idleMinutes=5 and install_id=abc-123. A
    /// repeated key keeps its last value. A missing or unreadable file gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> LoadSettingsRaw()
    {
        var dict = new Dictionary<string, string>();
        try
        {
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);
                var matches = System.Text.RegularExpressions.Regex.Matches(json, @"""(\w+)""\s*:\s*""?([^"",}\s]+)""?");
                foreach (System.Text.RegularExpressions.Match m in matches)
                    dict[m.Groups[1].Value] = m.Groups[2].Value;
            }
        }
        catch {}
        return dict;
    }

    /// <summary>
    /// Rewrites the whole file from the dictionary. idleMinutes is written as a bare number and
    /// every other value as a quoted string. Errors are swallowed.
    /// </summary>
    private static void WriteSettingsRaw(Dictionary<string, string> dict)
    {
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("{");
            bool first = true;
            foreach (var kv in dict)
            {
                if (!first) sb.Append(",");
                first = false;
                if (kv.Key == "idleMinutes") sb.Append($"\"{kv.Key}\":{kv.Value}");
                else sb.Append($"\"{kv.Key}\":\"{kv.Value}\"");
            }
            sb.Append("}");
            File.WriteAllText(SettingsPath, sb.ToString());
        }
        catch {}
    }

    /// <summary>
    /// Sends the version, idle minutes and data folder path for the diagnostics panel. The path's
    /// backslashes are escaped twice, once for JSON and once for the script literal.
    /// </summary>
    private async void SendDiagnostics()
    {
        try
        {
            int idleMinutes = 5;
            if (File.Exists(SettingsPath))
            {
                string json = File.ReadAllText(SettingsPath);
                var m = System.Text.RegularExpressions.Regex.Match(json, "\"idleMinutes\"\\s*:\\s*(\\d+)");
                if (m.Success) idleMinutes = int.Parse(m.Groups[1].Value);
            }

            string payload = "{\"version\":\"" + EscJson(CurrentVersion) + "\",\"idle_minutes\":" + idleMinutes + ",\"folder_path\":\"" + EscJson(DataDir) + "\"}";
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('loadDiagnostics', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    /// <summary>
    /// Only backslash and double quote are escaped, in that order, so C:\a"b becomes C:\\a\"b. Null
    /// becomes the empty string.
    /// </summary>
    private static string EscJson(string s)
    {
        return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Appends one line of Unix seconds, ERROR, the context and the full exception text to
    /// sw_events.log, creating the folder if needed. Any failure while logging is ignored.
    /// </summary>
    private static void LogError(string context, Exception ex)
    {
        try
        {
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW");
            string logPath = Path.Combine(dataDir, "sw_events.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath));
            string line = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + " | ERROR | " + context + " | " + ex.ToString() + "\n";
            File.AppendAllText(logPath, line);
        }
        catch { }
    }

    /// <summary>
    /// Decides whether time may be tracked now, without waiting on the network. A stale cache
    /// starts a background refresh, and the current call uses whatever is in memory or stored.
    /// Company installs depend only on the company entitlement. Individual installs fall back to
    /// the trial. Any exception returns false.
    /// </summary>
    public static bool IsTrackingAllowed()
    {
        try
        {
            long nowTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (GetLicenseType() == "company")
            {
                bool cacheFresh = _companyEntCacheActive && (nowTs - _companyEntCacheCheckedAt) < CompanyCacheSeconds;
                if (!cacheFresh)
                    RefreshCompanyEntitlementAsync(nowTs);
                bool companyActive;
                // Any cached company answer is used, even a stale one. Only when no answer has
                // ever been cached does the stored entitlement decide, and then only within the
                // seven-day grace.
                if (_companyEntCacheActive)
                {
                    companyActive = _companyEntCacheValue;
                }
                else
                {
                    var stored = ReadCompanyEntitlement();
                    companyActive = stored.active && (nowTs - stored.ts) < OfflineGraceSeconds;
                }
                if (companyActive)
                {
                    // A positive answer also records was_pro, which later blocks the trial path
                    // once the entitlement lapses.
                    SetAppState("was_pro", "1");
                    return true;
                }
                return false;
            }
            // Runs first so every call also keeps the trial start in step across settings,
            // app_state and the registry.
            long trialExpiresAt = EnsureTrialInitialized(nowTs);
            bool active;
            string status;
            // The static cache is fresh for 300 seconds. After that a refresh starts in the
            // background while this call carries on with the current value.
            bool cacheFreshInd = _staticEntitlementCacheActive && (nowTs - _staticEntitlementCacheCheckedAt) < 300;
            if (!cacheFreshInd)
            {
                string installIdInd = GetOrCreateInstallId();
                if (!string.IsNullOrEmpty(installIdInd))
                    RefreshEntitlementAsync(installIdInd, nowTs);
            }
            if (_staticEntitlementCacheActive)
            {
                active = _staticEntitlementCacheValue;
                status = _staticEntitlementCacheStatus ?? "";
            }
            else
            {
                var last = ReadLastEntitlement();
                // The first tuple element is the stored active flag, so only a stored positive
                // entitlement saved within the last 604,800 seconds counts.
                if (last.exists && (nowTs - last.ts) < OfflineGraceSeconds)
                {
                    active = true;
                    status = string.IsNullOrEmpty(last.status) ? "active" : last.status;
                }
                else
                {
                    active = false;
                    status = "";
                }
            }
            if (active) { SetAppState("was_pro", "1"); return true; }
            // These statuses block tracking even while the trial period has time left.
            if (status == "canceled" || status == "unpaid" || status == "past_due" || status == "incomplete_expired" || status == "signed_in_elsewhere") return false;
            if (GetAppState("signed_out") == "1") return false;
            if (GetAppState("was_pro") == "1") return false;
            // With no entitlement, no blocking status, no sign-out and no earlier subscription,
            // the trial decides. A new install is allowed until 14 days after its trial start.
            return nowTs < trialExpiresAt;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the trial start from settings.json, app_state and the registry, and keeps the
    /// earliest. It writes that value back to each place where it is missing or different, then
    /// returns start + 14 × 86,400 seconds. With settings 1,000,000, registry 900,000 and no
    /// database value, all three become 900,000 and the expiry is 2,109,600.
    /// </summary>
    private static long EnsureTrialInitialized(long nowTs)
    {
        var settings = LoadSettingsRaw();

                    long? settingsTrialStart = null;
        if (settings.TryGetValue("trial_started_at_utc", out string settingsTs) && long.TryParse(settingsTs, out long settingsTsVal))
            settingsTrialStart = settingsTsVal;

        // GetAppState returns null when the table is missing, so the table is created first to let
        // the write below succeed.
        EnsureAppStateTable();
        long? dbTrialStart = null;
        string dbTsStr = GetAppState("trial_started_at_utc");
        if (dbTsStr != null && long.TryParse(dbTsStr, out long dbTsVal))
            dbTrialStart = dbTsVal;
        long? regTrialStart = null;
        string regTsStr = GetRegistryValue("trial_started_at_utc");
        if (regTsStr != null && long.TryParse(regTsStr, out long regTsVal))
            regTrialStart = regTsVal;
        long canonicalTrialStart;
        bool backfilled = false;
        if (settingsTrialStart != null || dbTrialStart != null || regTrialStart != null)
        {
            // Take earliest across all three locations (gaming prevention)
            canonicalTrialStart = long.MaxValue;
            if (settingsTrialStart != null) canonicalTrialStart = Math.Min(canonicalTrialStart, settingsTrialStart.Value);
            if (dbTrialStart != null) canonicalTrialStart = Math.Min(canonicalTrialStart, dbTrialStart.Value);
            if (regTrialStart != null) canonicalTrialStart = Math.Min(canonicalTrialStart, regTrialStart.Value);
        }
        else
        {
            // No stored start anywhere means the trial begins now.
            canonicalTrialStart = nowTs;
        }
        if (settingsTrialStart == null || settingsTrialStart.Value != canonicalTrialStart) { settings["trial_started_at_utc"] = canonicalTrialStart.ToString(); backfilled = true; }
        if (dbTrialStart == null || dbTrialStart.Value != canonicalTrialStart) SetAppState("trial_started_at_utc", canonicalTrialStart.ToString());
        if (regTrialStart == null || regTrialStart.Value != canonicalTrialStart) SetRegistryValue("trial_started_at_utc", canonicalTrialStart.ToString());
        // 14 days is 1,209,600 seconds. The expiry is also stored in settings, but only the
        // returned value is used by callers here.
        long canonicalTrialExpiresAt = canonicalTrialStart + (TrialDays * 24L * 60L * 60L);
        string settingsExpiresStr;
        if (!settings.TryGetValue("trial_expires_at_utc", out settingsExpiresStr) || settingsExpiresStr != canonicalTrialExpiresAt.ToString()) { settings["trial_expires_at_utc"] = canonicalTrialExpiresAt.ToString(); backfilled = true; }
        // settings.json is rewritten only when the start or expiry in it changed.
        if (backfilled) WriteSettingsRaw(settings);
        return canonicalTrialExpiresAt;
    }

    /// <summary>
    /// Creates the key–value table used for all persisted licence, trial and sign-in flags.
    /// Failures are swallowed.
    /// </summary>
    private static void EnsureAppStateTable()
    {
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS app_state (key TEXT PRIMARY KEY, value TEXT)";
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch {}
    }

    // ---- License type ("individual" | "company") ----
    // Stored in app_state + registry; migrated lazily from the registry on first read.
    private static string GetLicenseType()
    {
        // app_state wins over the registry. When only the registry has a type, it and any company
        // key are copied into app_state so later reads stop at the first lookup. With neither, the
        // type is individual.
        string dbVal = GetAppState("license_type");
        if (!string.IsNullOrEmpty(dbVal)) return dbVal;

        // Lazy migration from registry on first read
        string regVal = GetRegistryValue("license_type");
        if (!string.IsNullOrEmpty(regVal))
        {
            SetAppState("license_type", regVal);
            string regKey = GetRegistryValue("company_license_key");
            if (!string.IsNullOrEmpty(regKey)) SetAppState("company_license_key", regKey);
            return regVal;
        }

        return "individual"; // default
    }

    /// <summary>
    /// Writes the type to both stores. Null becomes individual.
    /// </summary>
    private static void SetLicenseType(string t)
    {
        string val = t ?? "individual";
        SetAppState("license_type", val);
        SetRegistryValue("license_type", val);
    }

    /// <summary>
    /// Same lookup order and copy into app_state as GetLicenseType. Returns the empty string when
    /// neither store has a key.
    /// </summary>
    private static string GetCompanyLicenseKey()
    {
        string dbVal = GetAppState("company_license_key");
        if (!string.IsNullOrEmpty(dbVal)) return dbVal;

        string regVal = GetRegistryValue("company_license_key");
        if (!string.IsNullOrEmpty(regVal))
        {
            SetAppState("company_license_key", regVal);
            return regVal;
        }

        return "";
    }

    /// <summary>
    /// With Active false, the next check falls back to the stored company entitlement and starts a
    /// new background refresh.
    /// </summary>
    private static void ClearCompanyEntitlementCache()
    {
        _companyEntCacheActive = false;
        _companyEntCacheValue = false;
        _companyEntCacheStatus = "";
        _companyEntCacheOrg = "";
        _companyEntCacheCheckedAt = 0;
    }

    /// <summary>
    /// Stores the last company answer in app_state so it can stand in for up to seven days when no
    /// cached value is in memory.
    /// </summary>
    private static void PersistCompanyEntitlement(bool active, string status, string org, long ts)
    {
        try
        {
            EnsureAppStateTable();
            SetAppState("company_last_active", active ? "1" : "0");
            SetAppState("company_last_status", status ?? "");
            SetAppState("company_last_org", org ?? "");
            SetAppState("company_last_ts", ts.ToString());
        }
        catch { }
    }

    /// <summary>
    /// A missing timestamp parses to 0, so now minus 0 always exceeds the grace period.
    /// </summary>
    private static (bool active, string status, string org, long ts) ReadCompanyEntitlement()
    {
        try
        {
            bool active = GetAppState("company_last_active") == "1";
            string status = GetAppState("company_last_status") ?? "";
            string org    = GetAppState("company_last_org") ?? "";
            long ts = 0;
            long.TryParse(GetAppState("company_last_ts") ?? "0", out ts);
            return (active, status, org, ts);
        }
        catch { return (false, "", "", 0); }
    }

    /// <summary>
    /// Synchronous variant: returns the cache when fresh, otherwise makes a blocking request and
    /// caches and stores the answer. If the request fails, a stored active answer within the grace
    /// is returned with offline true, and otherwise (false, "offline").
    /// </summary>
    private static (bool active, string status, string org, bool offline) GetCompanyEntitlement(long nowTs)
    {
        if (_companyEntCacheActive && (nowTs - _companyEntCacheCheckedAt) < CompanyCacheSeconds)
            return (_companyEntCacheValue, _companyEntCacheStatus, _companyEntCacheOrg, false);

        try
        {
            string installId = GetOrCreateInstallId();
            // The t parameter carries the current Unix seconds, so requests made in different
            // seconds use different URLs.
            string url = CompanyEntitlementUrl + "?install_id=" + Uri.EscapeDataString(installId) + "&t=" + nowTs.ToString();
            string resp;
            using (var wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "AlnoNor/1.0");
                resp = wc.DownloadString(url);
            }
            // The body is matched with regular expressions. active is true only if "active": true
            // appears somewhere in it. A missing status or org becomes empty.
            bool active = System.Text.RegularExpressions.Regex.IsMatch(resp, @"""active""\s*:\s*true");
            var statusM = System.Text.RegularExpressions.Regex.Match(resp, @"""status""\s*:\s*""([^""]*)""");
            var orgM    = System.Text.RegularExpressions.Regex.Match(resp, @"""org""\s*:\s*""([^""]*)""");
            string status = statusM.Success ? statusM.Groups[1].Value : "";
            string org    = orgM.Success    ? orgM.Groups[1].Value    : "";

            _companyEntCacheActive   = true;
            _companyEntCacheValue    = active;
            _companyEntCacheStatus   = status;
            _companyEntCacheOrg      = org;
            _companyEntCacheCheckedAt = nowTs;

            PersistCompanyEntitlement(active, status, org, nowTs);
            return (active, status, org, false);
        }
        catch
        {
            var stored = ReadCompanyEntitlement();
            if (stored.active && (nowTs - stored.ts) < OfflineGraceSeconds)
                return (true, string.IsNullOrEmpty(stored.status) ? "active" : stored.status, stored.org, true);
            return (false, "offline", "", true);
        }
    }

    /// <summary>
    /// Fire-and-forget refresh on the thread pool. A failure or an empty install id leaves the
    /// cache unchanged, so the stale or stored value keeps being used. The pending flag is cleared
    /// in finally on every path.
    /// </summary>
    private static void RefreshCompanyEntitlementAsync(long nowTs)
    {
        if (_companyEntRefreshPending) return;
        _companyEntRefreshPending = true;
        Task.Run(() =>
        {
            try
            {
                string installId = GetOrCreateInstallId();
                if (string.IsNullOrEmpty(installId)) return;
                string url = CompanyEntitlementUrl + "?install_id=" + Uri.EscapeDataString(installId) + "&t=" + nowTs.ToString();
                string resp;
                using (var wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "AlnoNor/1.0");
                    resp = wc.DownloadString(url);
                }
                bool active = System.Text.RegularExpressions.Regex.IsMatch(resp, @"""active""\s*:\s*true");
                var statusM = System.Text.RegularExpressions.Regex.Match(resp, @"""status""\s*:\s*""([^""]*)""");
                var orgM    = System.Text.RegularExpressions.Regex.Match(resp, @"""org""\s*:\s*""([^""]*)""");
                string status = statusM.Success ? statusM.Groups[1].Value : "";
                string org    = orgM.Success    ? orgM.Groups[1].Value    : "";
                // The cache time is taken when the answer arrives. The nowTs argument is only used
                // in the URL.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                _companyEntCacheActive    = true;
                _companyEntCacheValue     = active;
                _companyEntCacheStatus    = status;
                _companyEntCacheOrg       = org;
                _companyEntCacheCheckedAt = now;
                PersistCompanyEntitlement(active, status, org, now);
            }
            catch { }
            finally { _companyEntRefreshPending = false; }
        });
    }

    /// <summary>
    /// Sends the key and install id to the activate endpoint and returns the server's JSON
    /// unchanged, for the page to read. On ok and active, the install switches to company mode,
    /// clears signed_out, sets was_pro and stores an active entitlement.
    /// </summary>
    private static string ActivateCompanyKey(string licenseKey)
    {
        // Input is trimmed and upper-cased, so " ab12-cd34 " is sent as AB12-CD34. An empty key is
        // rejected without a request.
        string key = (licenseKey ?? "").Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(key))
            return "{\"ok\":false,\"error\":\"empty_key\",\"message\":\"Please enter a license key.\"}";

        try
        {
            string installId = GetOrCreateInstallId();
            string payload = "{\"license_key\":\"" + EscJson(key) + "\",\"install_id\":\"" + EscJson(installId) + "\",\"label\":\"\",\"platform\":\"solidworks\"}";
            string resp;
            using (var wc = new WebClient())
            {
                wc.Headers.Add("Content-Type", "application/json");
                wc.Headers.Add("User-Agent", "AlnoNor/1.0");
                resp = wc.UploadString(CompanyActivateUrl, payload);
            }

            bool ok     = System.Text.RegularExpressions.Regex.IsMatch(resp, @"""ok""\s*:\s*true");
            bool active = System.Text.RegularExpressions.Regex.IsMatch(resp, @"""active""\s*:\s*true");

            if (ok && active)
            {
                var statusM = System.Text.RegularExpressions.Regex.Match(resp, @"""status""\s*:\s*""([^""]*)""");
                var orgM    = System.Text.RegularExpressions.Regex.Match(resp, @"""org""\s*:\s*""([^""]*)""");
                string status = statusM.Success ? statusM.Groups[1].Value : "active";
                string org    = orgM.Success    ? orgM.Groups[1].Value    : "";

                SetAppState("company_license_key", key);
                SetRegistryValue("company_license_key", key);
                SetLicenseType("company");
                SetAppState("signed_out", "0");
                SetAppState("was_pro", "1");

                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                PersistCompanyEntitlement(true, status, org, now);
                // The memory cache is cleared so the next check starts from the stored active
                // answer and triggers a fresh server query.
                ClearCompanyEntitlementCache();
            }

            return resp;
        }
        catch (WebException wex)
        {
            try
            {
                // An HTTP error response usually carries a JSON body with the server's error, so
                // that body is returned. When no response exists, the null access lands in the
                // inner catch and gives network_error.
                using (var stream = wex.Response.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                    return reader.ReadToEnd();
            }
            catch { return "{\"ok\":false,\"error\":\"network_error\"}"; }
        }
        catch { return "{\"ok\":false,\"error\":\"network_error\"}"; }
    }

    /// <summary>
    /// Asks the server to release this install's seat, then reverts to individual mode and stores
    /// an inactive "released" entitlement. The catch path makes the same local changes, so the
    /// install leaves company mode whether or not the request succeeded. seat_released reports the
    /// server's ok flag.
    /// </summary>
    private static string ReleaseCompanySeat()
    {
        try
        {
            string installId = GetOrCreateInstallId();
            string licenseKey = GetCompanyLicenseKey();
            string payload = "{\"license_key\":\"" + EscJson(licenseKey) + "\",\"install_id\":\"" + EscJson(installId) + "\",\"platform\":\"solidworks\"}";
            string resp = "{\"ok\":true}";
            using (var wc = new WebClient())
            {
                wc.Headers.Add("Content-Type", "application/json");
                wc.Headers.Add("User-Agent", "AlnoNor/1.0");
                resp = wc.UploadString(CompanyReleaseUrl, payload);
            }

            SetLicenseType("individual");
            SetAppState("company_license_key", "");
            SetRegistryValue("company_license_key", "");

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            PersistCompanyEntitlement(false, "released", "", now);
            ClearCompanyEntitlementCache();

            bool released = System.Text.RegularExpressions.Regex.IsMatch(resp, @"""ok""\s*:\s*true");
            return "{\"ok\":true,\"seat_released\":" + (released ? "true" : "false") + "}";
        }
        catch
        {
            SetLicenseType("individual");
            SetAppState("company_license_key", "");
            SetRegistryValue("company_license_key", "");
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            PersistCompanyEntitlement(false, "released", "", now);
            ClearCompanyEntitlementCache();
            return "{\"ok\":true,\"seat_released\":false,\"error\":\"network_error\"}";
        }
    }

    /// <summary>
    /// Returns null for a missing row, a NULL value, or any error such as a missing database or
    /// table.
    /// </summary>
    private static string GetAppState(string key)
    {
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT value FROM app_state WHERE key = @k LIMIT 1";
                    cmd.Parameters.AddWithValue("@k", key);
                    object result = cmd.ExecuteScalar();
                    return (result == null || result == System.DBNull.Value) ? null : result.ToString();
                }
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// INSERT OR REPLACE on the primary key acts as an upsert. Errors, such as a missing app_state
    /// table, are swallowed.
    /// </summary>
    private static void SetAppState(string key, string value)
    {
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT OR REPLACE INTO app_state (key, value) VALUES (@k, @v)";
                    cmd.Parameters.AddWithValue("@k", key);
                    cmd.Parameters.AddWithValue("@v", value);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch {}
    }

    /// <summary>
    /// The three keys read back by ReadLastEntitlement for the individual offline fallback.
    /// </summary>
    private static void PersistLastEntitlement(bool active, string status, long ts)
    {
        try
        {
            EnsureAppStateTable();
            SetAppState("last_entitlement_active", active ? "1" : "0");
            SetAppState("last_entitlement_status", status ?? "");
            SetAppState("last_entitlement_ts", ts.ToString());
        }
        catch {}
    }

    /// <summary>
    /// Zeroing both the flag and the time means the offline fallback grants nothing after sign-out.
    /// </summary>
    private static void ClearLastEntitlement()
    {
        try
        {
            SetAppState("last_entitlement_active", "0");
            SetAppState("last_entitlement_status", "");
            SetAppState("last_entitlement_ts", "0");
        }
        catch {}
    }

    /// <summary>
    /// The first element is the stored active flag, named exists in the tuple. Any error gives
    /// (false, "", 0).
    /// </summary>
    private static (bool exists, string status, long ts) ReadLastEntitlement()
    {
        try
        {
            bool active = GetAppState("last_entitlement_active") == "1";
            string status = GetAppState("last_entitlement_status") ?? "";
            long ts = 0;
            long.TryParse(GetAppState("last_entitlement_ts") ?? "0", out ts);
            return (active, status, ts);
        }
        catch
        {
            return (false, "", 0);
        }
    }

    private const string RegistrySubkey = "Software\\AlnoNor\\SolidWorks";

    /// <summary>
    /// Reads from HKEY_CURRENT_USER. Returns null when the key or value is missing or blank after
    /// trimming.
    /// </summary>
    private static string GetRegistryValue(string name)
    {
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubkey))
            {
                if (key == null) return null;
                var v = key.GetValue(name);
                if (v == null) return null;
                string s = v.ToString().Trim();
                return string.IsNullOrEmpty(s) ? null : s;
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it. Every value is written as a string.
    /// </summary>
    private static void SetRegistryValue(string name, string value)
    {
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubkey))
            {
                if (key != null) key.SetValue(name, value, RegistryValueKind.String);
            }
        }
        catch {}
    }

    /// <summary>
    /// Background refresh of the static individual cache. An active field that is absent or
    /// unreadable counts as false. The cache time is the nowTs argument. The answer is also
    /// persisted for offline use, and an active one sets was_pro. Failures leave the cache
    /// unchanged.
    /// </summary>
    private static void RefreshEntitlementAsync(string installId, long nowTs)
    {
        if (_staticEntitlementRefreshPending) return;
        _staticEntitlementRefreshPending = true;
        Task.Run(() =>
        {
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Headers["User-Agent"] = "AlnoNor-SW/1.0";
                    string url = ApiBase + "/entitlement?install_id=" + Uri.EscapeDataString(installId) + "&platform=solidworks&t=" + nowTs.ToString();
                    string body = wc.DownloadString(url);
                    var activeM = Regex.Match(body, "\"active\"\\s*:\\s*(true|false)");
                    var statusM = Regex.Match(body, "\"status\"\\s*:\\s*\"([^\"]*)\"");
                    bool active = activeM.Success && activeM.Groups[1].Value == "true";
                    _staticEntitlementCacheValue = active;
                    _staticEntitlementCacheStatus = statusM.Success ? statusM.Groups[1].Value : "";
                    _staticEntitlementCacheCheckedAt = nowTs;
                    _staticEntitlementCacheActive = true;
                    PersistLastEntitlement(active, _staticEntitlementCacheStatus, nowTs);
                    if (active) SetAppState("was_pro", "1");
                }
            }
            catch { }
            finally { _staticEntitlementRefreshPending = false; }
        });
    }

    /// <summary>
    /// Returns one install id shared by settings.json and the registry. The settings value wins,
    /// then the registry, then a new GUID, and the result is written back to whichever store
    /// differs. If anything throws, a new GUID is returned without being stored.
    /// </summary>
    private static string GetOrCreateInstallId()
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            var settings = LoadSettingsRaw();
            string settingsId = settings.ContainsKey("install_id") && !string.IsNullOrEmpty(settings["install_id"]) ? settings["install_id"] : null;
            string registryId = GetRegistryValue("install_id");
            string canonicalId = !string.IsNullOrEmpty(settingsId) ? settingsId : !string.IsNullOrEmpty(registryId) ? registryId : Guid.NewGuid().ToString();
            long backfillNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool changed = false;
            if (settingsId != canonicalId) { settings["install_id"] = canonicalId; changed = true; }
            // Also writes a trial start of now into settings when none is there.
            // EnsureTrialInitialized keeps the earliest start across stores, so an older start
            // elsewhere still wins.
            if (!settings.ContainsKey("trial_started_at_utc")) { settings["trial_started_at_utc"] = backfillNow.ToString(); changed = true; }
            if (changed) WriteSettingsRaw(settings);
            if (registryId != canonicalId) SetRegistryValue("install_id", canonicalId);
            return canonicalId;
        }
        catch
        {
            return Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// Builds the trialStatus JSON for the page. Company installs are reported from the company
    /// cache or stored state. Individual installs use the 30-second instance cache or a blocking
    /// request. The status then follows this order: subscribed, canceled, blocked (signed out,
    /// earlier subscriber or signed in elsewhere), trial countdown. Any error gives an expired,
    /// offline answer.
    /// </summary>
    private string BuildTrialStatusJson()
    {
        try
        {
            long nowTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            long trialExpiresAt = EnsureTrialInitialized(nowTs);
            string installId = GetOrCreateInstallId();
            {
                // 1,209,600 seconds before the expiry, which is the same start
                // EnsureTrialInitialized settled on.
                long recomputedStartedAt = trialExpiresAt - (TrialDays * 24L * 60L * 60L);

                if (GetLicenseType() == "company")
                {
                    bool cacheFresh = _companyEntCacheActive && (nowTs - _companyEntCacheCheckedAt) < CompanyCacheSeconds;
                    if (!cacheFresh) RefreshCompanyEntitlementAsync(nowTs);

                    bool companyActive;
                    string companyStatus, companyOrg;
                    bool cachingFromFallback;
                    if (_companyEntCacheActive)
                    {
                        companyActive     = _companyEntCacheValue;
                        companyStatus     = _companyEntCacheStatus ?? "";
                        companyOrg        = _companyEntCacheOrg ?? "";
                        cachingFromFallback = false;
                    }
                    else
                    {
                        var stored = ReadCompanyEntitlement();
                        bool withinGrace = stored.active && (nowTs - stored.ts) < OfflineGraceSeconds;
                        companyActive     = withinGrace;
                        // When the stored status is empty, it is reported as active within the
                        // grace and inactive otherwise.
                        companyStatus     = string.IsNullOrEmpty(stored.status) ? (withinGrace ? "active" : "inactive") : stored.status;
                        companyOrg        = stored.org ?? "";
                        cachingFromFallback = true;
                    }

                    // Company answers always report wasPro true and zero trial time. trialExpired
                    // is simply the inverse of companyActive.
                    return "{\"isPro\":" + (companyActive ? "true" : "false")
                        + ",\"licenseType\":\"company\""
                        + ",\"companyActive\":" + (companyActive ? "true" : "false")
                        + ",\"companyStatus\":\"" + EscJson(companyStatus) + "\""
                        + ",\"org\":\"" + EscJson(companyOrg) + "\""
                        + ",\"offline\":" + (cachingFromFallback ? "true" : "false")
                        + ",\"trialExpired\":" + (companyActive ? "false" : "true")
                        + ",\"trialDaysLeft\":0"
                        + ",\"trialSecondsLeft\":0"
                        + ",\"trialStartedAtUtc\":" + recomputedStartedAt.ToString()
                        + ",\"trialExpiresAtUtc\":" + trialExpiresAt.ToString()
                        + ",\"subscriptionEnded\":false"
                        + ",\"signedOut\":false"
                        + ",\"signedInElsewhere\":false"
                        + ",\"wasPro\":true}";
                }

            bool isPro = false;
            bool offline = false;
            string entStatus = "";
            // A cache time of 0 makes the age larger than 30 seconds, so the first call always
            // makes a request.
            long cacheAge = nowTs - _entitlementCacheCheckedAt;
            if (_entitlementCacheActive && cacheAge < EntitlementCacheSeconds)
            {
                isPro = _entitlementCacheValue;
                entStatus = _entitlementCacheStatus;
            }
            else
            {
                try
                {
                    string url = ApiBase + "/entitlement?install_id=" + Uri.EscapeDataString(installId) + "&platform=solidworks&t=" + nowTs.ToString();
                    using (var wc = new WebClient())
                    {
                        wc.Headers["User-Agent"] = "AlnoNor-SW/1.0";
                        string body = wc.DownloadString(url);
                        var activeM = Regex.Match(body, "\"active\"\\s*:\\s*(true|false)");
                        var statusM = Regex.Match(body, "\"status\"\\s*:\\s*\"([^\"]*)\"");
                        var intervalM = Regex.Match(body, "\"interval\"\\s*:\\s*\"([^\"]*)\"");
                        if (activeM.Success) isPro = activeM.Groups[1].Value == "true";
                        if (statusM.Success) entStatus = statusM.Groups[1].Value;
                        if (intervalM.Success) _entitlementCacheInterval = intervalM.Groups[1].Value;
                        _entitlementCacheValue = isPro;
                        _entitlementCacheStatus = entStatus;
                        _entitlementCacheCheckedAt = nowTs;
                        _entitlementCacheActive = true;
                    }
                }
                catch (Exception entEx)
                {
                    offline = true;
                    LogError("BuildTrialStatusJson_entitlement", entEx);
                    // When the request fails, any earlier cached answer is used regardless of its
                    // age, and the answer is marked offline.
                    if (_entitlementCacheActive) { isPro = _entitlementCacheValue; entStatus = _entitlementCacheStatus; }
                }
            }

            if (isPro)
            {
                string email = GetAppState("signed_out") == "1" ? "" : (GetAppState("signed_in_email") ?? "");
                // A subscribed answer reports wasPro false and includes the email, unless signed
                // out, and the billing interval.
                return "{\"isPro\":true,\"trialExpired\":false,\"trialDaysLeft\":0,\"trialSecondsLeft\":0,\"trialStartedAtUtc\":" + recomputedStartedAt.ToString() + ",\"trialExpiresAtUtc\":" + trialExpiresAt.ToString() + ",\"offline\":" + (offline ? "true" : "false") + ",\"email\":\"" + EscJson(email) + "\",\"interval\":\"" + EscJson(_entitlementCacheInterval ?? "") + "\",\"wasPro\":false}";
            }

            if (entStatus == "canceled")
            {
                return "{\"isPro\":false,\"trialExpired\":true,\"trialDaysLeft\":0,\"trialSecondsLeft\":0,\"trialStartedAtUtc\":" + recomputedStartedAt.ToString() + ",\"trialExpiresAtUtc\":" + trialExpiresAt.ToString() + ",\"offline\":" + (offline ? "true" : "false") + ",\"subscriptionEnded\":true,\"signedOut\":false,\"signedInElsewhere\":false,\"wasPro\":true}";
            }

            bool isSignedOut = GetAppState("signed_out") == "1";
            bool wasPro = GetAppState("was_pro") == "1";
            bool signedInElsewhere = entStatus == "signed_in_elsewhere";
            // Any of these three conditions reports the trial as expired, whatever time is left,
            // with flags telling the page which one applied.
            if (isSignedOut || wasPro || signedInElsewhere)
            {
                return "{\"isPro\":false,\"trialExpired\":true,\"trialDaysLeft\":0,\"trialSecondsLeft\":0,\"trialStartedAtUtc\":" + recomputedStartedAt.ToString() + ",\"trialExpiresAtUtc\":" + trialExpiresAt.ToString() + ",\"offline\":" + (offline ? "true" : "false") + ",\"subscriptionEnded\":false,\"signedOut\":" + (isSignedOut ? "true" : "false") + ",\"signedInElsewhere\":" + (signedInElsewhere ? "true" : "false") + ",\"wasPro\":" + (wasPro ? "true" : "false") + "}";
            }

            bool trialExpired = nowTs >= trialExpiresAt;
            long secsLeft = Math.Max(0, trialExpiresAt - nowTs);
            // Days left are rounded up. 90,000 seconds gives 2 days, 86,400 gives 1, and 0 gives
            // 0.
            long daysLeft = secsLeft > 0 ? (long)Math.Ceiling(secsLeft / 86400.0) : 0;
            return "{\"isPro\":false,\"trialExpired\":" + (trialExpired ? "true" : "false") + ",\"trialDaysLeft\":" + daysLeft.ToString() + ",\"trialSecondsLeft\":" + secsLeft.ToString() + ",\"trialStartedAtUtc\":" + recomputedStartedAt.ToString() + ",\"trialExpiresAtUtc\":" + trialExpiresAt.ToString() + ",\"offline\":" + (offline ? "true" : "false") + ",\"subscriptionEnded\":false,\"signedOut\":false,\"signedInElsewhere\":false,\"wasPro\":false}";
            } // end recomputedStartedAt block
        }
        catch
        {
            return "{\"isPro\":false,\"trialExpired\":true,\"trialDaysLeft\":0,\"trialSecondsLeft\":0,\"trialStartedAtUtc\":0,\"trialExpiresAtUtc\":0,\"offline\":true,\"wasPro\":false}";
        }
    }

    /// <summary>
    /// Sends trialStatus and copies the instance cache into the static one, so IsTrackingAllowed
    /// sees the answer just fetched. Only the value and time are copied. The static status keeps
    /// what RefreshEntitlementAsync or HandleVerifyOtp last stored.
    /// </summary>
    private async void SendTrialStatus()
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            string payload = await Task.Run(() => BuildTrialStatusJson());
            // Extract cached fields for static cache
            if (_entitlementCacheActive)
            {
                _staticEntitlementCacheValue = _entitlementCacheValue;
                _staticEntitlementCacheCheckedAt = _entitlementCacheCheckedAt;
                _staticEntitlementCacheActive = true;
            }
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('trialStatus', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    /// <summary>
    /// Asks the server for a checkout session and opens the returned URL in the default browser.
    /// The plan defaults to monthly and the licence type to individual. A company request carries a
    /// seat count of at least 3, so 1 becomes 3.
    /// </summary>
    private async void HandleSubscribe(string dataStr)
    {
        try
        {
            string plan = "monthly";
            var planMatch = Regex.Match(dataStr, "\"plan\"\\s*:\\s*\"([^\"]*)\"");
            if (planMatch.Success) plan = planMatch.Groups[1].Value;
            
            string licenseType = "individual";
            var ltMatch = Regex.Match(dataStr, "\"license_type\"\\s*:\\s*\"([^\"]*)\"");
            if (ltMatch.Success) licenseType = ltMatch.Groups[1].Value;

            int seats = 3;
            var seatsMatch = Regex.Match(dataStr, "\"seats\"\\s*:\\s*(\\d+)");
            if (seatsMatch.Success) int.TryParse(seatsMatch.Groups[1].Value, out seats);
            if (seats < 3) seats = 3;

            string installId = GetOrCreateInstallId();
            string body = licenseType == "company"
                ? "{\"install_id\":\"" + installId + "\",\"plan\":\"" + plan + "\",\"platform\":\"solidworks\",\"license_type\":\"company\",\"seats\":" + seats + "}"
                : "{\"install_id\":\"" + installId + "\",\"plan\":\"" + plan + "\",\"platform\":\"solidworks\"}";

            string url = await Task.Run(() => {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers["Content-Type"] = "application/json";
                        wc.Headers["User-Agent"] = "AlnoNor-SW/1.0";
                        string response = wc.UploadString(ApiBase + "/create-checkout-session", body);
                        var m = Regex.Match(response, "\"url\"\\s*:\\s*\"([^\"]+)\"");
                        // JSON may escape slashes as \/, which is undone before the URL is opened.
                        if (m.Success) return m.Groups[1].Value.Replace("\\/", "/");
                    }
                }
                catch { }
                return null;
            });

            // When the request fails or no url comes back, nothing opens and the page is not told.
            if (!string.IsNullOrEmpty(url))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
        }
        catch {}
    }

    /// <summary>
    /// Same flow as HandleSubscribe for the billing portal, keyed only by the install id.
    /// </summary>
    private async void HandleManageSubscription()
    {
        try
        {
            string installId = GetOrCreateInstallId();
            string body = "{\"install_id\":\"" + installId + "\"}";

            string url = await Task.Run(() => {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers["Content-Type"] = "application/json";
                        wc.Headers["User-Agent"] = "AlnoNor-SW/1.0";
                        string response = wc.UploadString(ApiBase + "/create-portal-session", body);
                        var m = Regex.Match(response, "\"url\"\\s*:\\s*\"([^\"]+)\"");
                        if (m.Success) return m.Groups[1].Value.Replace("\\/", "/");
                    }
                }
                catch { }
                return null;
            });

            if (!string.IsNullOrEmpty(url))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
        }
        catch {}
    }

    /// <summary>
    /// Asks the server to email a sign-in code. The page receives ok true whether or not the
    /// request or any other step succeeded.
    /// </summary>
    private async void HandleRequestOtp(string dataStr)
    {
        try
        {
            string email = "";
            var m = Regex.Match(dataStr, "\"email\"\\s*:\\s*\"([^\"]*)\"");
            if (m.Success) email = m.Groups[1].Value.Trim();
            string body = "{\"email\":\"" + EscJson(email) + "\",\"platform\":\"solidworks\"}";
            await Task.Run(() => {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers["Content-Type"] = "application/json";
                        wc.Headers["User-Agent"] = "AlnoNor-SW/1.0";
                        wc.UploadString(ApiBase + "/auth/request-otp", body);
                    }
                }
                catch { }
            });
            SendJsEvent("restoreCodeSent", "{\"ok\":true}");
        }
        catch (Exception ex)
        {
            LogError("HandleRequestOtp", ex);
            SendJsEvent("restoreCodeSent", "{\"ok\":true}");
        }
    }

    /// <summary>
    /// Checks the emailed code. Missing email or code is answered with invalid_code and no request
    /// is made. On success the email is stored, sign-out is cleared, both caches and the stored
    /// entitlement take the server's answer, and the tracker is asked to reset its state.
    /// </summary>
    private async void HandleVerifyOtp(string dataStr)
    {
        try
        {
            string email = "", code = "";
            var em = Regex.Match(dataStr, "\"email\"\\s*:\\s*\"([^\"]*)\"");
            var cm = Regex.Match(dataStr, "\"code\"\\s*:\\s*\"([^\"]*)\"");
            if (em.Success) email = em.Groups[1].Value.Trim();
            if (cm.Success) code = cm.Groups[1].Value.Trim();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code))
            {
                SendJsEvent("restoreResult", "{\"ok\":false,\"error\":\"invalid_code\"}");
                return;
            }

            string installId = GetOrCreateInstallId();
            string body = "{\"email\":\"" + EscJson(email) + "\",\"code\":\"" + EscJson(code) + "\",\"install_id\":\"" + EscJson(installId) + "\",\"platform\":\"solidworks\"}";
            string resp = await Task.Run(() => {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers["Content-Type"] = "application/json";
                        wc.Headers["User-Agent"] = "AlnoNor-SW/1.0";
                        return wc.UploadString(ApiBase + "/auth/verify-otp", body);
                    }
                }
                catch (WebException wex)
                {
                    // An HTTP error status arrives as a WebException whose body holds the server's
                    // JSON error, so it is read and returned like a normal reply.
                    try { using (var r = new System.IO.StreamReader(wex.Response.GetResponseStream())) return r.ReadToEnd(); }
                    catch { return "{\"ok\":false,\"error\":\"network\"}"; }
                }
                catch { return "{\"ok\":false,\"error\":\"network\"}"; }
            });

            // Both ok and linked must be true. Any other reply counts as a failure, and its error
            // text, or "network" when none, goes to the page.
            bool linked = Regex.IsMatch(resp, "\"ok\"\\s*:\\s*true") && Regex.IsMatch(resp, "\"linked\"\\s*:\\s*true");
            if (linked)
            {
                var statusMatch = Regex.Match(resp, "\"status\"\\s*:\\s*\"([^\"]*)\"");
                var activeMatch = Regex.Match(resp, "\"active\"\\s*:\\s*(true|false)");
                bool active = activeMatch.Success && activeMatch.Groups[1].Value == "true";
                string status = statusMatch.Success ? statusMatch.Groups[1].Value : "active";
                long nowTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                SetAppState("signed_in_email", email);
                SetAppState("signed_out", "0");
                _staticEntitlementCacheValue = active;
                _staticEntitlementCacheStatus = status;
                _staticEntitlementCacheCheckedAt = nowTs;
                _staticEntitlementCacheActive = true;
                _entitlementCacheValue = active;
                _entitlementCacheStatus = status;
                _entitlementCacheCheckedAt = nowTs;
                _entitlementCacheActive = true;
                PersistLastEntitlement(active, status, nowTs);
                if (active) SetAppState("was_pro", "1");
                SendJsEvent("restoreResult", "{\"ok\":true,\"active\":" + (active ? "true" : "false") + "}");
                SendTrialStatus();
                if (HtmlBuilder.Tracker != null) HtmlBuilder.Tracker.RequestTrackingStateReset();
            }
            else
            {
                var errMatch = Regex.Match(resp, "\"error\"\\s*:\\s*\"([^\"]*)\"");
                string rawError = errMatch.Success ? errMatch.Groups[1].Value : "network";
                SendJsEvent("restoreResult", "{\"ok\":false,\"error\":\"" + EscJson(rawError) + "\"}");
            }
        }
        catch (Exception ex)
        {
            LogError("HandleVerifyOtp", ex);
            SendJsEvent("restoreResult", "{\"ok\":false,\"error\":\"network\"}");
        }
    }

    /// <summary>
    /// Company installs release their seat instead. Otherwise the server is told, and any failure
    /// there is ignored. Then the email is cleared, signed_out is set, and the stored entitlement
    /// and both caches are wiped. With that state IsTrackingAllowed returns false unless the
    /// company path applies, so the active session is stopped.
    /// </summary>
    private async void HandleSignOut()
    {
        try
        {
            if (GetLicenseType() == "company") { HandleReleaseCompanySeat(); return; }
            string installId = GetOrCreateInstallId();
            string body = "{\"install_id\":\"" + EscJson(installId) + "\"}";
            await Task.Run(() => {
                try
                {
                    using (var wc = new WebClient())
                    {
                        wc.Headers["Content-Type"] = "application/json";
                        wc.Headers["User-Agent"] = "AlnoNor-SW/1.0";
                        wc.UploadString(ApiBase + "/auth/sign-out", body);
                    }
                }
                catch { }
            });
            // Do not set was_pro here - signed_out already blocks tracking until
            // the user signs back in, which re-verifies against the entitlement.
            SetAppState("signed_in_email", "");
            SetAppState("signed_out", "1");
            ClearLastEntitlement();
            _staticEntitlementCacheActive = false;
            _staticEntitlementCacheValue = false;
            _entitlementCacheActive = false;
            _entitlementCacheValue = false;
            SendJsEvent("signOutResult", "{\"ok\":true}");
            SendTrialStatus();
            if (!IsTrackingAllowed()) StopActiveSession();
        }
        catch (Exception ex)
        {
            LogError("HandleSignOut", ex);
            SendJsEvent("signOutResult", "{\"ok\":false}");
        }
    }

    /// <summary>
    /// Runs the activation on a worker thread and passes its JSON to the page unchanged. After a
    /// successful activation all caches are dropped and status is resent. When tracking is now
    /// allowed, _prevTrackingAllowed is set so the watchdog sees no change, and the tracker is
    /// asked to reset.
    /// </summary>
    private async void HandleActivateCompanyKey(string dataStr)
    {
        try
        {
            string key = "";
            var m = System.Text.RegularExpressions.Regex.Match(dataStr, "\"key\"\\s*:\\s*\"([^\"]*)\"");
            if (m.Success) key = m.Groups[1].Value;

            string result = await Task.Run(() => ActivateCompanyKey(key));

            SendJsEvent("companyActivateResult", result);

            bool ok     = System.Text.RegularExpressions.Regex.IsMatch(result, @"""ok""\s*:\s*true");
            bool active = System.Text.RegularExpressions.Regex.IsMatch(result, @"""active""\s*:\s*true");
            if (ok && active)
            {
                _entitlementCacheActive = false;
                _staticEntitlementCacheActive = false;
                ClearCompanyEntitlementCache();
                SendTrialStatus();
                if (IsTrackingAllowed())
                {
                    _prevTrackingAllowed = true;
                    if (HtmlBuilder.Tracker != null) HtmlBuilder.Tracker.RequestTrackingStateReset();
                }
            }
        }
        catch (Exception ex)
        {
            LogError("HandleActivateCompanyKey", ex);
            SendJsEvent("companyActivateResult", "{\"ok\":false,\"error\":\"client_error\"}");
        }
    }

    /// <summary>
    /// Releases the seat on a worker thread, then drops every entitlement cache, reports the result
    /// and status, and stops the live session if tracking is no longer allowed.
    /// </summary>
    private async void HandleReleaseCompanySeat()
    {
        try
        {
            string result = await Task.Run(() => ReleaseCompanySeat());
            _staticEntitlementCacheActive = false;
            _staticEntitlementCacheValue = false;
            _entitlementCacheActive = false;
            _entitlementCacheValue = false;
            ClearCompanyEntitlementCache();
            SendJsEvent("companyReleaseResult", result);
            SendTrialStatus();
            if (!IsTrackingAllowed()) StopActiveSession();
        }
        catch (Exception ex)
        {
            LogError("HandleReleaseCompanySeat", ex);
            SendJsEvent("companyReleaseResult", "{\"ok\":false}");
        }
    }

    /// <summary>
    /// Calls window.fusionJavaScriptHandler.handle(action, json). Only the JSON is escaped for the
    /// script literal, so action must be a plain name.
    /// </summary>
    private async void SendJsEvent(string action, string json)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('" + action + "', '" + json.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    /// <summary>
    /// Dropping both caches makes the status build below issue a new request. IsTrackingAllowed
    /// runs before that request returns, so it decides from stored values and starts its own
    /// background refresh.
    /// </summary>
    private void HandleCheckEntitlement()
    {
        _entitlementCacheActive = false;
        _staticEntitlementCacheActive = false;
        SendTrialStatus();
        // If tracking is no longer allowed, stop the active session immediately
        if (!IsTrackingAllowed()) StopActiveSession();
    }

    /// <summary>
    /// Every 30 seconds, starting 30 seconds from now, it compares IsTrackingAllowed with the last
    /// result. A change to blocked stops the session, and a change to allowed resets the tracker.
    /// Both send trial status. The callback runs on a thread-pool thread, so status is posted to
    /// the UI thread with BeginInvoke.
    /// </summary>
    public void StartEntitlementWatchdog()
    {
        _entitlementWatchdog = new System.Threading.Timer((_) =>
        {
            try
            {
                bool cur = IsTrackingAllowed();
                if (_prevTrackingAllowed && !cur)
                {
                    // transition: was allowed, now blocked — stop session and push status
                    StopActiveSession();
                    if (this.InvokeRequired) this.BeginInvoke((Action)(() => SendTrialStatus()));
                    else SendTrialStatus();
                }
                else if (!_prevTrackingAllowed && cur)
                {
                    // transition: was blocked, now allowed
                    if (HtmlBuilder.Tracker != null) HtmlBuilder.Tracker.RequestTrackingStateReset();
                    if (this.InvokeRequired) this.BeginInvoke((Action)(() => SendTrialStatus()));
                    else SendTrialStatus();
                }
                // Stored on every tick, including ticks with no change, so each transition is
                // acted on once.
                _prevTrackingAllowed = cur;
            }
            catch { }
        }, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// If the live segment is ACTIVE or IDLE, it is passed to HtmlBuilder.Tracker.OnFileClose with
    /// its document, file id and the current time. Any other state, a missing tracker or an error
    /// does nothing.
    /// </summary>
    private void StopActiveSession()
    {
        try
        {
            if (HtmlBuilder.Tracker != null)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var (currentState, currentDoc, currentStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
                if (currentState == "ACTIVE" || currentState == "IDLE")
                {
                    string curFid = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
                    HtmlBuilder.Tracker.OnFileClose(currentDoc ?? "", curFid, now);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Fetches the latest version with a 5-second timeout and always sends an updateInfo event. On
    /// failure it reports no update. dismissed_until is passed through so the page can hide the
    /// banner.
    /// </summary>
    private async void SendUpdateInfo()
    {
        try
        {
            if (webView.CoreWebView2 == null) return;

            var settings = LoadSettingsRaw();
            long dismissedUntil = 0;
            if (settings.ContainsKey("update_banner_dismissed_until"))
                long.TryParse(settings["update_banner_dismissed_until"], out dismissedUntil);

            string updateJson;
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    client.DefaultRequestHeaders.Add("User-Agent", "AlnoNor-SW/1.0");
                    string url = ApiBase + "/version?platform=solidworks";
                    string response = await client.GetStringAsync(url);

                    var versionMatch = System.Text.RegularExpressions.Regex.Match(response, @"""version""\s*:\s*""([^""]*)""");
                    var downloadMatch = System.Text.RegularExpressions.Regex.Match(response, @"""download_url""\s*:\s*""([^""]*)""");

                    // A missing version falls back to the current one, which IsNewerVersion
                    // reports as not newer.
                    string latestVersion = versionMatch.Success ? versionMatch.Groups[1].Value : CurrentVersion;
                    string downloadUrl = downloadMatch.Success ? downloadMatch.Groups[1].Value.Replace("\\/", "/") : "https://product-site.example/download";
                    bool updateAvailable = IsNewerVersion(latestVersion, CurrentVersion);

                    updateJson = "{\"update_available\":" + (updateAvailable ? "true" : "false") +
                                 ",\"latest_version\":\"" + EscJson(latestVersion) + "\"" +
                                 ",\"current_version\":\"" + EscJson(CurrentVersion) + "\"" +
                                 ",\"download_url\":\"" + EscJson(downloadUrl) + "\"" +
                                 ",\"dismissed_until\":" + dismissedUntil + "}";
                }
            }
            catch (Exception ex)
            {
                LogError("SendUpdateInfo_http", ex);
                updateJson = "{\"update_available\":false,\"latest_version\":\"" + CurrentVersion + "\",\"current_version\":\"" + CurrentVersion + "\",\"download_url\":\"\",\"dismissed_until\":" + dismissedUntil + "}";
            }

            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('updateInfo', '" + updateJson.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch (Exception ex)
        {
            LogError("SendUpdateInfo", ex);
        }
    }

    /// <summary>
    /// Compares dot-separated numbers left to right, with missing parts counted as 0. 1.0.10
    /// against 1.0.3 is newer because 10 &gt; 3. 2.0 against 2.0.0 is not newer. Any part that is
    /// not a number makes the result false.
    /// </summary>
    private static bool IsNewerVersion(string latest, string current)
    {
        try
        {
            // "2.0" and "2.0.0" are equal semantics for update checks: compare by component-wise
            // numeric value, treating missing trailing components as 0 — never by raw string length.
            int[] l = System.Array.ConvertAll(latest.Split('.'), int.Parse);
            int[] c = System.Array.ConvertAll(current.Split('.'), int.Parse);
            int n = Math.Max(l.Length, c.Length);
            for (int i = 0; i < n; i++)
            {
                int lv = i < l.Length ? l[i] : 0;
                int cv = i < c.Length ? c[i] : 0;
                if (lv > cv) return true;
                if (lv < cv) return false;
            }
            return false;
        }
        catch 
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a fixed download page in the default browser. Errors are ignored.
    /// </summary>
    private void HandleOpenUpdatePage()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://download.product-site.example/", UseShellExecute = true });
        }
        catch { }
    }

    private void HandleDismissUpdateBanner()
    {
        try
        {
            var settings = LoadSettingsRaw();
            // 24 × 60 × 60 × 1000 = 86,400,000, so the banner stays hidden for one day from now.
            // The value is in milliseconds, unlike the second-based timestamps elsewhere.
            long tomorrow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + (24L * 60L * 60L * 1000L);
            settings["update_banner_dismissed_until"] = tomorrow.ToString();
            WriteSettingsRaw(settings);
        }
        catch { }
    }

    /// <summary>
    /// Rewrites hidden_projects rows whose file_id holds doubled backslashes, past a network share's
    /// leading pair, into single ones. The rows then match the single-backslash file_ids used in
    /// segments and by the hide and restore handlers. Each rewritten row gets a new hidden_ts.
    /// </summary>
    private void CleanupHiddenProjectsBackslashes()
    {
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                var backslashedEntries = new List<(string oldFileId, string newFileId, string docName)>();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT doc_name, file_id FROM hidden_projects";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string doc = r.GetString(0);
                            string fid = r.GetString(1);
                            // A network-share id keeps its leading pair of backslashes.
                            int keep = fid.StartsWith("\\\\") && !fid.StartsWith("\\\\\\\\") ? 2 : 0;
                            // \\srv\\share keeps its leading pair and becomes \\srv\share.
                            // C:\\x\\y becomes C:\x\y. An id starting with four backslashes keeps
                            // none of them, so every pair collapses. An id with no doubled
                            // backslash after the kept prefix is left alone.
                            if (fid.IndexOf("\\\\", keep) >= 0)
                            {
                                string cleanFid = fid.Substring(0, keep) + fid.Substring(keep).Replace("\\\\", "\\");
                                backslashedEntries.Add((fid, cleanFid, doc));
                            }
                        }
                    }
                }
                // Every rewrite is gathered first and applied after the reader has closed. Each
                // one deletes the old pair and inserts the cleaned file_id, with the current time
                // as hidden_ts.
                foreach (var entry in backslashedEntries)
                {
                    // Delete the old backslashed entry
                    using (var delCmd = conn.CreateCommand())
                    {
                        delCmd.CommandText = "DELETE FROM hidden_projects WHERE doc_name = @doc AND file_id = @oldFid";
                        delCmd.Parameters.AddWithValue("@doc", entry.docName);
                        delCmd.Parameters.AddWithValue("@oldFid", entry.oldFileId);
                        delCmd.ExecuteNonQuery();
                    }
                    // Insert/replace with clean file_id
                    using (var ins = conn.CreateCommand())
                    {
                        ins.CommandText = "INSERT OR REPLACE INTO hidden_projects (doc_name, file_id, hidden_ts) VALUES (@doc, @fid, @ts)";
                        ins.Parameters.AddWithValue("@doc", entry.docName);
                        ins.Parameters.AddWithValue("@fid", entry.newFileId);
                        ins.Parameters.AddWithValue("@ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                        ins.ExecuteNonQuery();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogError("CleanupHiddenProjectsBackslashes", ex);
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on both document name and file id, with null treated as the
    /// empty string. Any database error counts as not hidden.
    /// </summary>
    private bool IsHidden(string docName, string fileId)
    {
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT 1 FROM hidden_projects WHERE doc_name = @doc AND file_id = @fid LIMIT 1";
                    cmd.Parameters.AddWithValue("@doc", docName ?? "");
                    cmd.Parameters.AddWithValue("@fid", fileId ?? "");
                    object result = cmd.ExecuteScalar();
                    return (result != null && result != System.DBNull.Value);
                }
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Adds or replaces the hidden row with the current time. SendHiddenProjectsData lists rows
    /// newest first by that time.
    /// </summary>
    private void HideProject(string docName, string fileId)
    {
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT OR REPLACE INTO hidden_projects (doc_name, file_id, hidden_ts) VALUES (@doc, @fid, @ts)";
                    cmd.Parameters.AddWithValue("@doc", docName);
                    cmd.Parameters.AddWithValue("@fid", fileId ?? "");
                    cmd.Parameters.AddWithValue("@ts", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Deletes the exact name and file id pair. A pair that was never hidden affects no rows.
    /// </summary>
    private void RestoreProject(string docName, string fileId)
    {
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM hidden_projects WHERE doc_name = @doc AND file_id = @fid";
                    cmd.Parameters.AddWithValue("@doc", docName);
                    cmd.Parameters.AddWithValue("@fid", fileId ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Sends every hidden name and file id pair, most recently hidden first, as the
    /// updateHiddenProjects event.
    /// </summary>
    private async void SendHiddenProjectsData()
    {
        try
        {
            if (webView.CoreWebView2 == null) return;

            var projects = new List<(string doc_name, string file_id)>();
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT doc_name, file_id FROM hidden_projects ORDER BY hidden_ts DESC";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            projects.Add((r.GetString(0), r.GetString(1)));
                        }
                    }
                }
            }

            var sb = new System.Text.StringBuilder();
            sb.Append("[");
            bool first = true;
            foreach (var p in projects)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{\"doc_name\":\"" + EscJson(p.doc_name) + "\",\"file_id\":\"" + EscJson(p.file_id) + "\"}");
            }
            sb.Append("]");

            string payload = sb.ToString();
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('updateHiddenProjects', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    // === PROJECT MANAGEMENT METHODS ===

    private void EnsureProjectTables()
    {
        // Every project handler calls this first. The projects name is UNIQUE, and
        // file_assignments allows one row per file_id, so each file belongs to at most one
        // project. The ALTER TABLE adds the hidden column to a projects table created without it
        // and fails silently in its own catch when the column already exists.
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS projects (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            name TEXT NOT NULL UNIQUE,
                            created_ts INTEGER NOT NULL,
                            last_used_ts INTEGER NOT NULL DEFAULT 0,
                            hidden INTEGER NOT NULL DEFAULT 0
                        );";
                    cmd.ExecuteNonQuery();
                }
                // Migration: add hidden column if missing
                try { using (var cmd = conn.CreateCommand()) { cmd.CommandText = "ALTER TABLE projects ADD COLUMN hidden INTEGER NOT NULL DEFAULT 0"; cmd.ExecuteNonQuery(); } } catch {}
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        CREATE TABLE IF NOT EXISTS file_assignments (
                            file_id TEXT PRIMARY KEY,
                            project_id INTEGER NOT NULL,
                            assigned_ts INTEGER NOT NULL,
                            FOREIGN KEY (project_id) REFERENCES projects(id)
                        );";
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch (Exception ex)
        {
            LogError("EnsureProjectTables", ex);
        }
    }

    /// <summary>
    /// Sends up to 50 visible projects, most recently used first, with ties broken by name.
    /// </summary>
    private async void SendProjectList()
    {
        try
        {
            EnsureProjectTables();
            if (webView.CoreWebView2 == null) return;

            var projects = new List<(int id, string name)>();
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT id, name FROM projects WHERE hidden = 0 ORDER BY last_used_ts DESC, name ASC LIMIT 50";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            projects.Add((r.GetInt32(0), r.GetString(1)));
                        }
                    }
                }
            }

            var sb = new System.Text.StringBuilder();
            sb.Append("[");
            bool first = true;
            foreach (var p in projects)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{\"id\":" + p.id + ",\"name\":\"" + EscJson(p.name) + "\"}");
            }
            sb.Append("]");

            string payload = sb.ToString();
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('projectList', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch (Exception ex)
        {
            LogError("SendProjectList", ex);
        }
    }

    /// <summary>
    /// Assigns a file to a project from the page's JSON. project_id -1 removes the assignment. 0
    /// with a name finds that project ignoring case, or creates it. A positive id, or the found
    /// one, is stored with INSERT OR REPLACE, so reassignment overwrites, and the project's
    /// last_used_ts is updated.
    /// </summary>
    private async void HandleAssignProject(string dataStr)
    {
        try
        {
            EnsureProjectTables();

            string fileId = "";
            string projectName = "";
            int projectId = 0;

            var fidMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"file_id\"\\s*:\\s*\"([^\"]*)\"");
            var nameMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"project_name\"\\s*:\\s*\"([^\"]*)\"");
            var idMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"project_id\"\\s*:\\s*(-?\\d+)");

            // JSON doubled backslashes are collapsed, as in hideProject, so the id matches those
            // stored in segments.
            if (fidMatch.Success) fileId = fidMatch.Groups[1].Value.Replace("\\\\", "\\");
            if (nameMatch.Success) projectName = nameMatch.Groups[1].Value.Trim();
            if (idMatch.Success) projectId = int.Parse(idMatch.Groups[1].Value);

            // Without a file id, nothing is stored and the page gets no assignResult.
            if (string.IsNullOrEmpty(fileId))
            {
                LogError("HandleAssignProject", new Exception("Missing file_id"));
                return;
            }

            long nowTs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();

            if (projectId == -1)
            {
                // Remove project assignment
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM file_assignments WHERE file_id = @fid";
                    cmd.Parameters.AddWithValue("@fid", fileId);
                    cmd.ExecuteNonQuery();
                }
                    // No further action needed for unassign.
                }
                else
                {
            if (projectId == 0 && !string.IsNullOrEmpty(projectName))
            {
                // Look up existing project by name (case-insensitive)
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT id FROM projects WHERE LOWER(name) = LOWER(@name) LIMIT 1";
                    cmd.Parameters.AddWithValue("@name", projectName);
                    object result = cmd.ExecuteScalar();
                    if (result != null && result != System.DBNull.Value)
                    {
                        projectId = Convert.ToInt32(result);
                    }
                    else
                    {
                        // Create new project
                        using (var insertCmd = conn.CreateCommand())
                        {
                            // last_insert_rowid() in the same command returns the id of the row
                            // just inserted.
                            insertCmd.CommandText = "INSERT INTO projects (name, created_ts, last_used_ts) VALUES (@name, @ts, @ts); SELECT last_insert_rowid();";
                            insertCmd.Parameters.AddWithValue("@name", projectName);
                            insertCmd.Parameters.AddWithValue("@ts", nowTs);
                            projectId = Convert.ToInt32(insertCmd.ExecuteScalar());
                        }
                    }
                }
            }

            // 0 with an empty name leaves projectId at 0, so nothing is written, but the page
            // still receives assignResult.
            if (projectId > 0)
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT OR REPLACE INTO file_assignments (file_id, project_id, assigned_ts) VALUES (@fid, @pid, @ts)";
                    cmd.Parameters.AddWithValue("@fid", fileId);
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.Parameters.AddWithValue("@ts", nowTs);
                    cmd.ExecuteNonQuery();
                }
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandText = "UPDATE projects SET last_used_ts = @ts WHERE id = @pid";
                            cmd.Parameters.AddWithValue("@ts", nowTs);
                            cmd.Parameters.AddWithValue("@pid", projectId);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            // Notify UI that assignment succeeded - UI will re-fetch project list
            if (webView.CoreWebView2 != null) {
                // Sent after both unassign and assign paths. The page is expected to fetch the
                // list again.
                await webView.CoreWebView2.ExecuteScriptAsync("window.fusionJavaScriptHandler.handle('assignResult', '{}');");
            }
        }
        catch (Exception ex)
        {
            LogError("HandleAssignProject", ex);
        }
    }

    /// <summary>
    /// Maps file_id to project name with case-insensitive keys. Hidden projects are included
    /// because the join has no hidden filter. On error the map is empty or partial, and the error
    /// is logged.
    /// </summary>
    private Dictionary<string, string> GetFileProjectMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            EnsureProjectTables();
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        SELECT fa.file_id, p.name
                        FROM file_assignments fa
                        INNER JOIN projects p ON fa.project_id = p.id";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            map[r.GetString(0)] = r.GetString(1);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogError("GetFileProjectMap", ex);
        }
        return map;
    }

    /// <summary>
    /// Builds the projects view JSON on a worker thread and sends it as updateProjectsView. Errors
    /// are logged.
    /// </summary>
    private async void SendProjectsViewData(long fromTs = 0, long toTs = 0)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;

            string payload = await Task.Run(() => BuildProjectsViewPayload(fromTs, toTs));
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('updateProjectsView', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch (Exception ex)
        {
            LogError("SendProjectsViewData", ex);
        }
    }

    /// <summary>
    /// Builds a per-project summary over the range with the same sums as BuildProjectsViewPayload,
    /// then opens SummaryReportForm. Hidden projects are excluded by the assignment query, so their
    /// files are listed as unallocated. The hidden_projects table is not consulted, so hidden
    /// documents still count.
    /// </summary>
    private void HandleExportProjectSummaryPdf(string dataStr)
    {
        try
        {
            EnsureProjectTables();

            long fromTs = ParseFrom(dataStr);
            long toTs = ParseTo(dataStr);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Aggregate per file_id exactly like BuildProjectsViewPayload
            var fileData = new Dictionary<string, (string doc, string fileId, long activeSec, long idleSec)>();
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        SELECT seg.doc_name, seg.file_id,
                               SUM(CASE WHEN seg.state='ACTIVE' THEN MAX(0, MIN(COALESCE(seg.end_ts,@now),@hi) - MAX(seg.start_ts,@lo)) ELSE 0 END),
                               SUM(CASE WHEN seg.state='IDLE'   THEN MAX(0, MIN(COALESCE(seg.end_ts,@now),@hi) - MAX(seg.start_ts,@lo)) ELSE 0 END)
                        FROM segments seg
                        WHERE seg.doc_name != '(none)'
                          AND seg.doc_name != '(error)'
                          AND seg.start_ts < @hi
                          AND COALESCE(seg.end_ts,@now) >= @lo
                        GROUP BY seg.doc_name, seg.file_id";
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.Parameters.AddWithValue("@lo", fromTs > 0 ? fromTs : 0L);
                    cmd.Parameters.AddWithValue("@hi", toTs > 0 ? toTs : now + 1L);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string fid = r.GetString(1);
                            string key = fid + "|" + r.GetString(0);
                            fileData[key] = (r.GetString(0), fid, r.GetInt64(2), r.GetInt64(3));
                        }
                    }
                }
            }

            if (HtmlBuilder.Tracker != null)
            {
                var (liveState, liveDoc, liveStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
                string liveFid = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
                bool unboundedHistory = fromTs == 0 && toTs == 0;
                long liveRangeFrom = fromTs > 0 ? fromTs : 0L;
                long liveRangeTo   = toTs > 0 ? toTs : (now + 1);
                // Same live-overlap rule as BuildHistoryPayload. With no range the live segment
                // counts from start to now, and otherwise only its overlap with the range.
                long liveOverlap   = unboundedHistory ? (now - liveStart) : Math.Max(0, Math.Min(now, liveRangeTo) - Math.Max(liveStart, liveRangeFrom));
                if (liveState != null && liveDoc != null && liveStart > 0 && liveOverlap > 0)
                {
                    string key = liveFid + "|" + liveDoc;
                    if (!fileData.ContainsKey(key)) fileData[key] = (liveDoc, liveFid, 0, 0);
                    var cur = fileData[key];
                    fileData[key] = (cur.doc, cur.fileId,
                        cur.activeSec + (liveState == "ACTIVE" ? liveOverlap : 0),
                        cur.idleSec   + (liveState == "IDLE"   ? liveOverlap : 0));
                }
            }

            var fileAssignments = new Dictionary<string, (int id, string name)>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT fa.file_id, p.id, p.name FROM file_assignments fa INNER JOIN projects p ON fa.project_id = p.id WHERE p.hidden = 0";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read()) fileAssignments[r.GetString(0)] = (r.GetInt32(1), r.GetString(2));
                    }
                }
            }

            var projectMap = new Dictionary<int, (string name, List<(long activeSec, long idleSec)> files)>();
            var unallocFiles = new List<(string doc, long activeSec, long idleSec)>();
            foreach (var entry in fileData.Values)
            {
                if (fileAssignments.ContainsKey(entry.fileId))
                {
                    var asgn = fileAssignments[entry.fileId];
                    // Each project collects one active and idle pair per file, so FileCount is the
                    // number of file and document keys assigned to it.
                    if (!projectMap.ContainsKey(asgn.id)) projectMap[asgn.id] = (asgn.name, new List<(long, long)>());
                    projectMap[asgn.id].files.Add((entry.activeSec, entry.idleSec));
                }
                else unallocFiles.Add((entry.doc, entry.activeSec, entry.idleSec));
            }

            var data = new ProjectSummaryData
            {
                DateRangeLabel = (fromTs == 0 && toTs == 0) ? "All Time" : FmtRangeLabel(fromTs, toTs),
                Generated = DateTime.Now.ToString("dd MMM yyyy, h:mm tt")
            };

            // Projects are ordered by total active seconds, highest first, then by name.
            foreach (var project in projectMap.Values.OrderByDescending(g => g.files.Sum(f => f.activeSec)).ThenBy(g => g.name))
            {
                long activeMin = project.files.Sum(f => TimeFmt.SecsToDisplayMinutes(f.activeSec));
                long idleMin   = project.files.Sum(f => TimeFmt.SecsToDisplayMinutes(f.idleSec));
                data.ProjectRows.Add(new SummaryRow
                {
                    Name      = project.name,
                    FileCount = project.files.Count,
                    Active    = TimeFmt.FmtMinutes(activeMin),
                    Idle      = TimeFmt.FmtMinutes(idleMin),
                    Total     = TimeFmt.FmtMinutes(activeMin + idleMin)
                });
            }

            foreach (var uf in unallocFiles.OrderByDescending(u => u.activeSec))
            {
                long am = TimeFmt.SecsToDisplayMinutes(uf.activeSec);
                long im = TimeFmt.SecsToDisplayMinutes(uf.idleSec);
                data.UnallocRows.Add(new SummaryRow
                {
                    Name   = uf.doc,
                    Active = TimeFmt.FmtMinutes(am),
                    Idle   = TimeFmt.FmtMinutes(im),
                    Total  = TimeFmt.FmtMinutes(am + im)
                });
            }

            // The form is created on the control's thread with Invoke.
            this.Invoke((Action)(() =>
            {
                var form = new SummaryReportForm(data);
                form.Show();
            }));
        }
        catch (Exception ex)
        {
            LogError("HandleExportProjectSummaryPdf", ex);
        }
    }

    /// <summary>
    /// toTs from ParseTo is the exclusive next midnight, so one second is subtracted to label the
    /// last included day. Midnight starting the 11th shows as the 10th. A 0 on either side reads
    /// Start or Now.
    /// </summary>
    private string FmtRangeLabel(long fromTs, long toTs)
    {
        string start = fromTs > 0
            ? DateTimeOffset.FromUnixTimeSeconds(fromTs).LocalDateTime.ToString("dd MMM yyyy")
            : "Start";
        string end = toTs > 0
            ? DateTimeOffset.FromUnixTimeSeconds(toTs - 1).LocalDateTime.ToString("dd MMM yyyy")
            : "Now";
        return start + " – " + end;
    }

    /// <summary>
    /// Lists projects with their assigned files over the range. Only files assigned to visible
    /// projects appear, and placeholder names are skipped. Projects are sorted by total active
    /// display minutes, then name, and files by active seconds. Errors give an empty array.
    /// </summary>
    private string BuildProjectsViewPayload(long fromTs = 0, long toTs = 0)
    {
        try
        {
            EnsureProjectTables();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // First, get per-file totals from segments
            var fileData = new Dictionary<string, (string doc, string fileId, long activeSec, long idleSec)>();
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        SELECT seg.doc_name, seg.file_id,
                               SUM(CASE WHEN seg.state='ACTIVE' THEN MAX(0, MIN(COALESCE(seg.end_ts,@now),@hi) - MAX(seg.start_ts,@lo)) ELSE 0 END),
                               SUM(CASE WHEN seg.state='IDLE'   THEN MAX(0, MIN(COALESCE(seg.end_ts,@now),@hi) - MAX(seg.start_ts,@lo)) ELSE 0 END)
                        FROM segments seg
                        WHERE seg.doc_name != '(none)'
                          AND seg.doc_name != '(error)'
                          AND seg.start_ts < @hi
                          AND COALESCE(seg.end_ts,@now) >= @lo
                        GROUP BY seg.doc_name, seg.file_id";
                    cmd.Parameters.AddWithValue("@now", now);
                    cmd.Parameters.AddWithValue("@lo", fromTs > 0 ? fromTs : 0L);
                    cmd.Parameters.AddWithValue("@hi", toTs > 0 ? toTs : now + 1L);

                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            string doc = r.GetString(0);
                            string fid = r.GetString(1);
                            string key = fid + "|" + doc;
                            fileData[key] = (doc, fid, r.GetInt64(2), r.GetInt64(3));
                        }
                    }
                }
            }

            if (HtmlBuilder.Tracker != null)
            {
                var (liveState, liveDoc, liveStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
                string liveFid = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
                bool unboundedHistory = fromTs == 0 && toTs == 0;
                long liveRangeFrom = fromTs > 0 ? fromTs : 0L;
                long liveRangeTo   = toTs > 0 ? toTs : (now + 1);
                long liveOverlap   = unboundedHistory ? (now - liveStart) : Math.Max(0, Math.Min(now, liveRangeTo) - Math.Max(liveStart, liveRangeFrom));
                if (liveState != null && liveDoc != null && liveStart > 0 && liveOverlap > 0)
                {
                    string key = liveFid + "|" + liveDoc;
                    if (!fileData.ContainsKey(key)) fileData[key] = (liveDoc, liveFid, 0, 0);
                    var cur = fileData[key];
                    fileData[key] = (cur.doc, cur.fileId,
                        cur.activeSec + (liveState == "ACTIVE" ? liveOverlap : 0),
                        cur.idleSec   + (liveState == "IDLE"   ? liveOverlap : 0));
                }
            }

            // Get file-to-project assignments
            var fileAssignments = new Dictionary<string, (int id, string name)>(StringComparer.OrdinalIgnoreCase);
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
                        SELECT fa.file_id, p.id, p.name
                        FROM file_assignments fa
                        INNER JOIN projects p ON fa.project_id = p.id
                        WHERE p.hidden = 0";
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            fileAssignments[r.GetString(0)] = (r.GetInt32(1), r.GetString(2));
                        }
                    }
                }
            }

            // Build project groups
            var projectGroups = new Dictionary<int, (string name, long totalActiveSec, List<(string doc, string fileId, long activeSec, long idleSec)> files)>();

            foreach (var fd in fileData.Values)
            {
                // The SQL already drops these names. This guards the live segment added above.
                if (fd.doc == "(none)" || fd.doc == "(error)") continue;
                if (!fileAssignments.ContainsKey(fd.fileId)) continue;

                var assignment = fileAssignments[fd.fileId];
                if (!projectGroups.ContainsKey(assignment.id))
                {
                    projectGroups[assignment.id] = (assignment.name, 0, new List<(string, string, long, long)>());
                }
                var group = projectGroups[assignment.id];
                group.files.Add((fd.doc, fd.fileId, fd.activeSec, fd.idleSec));
                // The tuple is a copy, but its files list is the same object, so the added file is
                // already visible through the dictionary entry.
                projectGroups[assignment.id] = group;
            }

            // Build JSON
            var groups = projectGroups.Select(kv => new {
                Id = kv.Key,
                Name = kv.Value.name,
                Files = kv.Value.files,
                TotalActiveMin = kv.Value.files.Sum(f => TimeFmt.SecsToDisplayMinutes(f.activeSec)),
                TotalIdleMin = kv.Value.files.Sum(f => TimeFmt.SecsToDisplayMinutes(f.idleSec))
            }).OrderByDescending(p => p.TotalActiveMin).ThenBy(p => p.Name).ToList();

            var sb = new System.Text.StringBuilder();
            sb.Append("[");
            bool first = true;
            foreach (var g in groups)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{");
                sb.Append("\"project_id\":" + g.Id + ",");
                sb.Append("\"project_name\":\"" + EscJson(g.Name) + "\",");
                sb.Append("\"fileCount\":" + g.Files.Count + ",");
                sb.Append("\"activeTime\":\"" + FmtMinutes(g.TotalActiveMin) + "\",");
                sb.Append("\"idleTime\":\"" + FmtMinutes(g.TotalIdleMin) + "\",");
                sb.Append("\"totalTime\":\"" + FmtMinutes(g.TotalActiveMin + g.TotalIdleMin) + "\",");
                sb.Append("\"files\":[");
                bool firstFile = true;
                var sortedFiles = g.Files.OrderByDescending(f => f.activeSec).ToList();
                foreach (var f in sortedFiles)
                {
                    if (!firstFile) sb.Append(",");
                    firstFile = false;
                    sb.Append("{");
                    sb.Append("\"doc_name\":\"" + EscJson(f.doc) + "\",");
                    sb.Append("\"file_id\":\"" + EscJson(f.fileId) + "\",");
                    sb.Append("\"activeTime\":\"" + FmtHm(f.activeSec) + "\",");
                    sb.Append("\"idleTime\":\"" + FmtHm(f.idleSec) + "\",");
                    sb.Append("\"totalTime\":\"" + TimeFmt.FmtMinutes(TimeFmt.SecsToDisplayMinutes(f.activeSec) + TimeFmt.SecsToDisplayMinutes(f.idleSec)) + "\"");
                    sb.Append("}");
                }
                sb.Append("]}");
            }
            sb.Append("]");
            return sb.ToString();
        }
        catch (Exception ex)
        {
            LogError("BuildProjectsViewPayload", ex);
            return "[]";
        }
    }

    /// <summary>
    /// Finds every file assigned to the project, including files of hidden projects, and builds the
    /// same report as ExportPdf filtered by those file ids. Errors reach the page as exportResult
    /// messages.
    /// </summary>
    private void HandleExportProjectPDF(string dataStr)
    {
        try
        {
            EnsureProjectTables();

            // Only a non-negative integer id is accepted. Anything else reports that no project
            // was specified.
            var projIdMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"project_id\"\\s*:\\s*(\\d+)");
            if (!projIdMatch.Success)
            {
                SendExportResult(false, "No project specified.");
                return;
            }

            int projectId = int.Parse(projIdMatch.Groups[1].Value);

            // Get all file_ids assigned to this project
            var fileIds = new List<string>();
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT file_id FROM file_assignments WHERE project_id = @pid";
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read()) fileIds.Add(r.GetString(0));
                    }
                }
            }

            if (fileIds.Count == 0)
            {
                SendExportResult(false, "No files assigned to this project.");
                return;
            }

            // Build reports using existing logic - pass fileIds and no doc names
            var reportData = BuildReportPayload(fileIds, new List<string>());

            if (reportData == null)
            {
                SendExportResult(false, "No data found for this project.");
                return;
            }

            // Override title to reflect project
            reportData.Title = "Project Time Report";

            this.Invoke((Action)(() =>
            {
                var reportForm = new ReportForm(reportData);
                reportForm.Show();
            }));
        }
        catch (Exception ex)
        {
            LogError("HandleExportProjectPDF", ex);
            SendExportResult(false, "Report failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Renames a project after checks: the id is digits only, the name is trimmed, 1 to 80
    /// characters and not used by another project ignoring case, and the row exists. Every path
    /// answers with renameResult.
    /// </summary>
    private async void HandleRenameProject(string dataStr)
    {
        try
        {
            EnsureProjectTables();

            var idMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"project_id\"\\s*:\\s*(\\d+)");
            var nameMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"new_name\"\\s*:\\s*\"([^\"]*)\"");
            if (!idMatch.Success || !nameMatch.Success)
            {
                await SendRenameResult(false, "Invalid request.");
                return;
            }

            int projectId = int.Parse(idMatch.Groups[1].Value);
            string newName = nameMatch.Groups[1].Value.Trim();

            if (string.IsNullOrEmpty(newName))
            {
                await SendRenameResult(false, "Name cannot be empty.");
                return;
            }
            if (newName.Length > 80)
            {
                await SendRenameResult(false, "Name too long (max 80 characters).");
                return;
            }

            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();

                // Check for duplicate name
                using (var cmd = conn.CreateCommand())
                {
                    // id != @id lets a project be renamed to a different casing of its own name.
                    cmd.CommandText = "SELECT id FROM projects WHERE LOWER(name) = LOWER(@name) AND id != @id LIMIT 1";
                    cmd.Parameters.AddWithValue("@name", newName);
                    cmd.Parameters.AddWithValue("@id", projectId);
                    object existing = cmd.ExecuteScalar();
                    if (existing != null && existing != System.DBNull.Value)
                    {
                        await SendRenameResult(false, "A project with this name already exists.");
                        return;
                    }
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE projects SET name = @name WHERE id = @id";
                    cmd.Parameters.AddWithValue("@name", newName);
                    cmd.Parameters.AddWithValue("@id", projectId);
                    int rows = cmd.ExecuteNonQuery();
                    if (rows == 0)
                    {
                        await SendRenameResult(false, "Project not found.");
                        return;
                    }
                }
            }

            await SendRenameResult(true, "");
        }
        catch (Exception ex)
        {
            LogError("HandleRenameProject", ex);
            await SendRenameResult(false, "Rename failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends renameResult. Returning Task rather than void lets HandleRenameProject await the reply
    /// before returning.
    /// </summary>
    private async System.Threading.Tasks.Task SendRenameResult(bool success, string message)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            string json = "{\"success\":" + (success ? "true" : "false") + ",\"message\":\"" + EscJson(message) + "\"}";
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('renameResult', '" + json.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    /// <summary>
    /// Deletes a project's assignments, then the project. Segments are untouched, so the files'
    /// time appears as unassigned afterwards. An unknown id deletes nothing and reports that the
    /// project was not found.
    /// </summary>
    private async void HandleDeleteProject(string dataStr)
    {
        try
        {
            EnsureProjectTables();

            var idMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"project_id\"\\s*:\\s*(\\d+)");
            if (!idMatch.Success)
            {
                await SendDeleteProjectResult(false, "Invalid request.");
                return;
            }

            int projectId = int.Parse(idMatch.Groups[1].Value);

            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();

                // Clear all file assignments for this project
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM file_assignments WHERE project_id = @pid";
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    cmd.ExecuteNonQuery();
                }

                // Delete the project itself
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM projects WHERE id = @pid";
                    cmd.Parameters.AddWithValue("@pid", projectId);
                    int rows = cmd.ExecuteNonQuery();
                    if (rows == 0)
                    {
                        await SendDeleteProjectResult(false, "Project not found.");
                        return;
                    }
                }
            }

            await SendDeleteProjectResult(true, "");
        }
        catch (Exception ex)
        {
            LogError("HandleDeleteProject", ex);
            await SendDeleteProjectResult(false, "Delete failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends deleteProjectResult, escaped for JSON and then for the script literal, like
    /// SendRenameResult.
    /// </summary>
    private async System.Threading.Tasks.Task SendDeleteProjectResult(bool success, string message)
    {
        try
        {
            if (webView.CoreWebView2 == null) return;
            string json = "{\"success\":" + (success ? "true" : "false") + ",\"message\":\"" + EscJson(message) + "\"}";
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('deleteProjectResult', '" + json.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch {}
    }

    /// <summary>
    /// Sets the project's hidden flag, which removes it from the project list and the projects
    /// view. The page is told even when no row matched. A request without a numeric id gets no
    /// reply.
    /// </summary>
    private async void HandleHideProjectGroup(string dataStr)
    {
        try
        {
            EnsureProjectTables();
            var idMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"project_id\"\\s*:\\s*(\\d+)");
            if (!idMatch.Success) return;
            int projectId = int.Parse(idMatch.Groups[1].Value);
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE projects SET hidden = 1 WHERE id = @id";
                    cmd.Parameters.AddWithValue("@id", projectId);
                    cmd.ExecuteNonQuery();
                }
            }
            if (webView.CoreWebView2 != null)
            {
                await webView.CoreWebView2.ExecuteScriptAsync("window.fusionJavaScriptHandler.handle('projectHideResult', '{}');");
            }
        }
        catch (Exception ex) { LogError("HandleHideProjectGroup", ex); }
    }

    /// <summary>
    /// Clears the hidden flag and resends the hidden list, so the page sees the project leave it. A
    /// request without a numeric id does nothing.
    /// </summary>
    private async void HandleRestoreProjectGroup(string dataStr)
    {
        try
        {
            EnsureProjectTables();
            var idMatch = System.Text.RegularExpressions.Regex.Match(dataStr, "\"project_id\"\\s*:\\s*(\\d+)");
            if (!idMatch.Success) return;
            int projectId = int.Parse(idMatch.Groups[1].Value);
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE projects SET hidden = 0 WHERE id = @id";
                    cmd.Parameters.AddWithValue("@id", projectId);
                    cmd.ExecuteNonQuery();
                }
            }
            // Send updated hidden list back
            SendHiddenProjectGroups();
        }
        catch (Exception ex) { LogError("HandleRestoreProjectGroup", ex); }
    }

    /// <summary>
    /// Sends every hidden project, sorted by name, as the hiddenProjectGroups event.
    /// </summary>
    private async void SendHiddenProjectGroups()
    {
        try
        {
            EnsureProjectTables();
            if (webView.CoreWebView2 == null) return;
            var projects = new List<(int id, string name)>();
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT id, name FROM projects WHERE hidden = 1 ORDER BY name ASC";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read()) projects.Add((r.GetInt32(0), r.GetString(1)));
                }
            }
            var sb = new System.Text.StringBuilder();
            sb.Append("[");
            bool first = true;
            foreach (var p in projects)
            {
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{\"id\":" + p.id + ",\"name\":\"" + EscJson(p.name) + "\"}");
            }
            sb.Append("]");
            string payload = sb.ToString();
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('hiddenProjectGroups', '" + payload.Replace("\\", "\\\\").Replace("'", "\\'") + "');"
            );
        }
        catch (Exception ex) { LogError("SendHiddenProjectGroups", ex); }
    }
}
