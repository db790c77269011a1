/*
 * Shows a window that renders a project summary report as an HTML page inside a WebView2 control.
 * The constructor stores the data and builds the form. When the form loads, InitWebView prepares a
 * WebView2 environment with a per-user cache folder, waits for the browser core, then navigates to
 * the page BuildHtml assembles. BuildHtml turns both row lists into table rows, escaping text
 * through HE, and embeds them in a fixed page with print styles. The row data arrives as
 * preformatted strings, so the form does no time arithmetic itself.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text;
using System.Windows.Forms;

public class SummaryReportForm : Form
{
    /// <summary>
    /// Its CoreWebView2 property is usable only after EnsureCoreWebView2Async has completed in
    /// InitWebView.
    /// </summary>
    private WebView2 webView;
    private ProjectSummaryData _data;

    public SummaryReportForm(ProjectSummaryData data)
    {
        // BuildHtml reads this only after the form loads; a null value would throw there inside
        // the try, leaving the page blank.
        _data = data;
        this.Text = "Project Summary Report";
        this.Width = 800;
        this.Height = 900;
        this.StartPosition = FormStartPosition.CenterScreen;

        webView = new WebView2();
        webView.Dock = DockStyle.Fill;
        this.Controls.Add(webView);

        // Browser setup waits for Load rather than running in the constructor; InitWebView catches
        // everything, so nothing escapes this handler.
        this.Load += async (s, e) => await InitWebView();
    }

    private async System.Threading.Tasks.Task InitWebView()
    {
        try
        {
            string cacheFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlnoNor_SW", "reportwebview2cache");
            // The null first argument leaves runtime discovery to WebView2; cacheFolder becomes
            // the user data folder for this control.
            var env = await CoreWebView2Environment.CreateAsync(null, cacheFolder);
            await webView.EnsureCoreWebView2Async(env);
            // This call must follow EnsureCoreWebView2Async, because CoreWebView2 is null until
            // then.
            webView.CoreWebView2.NavigateToString(BuildHtml());
        }
        catch { }
    }

    /// <summary>
    /// Replaces &amp; first so the entities added by later replacements are not escaped again; for
    /// example "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c". Null or empty input returns "".
    /// </summary>
    private static string HE(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    private string BuildHtml()
    {
        var projectRows = new StringBuilder();
        // An empty list yields one placeholder row whose colspan of 5 matches the five header
        // columns; FileCount is an int and goes in unescaped.
        if (_data.ProjectRows.Count == 0)
            projectRows.Append("<tr><td colspan=\"5\" class=\"empty-row\">No allocated project time in this period</td></tr>");
        else foreach (var r in _data.ProjectRows)
            projectRows.Append("<tr><td>" + HE(r.Name) + "</td><td class=\"right\">" + r.FileCount + "</td><td class=\"right\">" + HE(r.Active) + "</td><td class=\"right\">" + HE(r.Idle) + "</td><td class=\"right\">" + HE(r.Total) + "</td></tr>");

        var unallocRows = new StringBuilder();
        // Same pattern for the four-column unallocated table, so the placeholder spans 4.
        if (_data.UnallocRows.Count == 0)
            unallocRows.Append("<tr><td colspan=\"4\" class=\"empty-row\">No unallocated files</td></tr>");
        else foreach (var r in _data.UnallocRows)
            unallocRows.Append("<tr><td>" + HE(r.Name) + "</td><td class=\"right\">" + HE(r.Active) + "</td><td class=\"right\">" + HE(r.Idle) + "</td><td class=\"right\">" + HE(r.Total) + "</td></tr>");

        // The print bar carries no-print, so the print media rule hides it on paper; its -40px
        // margins cancel the body's 40px padding so it spans the full width on screen.
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>\n" +
            "* { margin:0; padding:0; box-sizing:border-box; }\n" +
            "body { font-family:-apple-system,BlinkMacSystemFont,'Segoe UI','Roboto',sans-serif; background:white; color:#111827; padding:40px; max-width:800px; margin:0 auto; }\n" +
            "@media print { body { padding:20px; } .no-print { display:none !important; } }\n" +
            ".print-bar { background:#f3f4f6; padding:16px 20px; margin:-40px -40px 30px -40px; display:flex; flex-direction:column; gap:8px; align-items:center; border-bottom:1px solid #e5e7eb; }\n" +
            ".print-btn { background:#0c4a6e; color:white; border:none; padding:12px 32px; border-radius:4px; font-size:16px; font-weight:600; cursor:pointer; }\n" +
            ".print-btn:hover { background:#155e75; }\n" +
            ".print-hint { color:#6b7280; font-size:13px; }\n" +
            ".report-title { font-size:24px; font-weight:600; color:#0c4a6e; margin-bottom:20px; }\n" +
            ".report-subtitle { font-size:14px; color:#6b7280; margin-bottom:30px; }\n" +
            ".section { margin-bottom:30px; }\n" +
            ".section-title { font-size:16px; font-weight:600; color:#111827; margin-bottom:12px; }\n" +
            "table { width:100%; border-collapse:collapse; font-size:13px; }\n" +
            "thead { background:#0c4a6e; }\n" +
            "th { text-align:left; padding:10px 12px; color:white; font-weight:600; font-size:11px; text-transform:uppercase; letter-spacing:0.5px; }\n" +
            "th.right { text-align:right; }\n" +
            "tbody tr { border-bottom:1px solid #e5e7eb; }\n" +
            "tbody tr:nth-child(even) { background:#f9fafb; }\n" +
            "td { padding:10px 12px; color:#374151; }\n" +
            "td.right { text-align:right; }\n" +
            ".empty-row { color:#9ca3af; font-style:italic; }\n" +
            "</style></head><body>\n" +
            "<div class=\"print-bar no-print\">\n" +
            "    <button class=\"print-btn\" onclick=\"window.print()\">Print / Save as PDF</button>\n" +
            "    <span class=\"print-hint\">Use Print &rarr; Save as PDF</span>\n" +
            "</div>\n" +
            "<h1 class=\"report-title\">Project Summary Report</h1>\n" +
            "<div class=\"report-subtitle\">Date Range: " + HE(_data.DateRangeLabel) + "<br>Generated: " + HE(_data.Generated) + "</div>\n" +
            "<div class=\"section\">\n" +
            "    <h2 class=\"section-title\">Project Summary</h2>\n" +
            "    <table>\n" +
            "        <thead><tr><th>Project</th><th class=\"right\">Files</th><th class=\"right\">Active</th><th class=\"right\">Idle</th><th class=\"right\">Total</th></tr></thead>\n" +
            "        <tbody>" + projectRows + "</tbody>\n" +
            "    </table>\n" +
            "</div>\n" +
            "<div class=\"section\">\n" +
            "    <h2 class=\"section-title\">Unallocated Files</h2>\n" +
            "    <table>\n" +
            "        <thead><tr><th>File</th><th class=\"right\">Active</th><th class=\"right\">Idle</th><th class=\"right\">Total</th></tr></thead>\n" +
            "        <tbody>" + unallocRows + "</tbody>\n" +
            "    </table>\n" +
            "</div>\n" +
            "</body></html>";
    }
}

public class ProjectSummaryData
{
    /// <summary>
    /// Defaults mean a report built without setting these still shows "All Time" and two empty
    /// tables with placeholder rows.
    /// </summary>
    public string DateRangeLabel { get; set; } = "All Time";
    public string Generated { get; set; } = "";
    public List<SummaryRow> ProjectRows { get; set; } = new List<SummaryRow>();
    public List<SummaryRow> UnallocRows { get; set; } = new List<SummaryRow>();
}
/// <summary>
/// Serves both tables; the unallocated table ignores FileCount, and Active, Idle and Total are
/// already display strings.
/// </summary>
public class SummaryRow { public string Name { get; set; } public int FileCount { get; set; } public string Active { get; set; } public string Idle { get; set; } public string Total { get; set; } }
