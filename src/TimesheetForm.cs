/*
 * Hosts a WebView2 page that asks for weekly or monthly activity reports, builds them from the
 * segments table in a local SQLite database plus the tracker's live segment, and sends them back
 * to the page as JSON. The page sends "action|data" strings through an injected shim, and the
 * WebMessageReceived handler dispatches them. An export builds a TimesheetReportData, caches it in
 * _lastReportData and pushes it through ExecuteScriptAsync. The ready signal and the browser
 * export both reuse that cache, so neither does anything until an export has succeeded. The
 * browser export renders the cached report to a standalone HTML file and opens it with the shell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;

// AlnoNor -- Manager Report Form
// WebView2 window that displays and exports project manager summary reports.
public class TimesheetForm : Form
{
    /// <summary>
    /// Created and docked in the constructor. Its CoreWebView2 stays null until InitWebView
    /// completes, which is why the senders below catch exceptions.
    /// </summary>
    private WebView2 webView;
    /// <summary>
    /// Key given to files that have no project mapping. A mapped project with this exact name falls
    /// into the same summary row, and both the HasUnassigned check and the last-place sort test for
    /// it.
    /// </summary>
    private const string UnassignedLabel = "Unassigned";
    
    // Initialize with WebView2 as the primary content
    public TimesheetForm()
    {
        // Configure FORM SHAPE
        this.Text = "AlnoNor Manager Report";
        this.Width = 820;
        this.Height = 700;
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = true;
        MaximizeBox = true;
        
        // Initialize WebView2 specifically for this window
        webView = new WebView2();
        webView.Dock = DockStyle.Fill;
        this.Controls.Add(webView);
        
        // Kick off WebView2 init on load time so frontend JS has a bridge to talk to
        this.Load += async (s, e) => 
        {
            // Initialization waits for Load so the control has a window handle. Failures are
            // reported by InitWebView itself and are not thrown here.
            await InitWebView();
        };
    }

    private async System.Threading.Tasks.Task InitWebView()
    {
        try 
        {
            // The browser profile lives in a per-user folder under LocalApplicationData, so cache
            // and storage persist between runs and stay apart from WebView2 hosts that use another
            // folder.
            string cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "timesheetwebview2cache");
            // The environment has to exist before EnsureCoreWebView2Async binds the control to it.
            // A null browser folder makes WebView2 use the installed runtime.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, cacheFolder, null);
            
            // CoreWebView2 exists only after this await. The message and navigation handlers are
            // attached after it but before Navigate, so the first page load already gets the shim.
            await webView.EnsureCoreWebView2Async(env);
            
            // Wire up web message receiver to handle actions from JavaScript
            webView.CoreWebView2.WebMessageReceived += (s, e) => 
            {
                string msg = e.TryGetWebMessageAsString();
                // Text before the first pipe is the action, and everything after it, including
                // further pipes, is the payload. For exportManagerReport|{"mode":"weekly"} the
                // action is exportManagerReport and the payload is the JSON. A message with no
                // pipe gets "{}" as its payload.
                string actionTag = msg.Contains("|") ? msg.Split('|')[0] : msg;
                string dataStr = msg.Contains("|") ? msg.Substring(msg.IndexOf('|') + 1) : "{}";
                
                // Actions that match no branch fall through and are ignored.
                if (actionTag == "exportManagerReport")
                {
                    HandleExportManagerReport(dataStr);
                }
                else if (actionTag == "managerReportReady")
                {
                    // The page sends this when its script is ready. Resending the cache covers a
                    // report built before the page could receive it, and it does nothing before
                    // the first successful export.
                    if (_lastReportData != null) SendReportData(_lastReportData);
                }
                else if (actionTag == "closeManagerReport")
                {
                    // Close goes through Invoke so it runs on the thread that owns the form.
                    this.Invoke((Action)(() => this.Close()));
                }
                else if (actionTag == "openManagerReportInBrowser")
                {
                    HandleOpenInBrowser(dataStr);
                }
            };
            
            // Inject adsk.fusionSendData shim so JS can post back to this form
            webView.NavigationCompleted += async (s, e) => 
            {
                // Runs after every completed navigation, so a reload gets the shim again. Reusing
                // an existing window.adsk object keeps anything the page already put on it. The
                // page calls fusionSendData(action, dataStr), and the host receives the joined
                // "action|data" string handled above.
                await webView.CoreWebView2.ExecuteScriptAsync(@"
                    window.adsk = window.adsk || {};
                    window.adsk.fusionSendData = function(action, dataStr) {
                        window.chrome.webview.postMessage(action + '|' + dataStr);
                    };
                ");
            };
            
            // Serve directly from disk
            webView.CoreWebView2.Navigate("file:///" + HtmlServePath.Replace("\\", "/"));
        }
        catch (Exception ex)
        {
            // Errors from creating the environment, initializing the control or starting
            // navigation are shown in a message box, and the form stays open.
            MessageBox.Show("Timesheet WebView2 init failed: " + ex.Message);
        }
    }

    // Handle "exportManagerReport" message from the UI JS button click
    private async void HandleExportManagerReport(string dataStr)
    {
        // The method is async void, so this catch is the only place its errors surface. They go
        // back to the page as a reportError call instead of escaping to the message loop.
        try 
        {
            // Mode defaults to weekly when absent. Any value other than weekly or monthly leaves
            // reportData null and is answered with the no-activity message.
            string mode = ExtractString(dataStr, "mode") ?? "weekly";
            
            TimesheetReportData reportData = null;
            
            if (mode == "weekly")
            {
                int weekOffset = 0;
                // Numbers are pulled out by regex, not by a JSON parser. A missing weekOffset
                // means the current week, and negative values step back: -1 selects last week.
                Match offsetMatch = Regex.Match(dataStr, "\"weekOffset\"\\s*:\\s*(-?\\d+)");
                if (offsetMatch.Success) weekOffset = int.Parse(offsetMatch.Groups[1].Value);
                
                reportData = BuildWeeklyReport(weekOffset);
            }
            else if (mode == "monthly")
            {
                // Year and month default separately to today's, so a payload carrying only month 3
                // reports March of the current year. A month outside 1 to 12 makes
                // BuildMonthlyReport throw, which lands in the catch below as a generation
                // failure.
                int year = DateTime.Now.Year;
                int month = DateTime.Now.Month;
                
                // Only unsigned digits are matched here, so a negative year or month is ignored
                // and the default is kept.
                Match yearMatch = Regex.Match(dataStr, "\"year\"\\s*:\\s*(\\d+)");
                Match monthMatch = Regex.Match(dataStr, "\"month\"\\s*:\\s*(\\d+)");

                if (yearMatch.Success) year = int.Parse(yearMatch.Groups[1].Value);
                if (monthMatch.Success) month = int.Parse(monthMatch.Groups[1].Value);

                reportData = BuildMonthlyReport(year, month);
            }
            
            // BuildSummaryReport returns null when the window has no active time, and that is
            // reported as an error rather than as an empty report.
            if (reportData == null)
            {
                await SendReportError("No activity recorded for the selected period.");
                return;
            }
            
            // Cache it and push to the form's own WebView2
            _lastReportData = reportData;
            // The cache set just above is what a later ready signal or browser export will use, so
            // both see this same report.
            SendReportData(reportData);
        }
        catch (Exception ex) 
        {
            await SendReportError("Report generation failed: " + ex.Message);
        }
    }
    
    // Store last built report so late-arriving JS ready signal picks it up
    private TimesheetReportData _lastReportData = null;
    
    // Push report data back to the form's WebView2 as a JSON blob via ExecuteScriptAsync
    private async void SendReportData(TimesheetReportData data) 
    {
        // The method is async void and catches everything, so a send attempted before CoreWebView2
        // exists is dropped silently. The ready handshake resends the cached report afterwards.
        try 
        {
            // Example: a document named A"B becomes A\"B in the JSON and A\\"B inside the script
            // literal. JavaScript reads that back as A\"B, so the page's handler receives valid
            // JSON.
            string json = BuildReportJson(data);
            // The JSON is passed inside a single-quoted JavaScript string, so backslashes are
            // escaped a second time on top of EscJson, and single quotes once.
            await webView.CoreWebView2.ExecuteScriptAsync("window.fusionJavaScriptHandler.handle('loadManagerReport', '" + json.Replace("\\", "\\\\").Replace("'", "\\'") + "');");
        }
        catch 
        {
            // WebView2 not ready yet
        }
    }
    
    /// <summary>
    /// Unlike SendReportData this is awaitable, so the export handler finishes sending the error
    /// before it returns. Send failures are swallowed.
    /// </summary>
    private async System.Threading.Tasks.Task SendReportError(string message) 
    {
        try 
        {
            // The message passes through EscJson and then the same literal escaping as
            // SendReportData, so an exception text with quotes or line breaks still gives the page
            // valid JSON.
            string json = "{\"message\":\"" + EscJson(message) + "\"}";
            await webView.CoreWebView2.ExecuteScriptAsync("window.fusionJavaScriptHandler.handle('reportError', '" + json.Replace("\\", "\\\\").Replace("'", "\\'") + "');");
        }
        catch { }
    }

    // Handle "Open Report in Browser" optional link from UI
    private void HandleOpenInBrowser(string dataStr) 
    {
        try 
        {
            // Nothing happens until an export has cached a report.
            if (_lastReportData == null) return;
            string designer = ExtractString(dataStr, "designer") ?? "";
            // The designer name is written onto the cached object, so it stays on that report for
            // later renders. It appears only in the HTML, never in the BuildReportJson output.
            _lastReportData.Designer = designer;
            
            string html = RenderManagerReportHtml(_lastReportData);
            
            // The file name is fixed, so each browser export overwrites the previous one in the
            // roaming Reports folder. CreateDirectory makes that folder if it is absent.
            string outPath = Path.Combine(ReportsOutputDir, "AlnoNor_ManagerReport_LATEST.html");
            Directory.CreateDirectory(ReportsOutputDir);
            File.WriteAllText(outPath, html, Encoding.UTF8);
            
            // UseShellExecute opens the file with the user's default handler for .html files. Any
            // write or launch error is ignored by the empty catch.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = outPath, UseShellExecute = true });
        }
        catch {}
    }

    // ── Report builders ──────────────────────────────────────────────────────
    
    private TimesheetReportData BuildWeeklyReport(int weekOffset) 
    {
        // Local calendar date with the time removed, so the week boundaries fall on local
        // midnights.
        DateTime now = DateTime.Now.Date;
        int daysSinceMonday = (int)now.DayOfWeek;
        // DayOfWeek counts from Sunday as 0. This remaps it to days since Monday, so Sunday gives
        // 6 and Wednesday (3) gives 2, and weeks run Monday to Sunday.
        daysSinceMonday = daysSinceMonday == 0 ? 6 : daysSinceMonday - 1; 

        // On a Wednesday with offset -1, Monday is 2 days back plus 7 more, nine days in all, and
        // Sunday is six days after that Monday.
        DateTime monday = now.AddDays(-daysSinceMonday + (weekOffset * 7));
        DateTime sunday = monday.AddDays(6);
        
        // Casting an unspecified-kind DateTime to DateTimeOffset applies the local offset, so both
        // bounds are local times expressed as Unix seconds. The end is 23:59:59, and the query
        // compares against it inclusively.
        long startTs = ((DateTimeOffset)new DateTime(monday.Year, monday.Month, monday.Day, 0, 0, 0)).ToUnixTimeSeconds();
        long endTs = ((DateTimeOffset)new DateTime(sunday.Year, sunday.Month, sunday.Day, 23, 59, 59)).ToUnixTimeSeconds();
        
        // The separator between the two dates is an en dash, and the month names follow the
        // current culture.
        string periodLabel = string.Format("Week of {0:dd MMM yyyy} – {1:dd MMM yyyy}", monday, sunday);
        return BuildSummaryReport(startTs, endTs, periodLabel, "weekly");
    }

    /// <summary>
    /// The window runs from local midnight on day 1 through 23:59:59 on the last day. DaysInMonth
    /// handles leap years, so a leap-year February gives 29.
    /// </summary>
    private TimesheetReportData BuildMonthlyReport(int year, int month) 
    {
        int daysInMonth = DateTime.DaysInMonth(year, month);
        long startTs = ((DateTimeOffset)new DateTime(year, month, 1, 0, 0, 0)).ToUnixTimeSeconds();
        long endTs = ((DateTimeOffset)new DateTime(year, month, daysInMonth, 23, 59, 59)).ToUnixTimeSeconds();
        
        string periodLabel = new DateTime(year, month, 1).ToString("MMMM yyyy");
        return BuildSummaryReport(startTs, endTs, periodLabel, "monthly");
    }

    /// <summary>
    /// Reads the overlapping segments, adds the live one, clamps all of them to the window, totals
    /// them per file and per local day, then rolls the files up into project summaries. Returns
    /// null when no row is ACTIVE or when no file keeps any active time after clamping.
    /// </summary>
    private TimesheetReportData BuildSummaryReport(long startTs, long endTs, string periodLabel, string mode)
    {
        // UTC now in Unix seconds serves as the end of segments still open in the database and as
        // the end of the live tracker segment.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        
        // Each row is a document name, file id, state and start and end in Unix seconds. Open
        // segments already carry now as their end.
        var rows = new List<(string doc, string fileId, string state, long start, long end)>();
        using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={DbPath};Version=3;")) 
        {
            conn.Open();
            using (var cmd = conn.CreateCommand()) 
            {
                // A segment qualifies if it starts by the window end and ends (or, if still open,
                // reaches now) at or after the window start. Segments crossing either boundary are
                // therefore included and trimmed later. The totals below do not depend on the row
                // order.
                cmd.CommandText = @"
                    SELECT seg.doc_name, seg.file_id, seg.state, seg.start_ts,
                           COALESCE(seg.end_ts, @nowTs) as end_ts
                    FROM segments seg
                    WHERE seg.start_ts <= @endTs
                      AND COALESCE(seg.end_ts, @nowTs) >= @startTs
                    ORDER BY seg.start_ts ASC";
                
                cmd.Parameters.AddWithValue("@nowTs", now);
                cmd.Parameters.AddWithValue("@startTs", startTs);
                cmd.Parameters.AddWithValue("@endTs", endTs);
                
                using (var r = cmd.ExecuteReader()) 
                {
                    while (r.Read()) rows.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.GetInt64(4)));
                }
            }
        }
        
        string currentState; string currentDoc; long currentStart; string currentFileId;
        // The tracker's in-progress segment is appended separately. It is skipped when its state
        // or document is null, when its start is not positive, or when it starts after the window
        // end.
        if (HtmlBuilder.Tracker != null)
        {
            (currentState, currentDoc, currentStart, _) = HtmlBuilder.Tracker.GetCurrentSegment();
            currentFileId = HtmlBuilder.Tracker.GetCurrentFileId() ?? "";
            if (currentState != null && currentDoc != null && currentStart > 0 && currentStart <= endTs)
            {
                // The live segment ends at now and is clamped with the other rows below.
                rows.Add((currentDoc, currentFileId, currentState, currentStart, now));
            }
        }
        
        // Periods with only idle time produce no report.
        if (!rows.Any(s => s.state == "ACTIVE")) return null;
        
        // Clamp segments to the query window
        var segments = rows.Select(s => (doc: s.doc, fileId: s.fileId, state: s.state, start: Math.Max(s.start, startTs), end: Math.Min(s.end, endTs))).Where(s => s.end > s.start).ToList();

        // Totals per file use clamped durations: a segment from 09:00 to 10:30 in a window
        // starting at 10:00 adds 1800 seconds. The key is fileId|doc, so one document name under
        // two file ids stays as two entries. Rows in other states add to neither active nor idle.
        var projMap = new Dictionary<string, (string doc, string fileId, long active, long idle, long lastTs)>();
        foreach (var s in segments) 
        {
            string key = (s.fileId ?? "") + "|" + s.doc;
            long dur = s.end - s.start;
            if (!projMap.ContainsKey(key)) projMap[key] = (s.doc, s.fileId, 0, 0, 0);
            
            var existing = projMap[key];
            long newActive = existing.active + (s.state == "ACTIVE" ? dur : 0);
            long newIdle = existing.idle + (s.state == "IDLE" ? dur : 0);
            // Last-worked is the latest clamped end, so it never passes the window end.
            long lastTs = Math.Max(existing.lastTs, s.end);
            projMap[key] = (existing.doc, existing.fileId, newActive, newIdle, lastTs);
        }
        
        // Build projects list sorted by active descending
        var projects = projMap.Values.Where(p => p.active > 0).OrderByDescending(p => p.active).Select(p => new TimesheetProject 
        {
            DocName = p.doc ?? "Untitled",
            FileId = p.fileId ?? "",
            Active = FmtHm(p.active, true),
            ActiveSeconds = p.active,
            IdleTime = p.idle > 0 ? FmtHm(p.idle, true) : "0m",
            IdleSeconds = p.idle,
            TotalTime = FmtMinutes(TimeFmt.SecsToDisplayMinutes(p.active) + TimeFmt.SecsToDisplayMinutes(p.idle)),
            LastWorked = DateTimeOffset.FromUnixTimeSeconds(p.lastTs).ToLocalTime().ToString("dd MMM yyyy"),
            LastWorkedTs = p.lastTs
        }).ToList();
        
        // Files with only idle time were dropped just above, and the rest are sorted by active
        // seconds, highest first. TotalTime adds the active and idle minutes, each converted
        // separately. If every file was idle-only after clamping, the result is null.
        if (!projects.Any()) return null;
        
        // Group per day
        var dayMap = new SortedDictionary<string, Dictionary<string, (string doc, string fileId, long active, long idle)>>();
        // Each clamped segment is credited wholly to the local date of its start, so a segment
        // running past midnight counts toward the earlier day.
        foreach (var s in segments) 
        {
            // The yyyy-MM-dd key makes the SortedDictionary's string order chronological.
            string date = DateTimeOffset.FromUnixTimeSeconds(s.start).ToLocalTime().ToString("yyyy-MM-dd");
            string key = (s.fileId ?? "") + "|" + s.doc;
            long dur = s.end - s.start;
            
            if (!dayMap.ContainsKey(date)) dayMap[date] = new Dictionary<string, (string doc, string fileId, long active, long idle)>();
            if (!dayMap[date].ContainsKey(key)) dayMap[date][key] = (s.doc, s.fileId, 0, 0);
            
            var existing = dayMap[date][key];
            dayMap[date][key] = (existing.doc, existing.fileId, existing.active + (s.state == "ACTIVE" ? dur : 0), existing.idle + (s.state == "IDLE" ? dur : 0));
        }
        
        var days = new List<TimesheetDay>();
        foreach (var kv in dayMap) 
        {
            // Recovers the date from the sort key for display.
            DateTime date = DateTime.ParseExact(kv.Key, "yyyy-MM-dd", null);
            
            var dayProjects = kv.Value.Values.Where(p => p.active > 0).Select(p => new TimesheetDayProject 
            {
                DocName = p.doc ?? "Untitled",
                FileId = p.fileId ?? "",
                Active = FmtHm(p.active, true),
                ActiveSeconds = p.active,
                Idle = p.idle > 0 ? FmtHm(p.idle, true) : "0m",
                IdleSeconds = p.idle,
                Total = FmtMinutes(TimeFmt.SecsToDisplayMinutes(p.active) + TimeFmt.SecsToDisplayMinutes(p.idle))
            }).ToList();
            
            // Days on which every file was idle are left out of the worklog.
            if (!dayProjects.Any()) continue;
            
            // Day totals sum each file's converted minutes, so they can differ from converting the
            // day's summed seconds in one step.
            long dayActiveMin = dayProjects.Sum(p => TimeFmt.SecsToDisplayMinutes(p.ActiveSeconds));
            long dayIdleMin = dayProjects.Sum(p => TimeFmt.SecsToDisplayMinutes(p.IdleSeconds));
            
            days.Add(new TimesheetDay 
            {
                Date = date.ToString("dd MMM yyyy"),
                DayOfWeek = date.ToString("ddd"),
                Projects = dayProjects,
                DayActive = FmtMinutes(dayActiveMin),
                DayIdle = dayIdleMin > 0 ? FmtMinutes(dayIdleMin) : "0m",
                DayTotal = FmtMinutes(dayActiveMin + dayIdleMin),
                DayActiveMin = (int)dayActiveMin,
                DayIdleMin = (int)dayIdleMin
            });
        }
        
        // Report totals are built from the per-day minutes, not from the per-file seconds, so they
        // agree with the worklog day totals.
        long activeTotalMin = days.Sum(w => w.DayActiveMin);
        long idleTotalMin = days.Sum(w => w.DayIdleMin);
        
        // GrandTotal below reuses the active total, so idle minutes appear only in IdleTotal.
        var projectSummaries = BuildProjectSummaries(projects);
        // An exact, case-sensitive match against the label that BuildProjectSummaries gives
        // unmapped files.
        bool hasUnassigned = projectSummaries.Any(s => s.ProjectName == UnassignedLabel);
        
        return new TimesheetReportData
        {
            Mode = mode,
            Period = periodLabel,
            Generated = DateTime.Now.ToString("dd MMM yyyy, HH:mm"),
            Projects = projects,
            ProjectSummaries = projectSummaries,
            HasUnassigned = hasUnassigned,
            Worklog = days,
            ActiveTotal = FmtMinutes(activeTotalMin),
            IdleTotal = FmtMinutes(idleTotalMin),
            GrandTotal = FmtMinutes(activeTotalMin),
            GrandTotalMinutes = (int)activeTotalMin
        };
    }

    // Map FileId -> ProjectName for summaries grouping
    private Dictionary<string, string> LoadFileProjectMap() 
    {
        // Case-insensitive keys let file ids match whatever their letter case. A file id listed
        // more than once keeps the last project read.
        Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try 
        {
            using (var conn = new System.Data.SQLite.SQLiteConnection($"Data Source={DbPath};Version=3;")) 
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
                        while (r.Read()) map[r.GetString(0)] = r.GetString(1);
                    }
                }
            }
        } catch { }
        // Any database error is swallowed and returns whatever was read before it. An empty map
        // puts every file under Unassigned.
        return map;
    }
    
    /// <summary>
    /// Rolls the per-file totals up to project level. A file with an empty id or no assignment goes
    /// under UnassignedLabel.
    /// </summary>
    private List<TimesheetProjectSummary> BuildProjectSummaries(List<TimesheetProject> projects) 
    {
        Dictionary<string, string> fileProjectMap = LoadFileProjectMap();
        var summaries = new Dictionary<string, (long active, long idle, long lastTs)>(StringComparer.Ordinal);
        
        foreach (var p in projects) 
        {
            string projName;
            if (string.IsNullOrEmpty(p.FileId) || !fileProjectMap.TryGetValue(p.FileId, out projName)) projName = UnassignedLabel;
            if (!summaries.ContainsKey(projName)) summaries[projName] = (0, 0, 0);
            var existing = summaries[projName];
            // Active and idle are summed as minutes converted per file. Files of 90 and 30 seconds
            // add their two converted values, not the converted value of 120 seconds.
            summaries[projName] = (existing.active + TimeFmt.SecsToDisplayMinutes(p.ActiveSeconds), existing.idle + TimeFmt.SecsToDisplayMinutes(p.IdleSeconds), Math.Max(existing.lastTs, p.LastWorkedTs));
        }
        
        // Unassigned sorts last, then projects by active minutes, highest first, then by name
        // ignoring case. The summary keys are compared ordinally, so names that differ only in
        // case stay as separate rows. LastWorked shows a dash when no timestamp was recorded.
        return summaries.OrderBy(kv => string.Equals(kv.Key, UnassignedLabel, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                        .ThenByDescending(kv => kv.Value.active)
                        .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(kv => new TimesheetProjectSummary {
                            ProjectName = kv.Key,
                            Active = FmtMinutes(kv.Value.active),
                            Idle = FmtMinutes(kv.Value.idle),
                            Total = FmtMinutes(kv.Value.active + kv.Value.idle),
                            LastWorked = kv.Value.lastTs > 0 ? DateTimeOffset.FromUnixTimeSeconds(kv.Value.lastTs).ToLocalTime().ToString("dd MMM yyyy") : "—"
                        }).ToList();
    }

    // Render TimesheetReportData to JSON for push to frontend
    private string BuildReportJson(TimesheetReportData d) 
    {
        // The JSON is written by hand with snake_case keys. Strings go through EscJson and numbers
        // are written bare. In each array every element except the first is preceded by a comma,
        // tracked by one flag per loop.
        StringBuilder sb = new StringBuilder();
        sb.Append("{");
        sb.Append("\"mode\":\"" + EscJson(d.Mode) + "\",");
        sb.Append("\"period\":\"" + EscJson(d.Period) + "\",");
        sb.Append("\"generated\":\"" + EscJson(d.Generated) + "\",");
        sb.Append("\"grand_total\":\"" + EscJson(d.GrandTotal) + "\",");
        // Written as a bare JSON number, not a string.
        sb.Append("\"grand_total_minutes\":" + d.GrandTotalMinutes + ",");
        sb.Append("\"active_total\":\"" + EscJson(d.ActiveTotal) + "\",");
        sb.Append("\"idle_total\":\"" + EscJson(d.IdleTotal) + "\",");
        sb.Append("\"has_unassigned\":" + (d.HasUnassigned ? "true" : "false") + ",");
        
        // Project summaries block
        sb.Append("\"project_summaries\":[");
        bool firstSummary = true;
        foreach (var p in d.ProjectSummaries) 
        {
            if (!firstSummary) sb.Append(",");
            firstSummary = false;
            sb.Append("{");
            sb.Append("\"project_name\":\"" + EscJson(p.ProjectName) + "\",");
            sb.Append("\"active\":\"" + EscJson(p.Active) + "\",");
            sb.Append("\"idle\":\"" + EscJson(p.Idle) + "\",");
            sb.Append("\"total\":\"" + EscJson(p.Total) + "\",");
            sb.Append("\"last_worked\":\"" + EscJson(p.LastWorked) + "\"");
            sb.Append("}");
        }
        sb.Append("],");
        
        // Projects block
        sb.Append("\"projects\":[");
        bool firstProj = true;
        foreach (var p in d.Projects) 
        {
            if (!firstProj) sb.Append(",");
            firstProj = false;
            sb.Append("{");
            sb.Append("\"doc_name\":\"" + EscJson(p.DocName) + "\",");
            sb.Append("\"file_id\":\"" + EscJson(p.FileId) + "\",");
            sb.Append("\"active\":\"" + EscJson(p.Active) + "\",");
            // Top-level file entries carry active_seconds but no idle seconds, unlike the per-day
            // entries below, which use active_sec and idle_sec.
            sb.Append("\"active_seconds\":" + p.ActiveSeconds + ",");
            sb.Append("\"idle_time\":\"" + EscJson(p.IdleTime) + "\",");
            sb.Append("\"total_time\":\"" + EscJson(p.TotalTime) + "\",");
            sb.Append("\"last_worked\":\"" + EscJson(p.LastWorked) + "\"");
            sb.Append("}");
        }
        sb.Append("],");
        
        // Worklog block
        sb.Append("\"worklog\":[");
        bool firstDay = true;
        foreach (var day in d.Worklog) 
        {
            if (!firstDay) sb.Append(",");
            firstDay = false;
            sb.Append("{");
            sb.Append("\"date\":\"" + EscJson(day.Date) + "\",");
            sb.Append("\"day_of_week\":\"" + EscJson(day.DayOfWeek) + "\",");
            sb.Append("\"day_active\":\"" + EscJson(day.DayActive) + "\",");
            sb.Append("\"day_idle\":\"" + EscJson(day.DayIdle) + "\",");
            sb.Append("\"day_total\":\"" + EscJson(day.DayTotal) + "\",");
            sb.Append("\"day_active_min\":" + day.DayActiveMin + ",");
            sb.Append("\"day_idle_min\":" + day.DayIdleMin + ",");
            sb.Append("\"projects\":[");
            
            bool firstP = true;
            foreach (var p in day.Projects) 
            {
                if (!firstP) sb.Append(",");
                firstP = false;
                sb.Append("{");
                sb.Append("\"doc_name\":\"" + EscJson(p.DocName) + "\",");
                sb.Append("\"file_id\":\"" + EscJson(p.FileId) + "\",");
                sb.Append("\"active\":\"" + EscJson(p.Active) + "\",");
                sb.Append("\"active_sec\":" + p.ActiveSeconds + ",");
                sb.Append("\"idle\":\"" + EscJson(p.Idle) + "\",");
                sb.Append("\"idle_sec\":" + p.IdleSeconds + ",");
                sb.Append("\"total\":\"" + EscJson(p.Total) + "\"");
                sb.Append("}");
            }
            // Closes the day's projects array and the day object together.
            sb.Append("]}");
        }
        sb.Append("]");
        sb.Append("}");
        return sb.ToString();
    }

    // Render the printable HTML report file
    private string RenderManagerReportHtml(TimesheetReportData data) 
    {
        // Builds the HTML from the cached report. Text fields go through HE, while the
        // preformatted durations are inserted as they are.
        string period = data.Period;
        string generated = data.Generated;
        string designer = data.Designer ?? "";
        
        // Totals fall back from ActiveTotal to GrandTotal to 0m.
        string activeTotal = data.ActiveTotal ?? data.GrandTotal ?? "0m";
        string idleTotal = data.IdleTotal ?? "0m";
        
        string summaryHtml = $@"<tr><td>Total Active Time</td><td class='right'>{activeTotal}</td></tr><tr><td>Total Idle Time</td><td class='right'>{idleTotal}</td></tr>";
        
        StringBuilder worklogRows = new StringBuilder();
        // Each day becomes a bordered block with a headline of its totals and one grid row per
        // file. With no days, a single placeholder paragraph is shown instead.
        if (data.Worklog != null && data.Worklog.Any()) 
        {
            foreach (var day in data.Worklog) 
            {
                StringBuilder projRowsHtml = new StringBuilder();
                foreach (var p in day.Projects) 
                {
                    projRowsHtml.Append($"<div class='wl-proj-row'><span class='wl-proj-name'>{HE(p.DocName)}</span><span class='wl-proj-active'>{p.Active}</span><span class='wl-proj-idle'>{p.Idle}</span><span class='wl-proj-total'>{p.Total}</span></div>");
                }
                string colHeaders = "<div class='wl-col-headers'><span>File</span><span>Active</span><span>Idle</span><span>Total</span></div>";
                string headline = $"<div class='wl-day-headline'><span class='wl-date'><span class='dow'>{HE(day.DayOfWeek)}</span> {HE(day.Date)}</span><span class='wl-day-summary'><span style='margin-left:8px;margin-right:12px;'>·</span><span class='wl-stat-lbl'>ACTIVE:</span>&nbsp;{day.DayActive}&nbsp;&nbsp;&nbsp;&nbsp;<span class='wl-stat-lbl'>IDLE:</span>&nbsp;{day.DayIdle}&nbsp;&nbsp;&nbsp;&nbsp;<span class='wl-stat-lbl'>TOTAL:</span>&nbsp;{day.DayTotal}</span></div>";
                worklogRows.Append($"<div class='wl-day'><div class='wl-day-header'>{headline}{colHeaders}</div>{projRowsHtml}</div>");
            }
        }
        else 
        {
            worklogRows.Append("<p class='empty-row'>No activity recorded</p>");
        }

        StringBuilder summaryRows = new StringBuilder();
        if (data.ProjectSummaries != null && data.ProjectSummaries.Any()) 
        {
            foreach (var s in data.ProjectSummaries) 
            {
                summaryRows.Append($"<tr><td>{HE(s.ProjectName)}</td><td class='right'>{s.Active}</td><td class='right' style='color:#9ca3af;'>{s.Idle}</td><td class='right'>{s.Total}</td><td class='right'>{s.LastWorked}</td></tr>");
            }
        }
        else 
        {
            summaryRows.Append("<tr><td colspan='5' class='empty-row'>No activity recorded</td></tr>");
        }
        
        // The note appears only when one of the summary rows is the Unassigned one.
        string unassignedLabelHtml = data.HasUnassigned ? "<p class='section-label'>Some files tracked in this time period are unassigned, including any hidden ones. Assign them for complete project totals.</p>" : "";
        
        StringBuilder projectRows = new StringBuilder();
        if (data.Projects != null && data.Projects.Any()) 
        {
            foreach (var p in data.Projects) 
            {
                projectRows.Append($"<tr><td>{HE(p.DocName)}</td><td class='right'>{p.Active}</td><td class='right' style='color:#9ca3af;'>{p.IdleTime}</td><td class='right'>{p.TotalTime}</td><td class='right'>{p.LastWorked}</td></tr>");
            }
        }
        else 
        {
            projectRows.Append("<tr><td colspan='5' class='empty-row'>No activity recorded</td></tr>");
        }
        
        // Print rules hide the button bar, so the printed or saved PDF shows only the report. The
        // worklog column headers and file rows use the same grid template, so their columns line
        // up.
        string style = @"
        * { margin: 0; padding: 0; box-sizing: border-box; }
        body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif;
               background: white; color: #111827; padding: 40px; max-width: 860px; margin: 0 auto; }
        @media print { body { padding: 20px; } .no-print { display: none !important; } }
        .print-bar { background: #f3f4f6; padding: 16px 20px; margin: -40px -40px 30px -40px;
                     display: flex; flex-direction: column; gap: 8px; align-items: center;
                     border-bottom: 1px solid #e5e7eb; }
        .print-btn { background: #0c4a6e; color: white; border: none; padding: 12px 32px;
                     border-radius: 4px; font-size: 16px; font-weight: 600; cursor: pointer; }
        .print-hint { color: #6b7280; font-size: 13px; }
        .report-header { margin-bottom: 30px; }
        .report-title { font-size: 22px; font-weight: 600; color: #0c4a6e; margin-bottom: 4px; }
        .report-subtitle { font-size: 13px; color: #6b7280; margin-bottom: 24px; }
        .section { margin-bottom: 0; } .section + .section { margin-top: 56px; }
        .worklog { padding: 0; margin: 0; }
        .section-title { font-size: 15px; font-weight: 600; margin-bottom: 4px; }
        .section-label { font-size: 12px; color: #9ca3af; margin-bottom: 10px; }
        table { width: 100%; border-collapse: collapse; font-size: 13px; }
        thead { background: #0c4a6e; }
        th { text-align: left; padding: 9px 12px; color: white; font-size: 11px; font-weight: 600; text-transform: uppercase; }
        th.right { text-align: right; }
        tbody tr { border-bottom: 1px solid #e5e7eb; }
        tbody tr:nth-child(even) { background: #f9fafb; }
        td { padding: 9px 12px; color: #374151; }
        td.right { text-align: right; }
        .empty-row { color: #9ca3af; font-style: italic; }
        .summary-table { width: auto; min-width: 300px; }
        .summary-table td { padding: 7px 12px; font-size: 14px; border-bottom: 1px solid #f3f4f6; }
        .summary-table td:first-child { padding-left: 0; }
        .wl-day { margin-bottom: 10px; border: 1px solid #e5e7eb; border-radius: 6px; overflow: hidden; }
        .wl-day-header { background: #f3f4f6; padding: 8px 12px; font-size: 13px; }
        .wl-day-headline { display: flex; align-items: baseline; gap: 6px; font-weight: 600; font-size: 15px; margin-bottom: 12px; }
        .wl-day-summary { font-weight: 600; font-size: 15px; color: #374151; }
        .wl-stat-lbl { color: #0c4a6e; font-weight: 600; font-size: 15px; text-transform: uppercase; letter-spacing: 0.4px; margin-right: 2px; }
        .dow { font-weight: 600; font-size: 15px; color: #374151; }
        .wl-date { color: #374151; font-weight: 600; font-size: 15px; }
        .wl-col-headers { display: grid; grid-template-columns: 1fr 70px 70px 70px; column-gap: 8px; padding: 0 0 8px 0; color: #0c4a6e; font-weight: 600; font-size: 11px; text-transform: uppercase; letter-spacing: 0.4px; }
        .wl-col-headers span { text-align: right; }
        .wl-col-headers span:first-child { text-align: left; }
        .wl-proj-row { display: grid; grid-template-columns: 1fr 70px 70px 70px; column-gap: 8px; padding: 7px 12px; border-top: 1px solid #f3f4f6; font-size: 13px; align-items: center; }
        .wl-proj-name { color: #374151; }
        .wl-proj-active { color: #374151; font-weight: 600; text-align: right; }
        .wl-proj-idle { color: #9ca3af; font-weight: 400; text-align: right; }
        .wl-proj-total { color: #374151; font-weight: 600; text-align: right; }";
            
        // The designer line appears only when the page passed a non-empty name.
        string headerDesignerHtml = !string.IsNullOrEmpty(designer) ? $"<strong>Designer:</strong> {HE(designer)}<br>" : "";
        return $@"<!DOCTYPE html>
<html>
<head>
<meta charset='UTF-8'>
<title>AlnoNor Timesheet Report</title>
<style>{style}</style>
</head>
<body>
<div class='print-bar no-print'>
  <button class='print-btn' onclick='window.print()'>Print / Save as PDF</button>
  <span class='print-hint'>Use Print → Save as PDF to export this report</span>
</div>
<div class='report-header'>
  <div class='report-title'>AlnoNor Timesheet Report</div>
  <div class='report-subtitle'>{headerDesignerHtml}Period: {HE(period)}<br>Generated: {HE(generated)}</div>
</div>
<div class='section'>
  <h2 class='section-title'>Summary</h2>
  <table class='summary-table'><tbody>{summaryHtml}</tbody></table>
</div>
<div class='section'>
  <h2 class='section-title'>Timesheet Entries</h2>
  <div class='worklog'>{worklogRows}</div>
</div>
<div class='section'>
  <h2 class='section-title'>Time by Project</h2>
  {unassignedLabelHtml}
  <table><thead><tr><th>Project</th><th class='right'>Active Time</th><th class='right'>Idle Time</th><th class='right'>Total Time</th><th class='right'>Last Worked</th></tr></thead><tbody>{summaryRows}</tbody></table>
</div>
<div class='section'>
  <h2 class='section-title'>Time by File</h2>
  <table><thead><tr><th>File</th><th class='right'>Active Time</th><th class='right'>Idle Time</th><th class='right'>Total Time</th><th class='right'>Last Worked</th></tr></thead><tbody>{projectRows}</tbody></table>
</div>
</body></html>";
    }

    /// <summary>
    /// With report set to true, seconds go straight to FmtSeconds. Every call in this class passes
    /// true, so the dashboard branch is not reached from here.
    /// </summary>
    private static string FmtHm(long seconds, bool report = false) => report ? TimeFmt.FmtSeconds(seconds) : TimeFmt.FmtMinutesDashboard(TimeFmt.SecsToDisplayMinutes(seconds), seconds > 0);
    private static string FmtMinutes(long minutes) => TimeFmt.FmtMinutes(minutes);
    /// <summary>
    /// Returns the first quoted string value for the key, or null if it is absent. A value
    /// containing an escaped quote is cut at that quote, and escape sequences are returned as
    /// written.
    /// </summary>
    private static string ExtractString(string json, string key) { var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\""); return m.Success ? m.Groups[1].Value : null; }
    /// <summary>
    /// Also escapes line breaks, besides the JSON-required backslash and double quote. Null becomes
    /// an empty string.
    /// </summary>
    private static string EscJson(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
    /// <summary>
    /// Escapes &amp;, &lt;, &gt; and the double quote, with &amp; handled first so the entities it
    /// adds are not escaped again. Null becomes an empty string.
    /// </summary>
    private static string HE(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    
    // Absolute paths serving shared database files and manager views
    private static readonly string DbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "alnonor.db");
    /// <summary>
    /// The page loads from a ui folder beside the running assembly.
    /// </summary>
    private static readonly string HtmlServePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ui", "alnonor_manager_report.html");
    /// <summary>
    /// Exports go to roaming AppData, while the database sits under LocalApplicationData.
    /// </summary>
    private static readonly string ReportsOutputDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoNor_SW", "Reports");
}
