/*
 * Shows a time report in an embedded WebView2 page and, when the page asks, writes a standalone
 * printable HTML copy and opens it through the shell. The constructor defers setup to the form's
 * Load event. InitWebView then creates the browser environment, routes page messages of the form
 * "action|data" to handlers, injects a send helper after each navigation and loads the bundled
 * page. When the page says it is ready, SendReportData serializes the form's ReportData to JSON
 * and pushes it in. The page later posts manual entries, client and project names, which
 * BuildBrowserHtml merges with the tracked rows into the exported file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public class ReportForm : Form
{
    private WebView2 webView;
    private ReportData _reportData;
    /// <summary>
    /// Set before the first push so the report JSON reaches the page at most once per form, even if
    /// the page posts reportReady again.
    /// </summary>
    private bool _reportSent = false;

    /// <summary>
    /// The page is loaded from a "ui" folder beside the executing assembly, so that HTML file must
    /// be deployed alongside it.
    /// </summary>
    private static readonly string ReportHtmlServePath = Path.Combine(
        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ui", "alnonor_report.html");

    /// <summary>
    /// Export folder under the roaming application data folder; OpenInBrowser creates it on demand
    /// before writing.
    /// </summary>
    private static readonly string ReportsOutputDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "AlnoNor_SW", "Reports");

    /// <summary>
    /// Only builds the window and the control here; the browser environment is set up
    /// asynchronously once the form loads.
    /// </summary>
    public ReportForm(ReportData reportData)
    {
        _reportData = reportData;
        this.Text = reportData.Title ?? "File Time Report";
        this.Width = 800;
        this.Height = 900;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.MinimizeBox = true;
        this.MaximizeBox = true;

        webView = new WebView2();
        webView.Dock = DockStyle.Fill;
        this.Controls.Add(webView);

        // The async lambda awaits InitWebView, which catches its own exceptions and reports them
        // in a message box.
        this.Load += async (s, e) => await InitWebView();
    }

    private async Task InitWebView()
    {
        try
        {
            // User data folder handed to CreateAsync; the null first argument makes WebView2 use
            // the installed runtime rather than a bundled one.
            string cacheFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlnoNor_SW", "reportwebview2cache");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, cacheFolder);
            await webView.EnsureCoreWebView2Async(env);

            // Text before the first '|' is the action and everything after it is the payload. For
            // "openInBrowser|{"clientName":"A"}" the action is openInBrowser and dataStr is
            // {"clientName":"A"}. A message with no '|' becomes the action itself with payload
            // "{}". Unknown actions fall through and are ignored.
            webView.CoreWebView2.WebMessageReceived += (s, e) =>
            {
                string msg = e.TryGetWebMessageAsString();
                string action = msg.Contains("|") ? msg.Split('|')[0] : msg;
                string dataStr = msg.Contains("|") ? msg.Substring(msg.IndexOf('|') + 1) : "{}";

                if (action == "reportReady") SendReportData();
                else if (action == "updateManualEntries") UpdateManualEntries(dataStr);
                else if (action == "closeReport")
                {
                    // Close is routed through Invoke so it runs on the thread that owns the form.
                    this.Invoke((Action)(() => Close()));
                }
                else if (action == "openInBrowser")
                {
                    OpenInBrowser(dataStr);
                }
            };

            // Scripts do not survive a page load, so after every navigation this defines a global
            // helper that joins action and data with '|' and posts them, matching the parser
            // above; the existing window object is kept through the "||" fallback.
            webView.NavigationCompleted += async (s, e) =>
            {
                await webView.CoreWebView2.ExecuteScriptAsync(@"
                    window.adsk = window.adsk || {};
                    window.adsk.fusionSendData = function(action, dataStr) {
                        window.chrome.webview.postMessage(action + '|' + dataStr);
                    };
                ");
            };

            webView.CoreWebView2.Navigate("file:///" + ReportHtmlServePath.Replace("\\", "/"));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Report WebView2 init failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The flag is set before the await, so a second ready message arriving during the call is
    /// dropped; if the script call fails the error is swallowed and no resend is attempted.
    /// </summary>
    private async void SendReportData()
    {
        if (_reportSent) return;
        _reportSent = true;
        string json = BuildReportJson();
        try
        {
            // The JSON is placed inside a single-quoted JavaScript string, so backslashes are
            // doubled before quotes are escaped. A title containing a double quote leaves EscJson
            // as \" and becomes \\" here, which JavaScript reads back as \" so the page receives
            // valid JSON. Reversing the two replacements would double the backslash added for each
            // single quote.
            await webView.CoreWebView2.ExecuteScriptAsync(
                "window.fusionJavaScriptHandler.handle('loadReport', '" + json.Replace("\\", "\\\\").Replace("'", "\\'") + "');");
        }
        catch { }
    }

    /// <summary>
    /// Keeps the raw payload string exactly as the page sent it; nothing is parsed or checked here.
    /// </summary>
    private void UpdateManualEntries(string dataStr)
    {
        try
        {
            // Store manual entries sent from the page
            _reportData.ManualEntriesJson = dataStr;
        }
        catch { }
    }

    /// <summary>
    /// Pulls three fields out of the payload with regular expressions. Missing fields keep their
    /// defaults: empty names and an empty "[]" array. A name is captured only up to the next double
    /// quote. Any failure, including a missing output folder or a shell launch error, is silently
    /// ignored.
    /// </summary>
    private void OpenInBrowser(string dataStr)
    {
        try
        {
            string clientName = "";
            string projectName = "";
            string manualEntriesJson = "[]";

            // Parse JSON manually
            Match clientMatch = Regex.Match(dataStr, @"""clientName""\s*:\s*""([^""]*)""");
            if (clientMatch.Success) clientName = clientMatch.Groups[1].Value;
            Match projectMatch = Regex.Match(dataStr, @"""projectName""\s*:\s*""([^""]*)""");
            if (projectMatch.Success) projectName = projectMatch.Groups[1].Value;
            // Singleline lets '.' cross line breaks so a multi-line array still matches, and the
            // lazy '?' ends the capture at the first ']' after the '['.
            Match entriesMatch = Regex.Match(dataStr, @"""manualEntries""\s*:\s*(\[.*?\])", RegexOptions.Singleline);
            if (entriesMatch.Success) manualEntriesJson = entriesMatch.Groups[1].Value;

            string html = BuildBrowserHtml(clientName, projectName, manualEntriesJson);
            Directory.CreateDirectory(ReportsOutputDir);
            // A fixed file name, so each export overwrites the previous one.
            string outPath = Path.Combine(ReportsOutputDir, "AlnoNor_Report_LATEST.html");
            File.WriteAllText(outPath, html, Encoding.UTF8);
            // UseShellExecute opens the .html file with whatever application the user has
            // associated with it.
            Process.Start(new ProcessStartInfo { FileName = outPath, UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Builds the page's JSON by hand from preformatted strings. Manual time starts empty:
    /// manualTotal is "0m", manualEntries is [] and combinedTotal equals CadTotal. Rows keep list
    /// order, and the first flag puts commas only between objects. An empty Rows list yields
    /// "rows":[].
    /// </summary>
    private string BuildReportJson()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{");
        sb.Append("\"title\":\"" + EscJson(_reportData.Title ?? "File Time Report") + "\",");
        sb.Append("\"dateRange\":\"" + EscJson(_reportData.DateRange) + "\",");
        sb.Append("\"generated\":\"" + EscJson(_reportData.Generated) + "\",");
        sb.Append("\"cadTotal\":\"" + EscJson(_reportData.CadTotal) + "\",");
        sb.Append("\"manualTotal\":\"0m\",");
        sb.Append("\"combinedTotal\":\"" + EscJson(_reportData.CadTotal) + "\",");
        sb.Append("\"manualEntries\":[],");
        sb.Append("\"rows\":[");
        bool first = true;
        foreach (ReportRow row in _reportData.Rows)
        {
            if (!first) sb.Append(",");
            first = false;
            sb.Append("{");
            sb.Append("\"project\":\"" + EscJson(row.Project) + "\",");
            sb.Append("\"date\":\"" + EscJson(row.Date) + "\",");
            sb.Append("\"active\":\"" + EscJson(row.Active) + "\",");
            sb.Append("\"total\":\"" + EscJson(row.Total) + "\"");
            sb.Append("}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Produces a self-contained HTML document. Totals are recomputed from the parsed manual
    /// entries plus the CAD total string, and every value from ReportData, names or descriptions
    /// passes through HE. Duration strings built here from integers are inserted without escaping.
    /// </summary>
    private string BuildBrowserHtml(string clientName, string projectName, string manualEntriesJson)
    {
        // --- Parse manual entries ---
        List<(string desc, int mins)> parsedManual = ParseManualEntries(manualEntriesJson);
        int totalManualMins = 0;
        foreach (var m in parsedManual) totalManualMins += m.mins;

        // --- Build CAD tracked section rows ---
        StringBuilder cadRows = new StringBuilder();
        foreach (var row in _reportData.Rows)
        {
            cadRows.Append("<tr>" +
                "<td>" + HE(row.Project) + "</td>" +
                "<td>" + HE(row.Date) + "</td>" +
                "<td class=\"right\">" + HE(row.Active) + "</td>" +
                "<td class=\"right\">" + HE(row.Total) + "</td>" +
            "</tr>");
        }

        // One placeholder row spanning all four columns, so the table is never empty.
        if (_reportData.Rows.Count == 0)
            cadRows.Append("<tr><td colspan=\"4\" class=\"empty-row\">No activity recorded</td></tr>");

        // --- Build manual time rows ---
        StringBuilder manualRows = new StringBuilder();
        foreach (var m in parsedManual)
        {
            // Durations of 60 minutes or more are split into hours and remainder. For example, 135
            // gives "2h 15m", 60 gives "1h 0m" and 45 gives "45m".
            string manualStr = m.mins >= 60
                ? string.Format("{0}h {1}m", m.mins / 60, m.mins % 60)
                : string.Format("{0}m", m.mins);
            manualRows.Append("<tr>" +
                "<td>" + HE(m.desc) + "</td>" +
                "<td class=\"right\">" + manualStr + "</td>" +
            "</tr>");
        }

        // The placeholder spans both columns of the manual table.
        if (parsedManual.Count == 0)
            manualRows.Append("<tr><td colspan=\"2\" class=\"empty-row\">No manual entries</td></tr>");

        // --- Summary ---
        string manualTotalStr = totalManualMins >= 60
            ? string.Format("{0}h {1}m", totalManualMins / 60, totalManualMins % 60)
            : string.Format("{0}m", totalManualMins);

        // The CAD total is parsed back from its display string so manual minutes can be added. For
        // example, "1h 30m" gives 90, plus 45 manual minutes gives 135, shown as "2h 15m".
        int cadMinutes = ParseDurationToMinutes(_reportData.CadTotal);
        int combinedMinutes = cadMinutes + totalManualMins;
        string combinedStr = combinedMinutes >= 60
            ? string.Format("{0}h {1}m", combinedMinutes / 60, combinedMinutes % 60)
            : string.Format("{0}m", combinedMinutes);

        // --- Client/Project lines ---
        string clientLine = !string.IsNullOrEmpty(clientName)
            ? "<div style=\"margin-bottom: 4px; font-size: 14px;\"><span style=\"font-weight: 600; color: #111827;\">Client:</span> " + HE(clientName) + "</div>"
            : "";
        string projectLine = !string.IsNullOrEmpty(projectName)
            ? "<div style=\"margin-bottom: 8px; font-size: 14px;\"><span style=\"font-weight: 600; color: #111827;\">Project:</span> " + HE(projectName) + "</div>"
            : "";

        // --- Title ---
        string reportTitle = _reportData.Title ?? "File Time Report";

        // --- Build final HTML ---
        string html = @"<!DOCTYPE html>
<html>
<head>
    <meta charset=""UTF-8"">
    <title>" + HE(reportTitle) + @"</title>
    <style>
        * { margin: 0; padding: 0; box-sizing: border-box; }
        body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Roboto', sans-serif; background-color: white; color: #111827; padding: 40px; max-width: 800px; margin: 0 auto; }
        @media print { body { padding: 20px; } .no-print { display: none !important; } }
        .print-bar { background: #f3f4f6; padding: 16px 20px; margin: -40px -40px 30px -40px; display: flex; flex-direction: column; gap: 8px; align-items: center; border-bottom: 1px solid #e5e7eb; }
        .print-btn { background: #0c4a6e; color: white; border: none; padding: 12px 32px; border-radius: 4px; font-size: 16px; font-weight: 600; cursor: pointer; }
        .print-btn:hover { background: #155e75; }
        .print-hint { color: #6b7280; font-size: 13px; }
        .report-header { margin-bottom: 30px; }
        .report-title { font-size: 24px; font-weight: 600; color: #0c4a6e; margin-bottom: 20px; }
        .report-subtitle { font-size: 14px; color: #6b7280; }
        .section { margin-bottom: 30px; }
        .section-title { font-size: 16px; font-weight: 600; color: #111827; margin-bottom: 4px; }
        .section-label { font-size: 12px; color: #9ca3af; margin-bottom: 12px; }
        table { width: 100%; border-collapse: collapse; font-size: 13px; }
        thead { background: #0c4a6e; }
        th { text-align: left; padding: 10px 12px; color: white; font-weight: 600; font-size: 11px; text-transform: uppercase; letter-spacing: 0.5px; }
        th.right { text-align: right; }
        tbody tr { border-bottom: 1px solid #e5e7eb; }
        tbody tr:nth-child(even) { background-color: #f9fafb; }
        td { padding: 10px 12px; color: #374151; }
        td.right { text-align: right; }
        .empty-row { color: #9ca3af; font-style: italic; }
        .summary-table { width: auto; min-width: 300px; }
        .summary-table td { border-bottom: none; padding: 8px 12px; }
        .summary-table tr:last-child { border-top: 2px solid #111827; font-weight: 600; }
        .summary-table tr:last-child td { padding-top: 12px; }
    </style>
</head>
<body>
    <div class=""print-bar no-print"">
        <button class=""print-btn"" onclick=""window.print()"">Print / Save as PDF</button>
        <span class=""print-hint"">Use Print → Save as PDF</span>
    </div>
    <div class=""report-header"">
        <h1 class=""report-title"">" + HE(reportTitle) + @"</h1>
        " + clientLine + @"
        " + projectLine + @"
        <div class=""report-subtitle"">
            Date Range: " + HE(_reportData.DateRange) + @"<br>
            Generated: " + HE(_reportData.Generated) + @"
        </div>
    </div>
    <div class=""section"">
        <h2 class=""section-title"">CAD Tracked Time</h2>
        <p class=""section-label"">Active CAD time is automatically tracked. Inactive time is not included.<br>CAD tracked time cannot be manually edited.</p>
        <table>
            <thead><tr><th>File</th><th>Date</th><th class=""right"">Active</th><th class=""right"">Billable</th></tr></thead>
            <tbody>" + cadRows.ToString() + @"</tbody>
        </table>
    </div>
    <div class=""section"">
        <h2 class=""section-title"">Manual Time</h2>
        <p class=""section-label"">Manual non-CAD work (added by user)</p>
        <table>
            <thead><tr><th>Description</th><th class=""right"">Duration</th></tr></thead>
            <tbody>" + manualRows.ToString() + @"</tbody>
        </table>
    </div>
    <div class=""section"">
        <h2 class=""section-title"">Summary</h2>
        <table class=""summary-table"">
            <tbody>
                <tr><td>CAD Total</td><td class=""right"">" + HE(_reportData.CadTotal) + @"</td></tr>
                <tr><td>Manual Total</td><td class=""right"">" + manualTotalStr + @"</td></tr>
                <tr><td>Billable Total</td><td class=""right"">" + combinedStr + @"</td></tr>
            </tbody>
        </table>
    </div>
</body>
</html>";

        return html;
    }

    /// <summary>
    /// Treats each brace pair without inner braces as one entry and keeps it only if it has both a
    /// quoted description and a digit-only minutes value; other entries are skipped. If int.Parse
    /// throws on an overflowing number, the catch returns the entries collected so far.
    /// </summary>
    private List<(string desc, int mins)> ParseManualEntries(string json)
    {
        List<(string desc, int mins)> result = new List<(string desc, int mins)>();
        try
        {
            MatchCollection entries = Regex.Matches(json, @"\{[^}]*\}");
            foreach (Match m in entries)
            {
                Match descMatch = Regex.Match(m.Value, @"""description""\s*:\s*""([^""]*)""");
                Match minutesMatch = Regex.Match(m.Value, @"""minutes""\s*:\s*(\d+)");
                if (descMatch.Success && minutesMatch.Success)
                    result.Add((descMatch.Groups[1].Value, int.Parse(minutesMatch.Groups[1].Value)));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Adds the first "&lt;n&gt;h" as hours and the first "&lt;n&gt;m" as minutes. "2h 5m" gives
    /// 125, "3h" gives 180 and "45m" gives 45. Null, empty or text without either pattern gives 0.
    /// </summary>
    private static int ParseDurationToMinutes(string str)
    {
        if (string.IsNullOrEmpty(str) || str == "0m") return 0;
        int minutes = 0;
        Match hoursMatch = Regex.Match(str, @"(\d+)h");
        Match minutesMatch = Regex.Match(str, @"(\d+)m");
        if (hoursMatch.Success) minutes += int.Parse(hoursMatch.Groups[1].Value) * 60;
        if (minutesMatch.Success) minutes += int.Parse(minutesMatch.Groups[1].Value);
        return minutes;
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for quotes and line breaks are not
    /// doubled; null becomes an empty string.
    /// </summary>
    private static string EscJson(string s) =>
        (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");

    /// <summary>
    /// '&amp;' is replaced first so the entities produced by the later replacements are not escaped
    /// again; null becomes an empty string.
    /// </summary>
    private static string HE(string s) =>
        (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}

/// <summary>
/// Display-ready strings for one report; the form shows them as given and only reparses CadTotal
/// for the billable sum.
/// </summary>
public class ReportData
{
    public string DateRange { get; set; }
    public string Generated { get; set; }
    public string CadTotal { get; set; }
    public string Title { get; set; } = "File Time Report";
    public string ManualEntriesJson { get; set; } = "[]";
    /// <summary>
    /// Starts as an empty list so the form can loop over it and read Count without a null check.
    /// </summary>
    public List<ReportRow> Rows { get; set; } = new List<ReportRow>();
}

/// <summary>
/// One tracked line of the report; all values are preformatted text shown as-is.
/// </summary>
public class ReportRow
{
    public string Project { get; set; }
    public string Date { get; set; }
    public string Active { get; set; }
    public string Total { get; set; }
}
