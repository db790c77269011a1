/*
 * Drives each report window through the pane's messages and checks the data the window's page
 * receives or the HTML it writes. Tests seed closed segments in the database before loading the
 * add-in, open a window by posting a message as the pane page would, then answer as the report
 * page would. The file and project reports send their data only after the page posts reportReady.
 * The project summary window is checked through its HTML instead. The Save actions write a LATEST
 * HTML file under the reports folder, which the tests read back.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>The report windows' jobs, each opened by DashboardPane from the dashboard's message.</summary>
public class ReportTests
{
    /// <summary>
    /// Matches the date text the reports put in their rows, which differs from the yyyy-MM-dd form
    /// that Host.Day sends in requests.
    /// </summary>
    static string Date(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("dd MMM yyyy");

    [Fact]
    public void FileReportListsActiveTimeByDateAndWritesTheBillableReport()
    {
        // rep_file gets 30 min active two days ago, 45 min active yesterday and 15 min idle;
        // rep_idle has only idle time.
        Host.AddSegment("rep_file.sldprt", "/jobs/rep_file.sldprt", "ACTIVE", Host.LocalTs(2, 10), Host.LocalTs(2, 10.5));
        Host.AddSegment("rep_file.sldprt", "/jobs/rep_file.sldprt", "ACTIVE", Host.LocalTs(1, 9), Host.LocalTs(1, 9.75));
        Host.AddSegment("rep_file.sldprt", "/jobs/rep_file.sldprt", "IDLE", Host.LocalTs(1, 9.75), Host.LocalTs(1, 10));
        Host.AddSegment("rep_idle.sldprt", "/jobs/rep_idle.sldprt", "IDLE", Host.LocalTs(1, 9), Host.LocalTs(1, 10));
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        // An empty project list is rejected before any window opens.
        Assert.Contains("No projects selected for export.", Host.Ask(pane, "exportPDF|{\"projects\":[]}", "'exportResult'"));
        // A file with only idle time counts as having no data, so idle segments alone never make a
        // report.
        Assert.Contains("No data found for selected projects.", Host.Ask(pane, Host.Q("exportPDF|{'projects':[{'file_id':'/jobs/rep_idle.sldprt','doc_name':'rep_idle.sldprt'}]}"), "'exportResult'"));

        var form = Host.Opens(pane, Host.Q("exportPDF|{'projects':[{'file_id':'/jobs/rep_file.sldprt','doc_name':'rep_file.sldprt'}]}"), "File Time Report");
        var view = Host.WebViewIn(form).CoreWebView2;
        Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "alnonor_report.html")));
        // The report data is sent only in answer to reportReady, so the page must ask for it once
        // it has loaded.
        string report = Host.Ask(view, "reportReady", "'loadReport'");
        // 30 + 45 = 75 active minutes gives 1h 15m; the 15 idle minutes are left out.
        Assert.Contains(Host.Q("'cadTotal':'1h 15m'"), report);
        // Rows run newest date first, and total equals active, so idle time is not added to a
        // row's total.
        Assert.Contains(Host.Q("'rows':[{'project':'rep_file.sldprt','date':'" + Date(1) + "','active':'45m','total':'45m'},{'project':'rep_file.sldprt','date':'" + Date(2) + "','active':'30m','total':'30m'}]"), report);
        // A second reportReady must add no script, so the data is sent only once per window.
        int scripts = view.Scripts.Length;
        view.PostMessageFromPage("reportReady");
        Host.Pump(0.3);
        Assert.Equal(scripts, view.Scripts.Length);

        // The page's client, project and manual entries go into the written file; it is read right
        // after posting without pumping.
        view.PostMessageFromPage(Host.Q("openInBrowser|{'clientName':'Acme Ltd','projectName':'Test Rig','manualEntries':[{'description':'Site visit','minutes':50}]}"));
        string html = File.ReadAllText(Path.Combine(Host.ReportsDir, "AlnoNor_Report_LATEST.html"));
        Assert.Contains("Client:</span> Acme Ltd", html);
        Assert.Contains("Project:</span> Test Rig", html);
        Assert.Contains("<td>rep_file.sldprt</td><td>" + Date(1) + "</td><td class=\"right\">45m</td>", html);
        Assert.Contains("<td>Site visit</td><td class=\"right\">50m</td>", html);
        // 75 tracked minutes plus the 50-minute manual entry gives 125 min, shown as 2h 5m.
        Assert.Contains("<tr><td>Billable Total</td><td class=\"right\">2h 5m</td></tr>", html);
        view.PostMessageFromPage("closeReport");
        Assert.True(Host.PumpUntil(() => !Application.OpenForms.Cast<Form>().Contains(form)));
        app.UnloadAddin();
    }

    [Fact]
    public void ProjectReportCoversTheProjectsFiles()
    {
        // 1200 s is 20m and 600 s is 10m in the rows below.
        Host.AddSegment("rep_proj.sldprt", "/jobs/rep_proj.sldprt", "ACTIVE", Host.LocalTs(1, 14), Host.LocalTs(1, 14) + 1200);
        Host.AddSegment("rep_o'neil.sldprt", @"\\srv\share\rep_o'neil.sldprt", "ACTIVE", Host.LocalTs(2, 14), Host.LocalTs(2, 14) + 600);
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        // project_id 0 with a name puts the file in a project of that name; the second call reuses
        // it, since both files appear in one report.
        Host.Ask(pane, Host.Q("assignProject|{'file_id':'/jobs/rep_proj.sldprt','project_id':0,'project_name':'RepProj'}"), "'assignResult'");
        // The verbatim string doubles its quotes and holds the JSON escapes for the UNC path, so
        // the file id matches the segment exactly.
        Host.Ask(pane, @"assignProject|{""file_id"":""\\\\srv\\share\\rep_o'neil.sldprt"",""project_id"":0,""project_name"":""RepProj""}", "'assignResult'");
        var form = Host.Opens(pane, "exportProjectPDF|{\"project_id\":" + Host.ProjectId(pane, "RepProj") + "}", "Project Time Report");
        string report = Host.Ask(Host.WebViewIn(form).CoreWebView2, "reportReady", "'loadReport'");
        Assert.Contains(Host.Q("{'title':'Project Time Report',"), report);
        Assert.Contains(Host.Q("'rows':[{'project':'rep_proj.sldprt','date':'" + Date(1) + "','active':'20m','total':'20m'},"), report);
        // The network-share file is in, and its apostrophe is escaped once, for the script's literal.
        Assert.Contains("{\"project\":\"rep_o\\'neil.sldprt\",\"date\":\"" + Date(2) + "\",\"active\":\"10m\",\"total\":\"10m\"}]", report);
        form.Close();
        app.UnloadAddin();
    }

    [Fact]
    public void ProjectSummaryListsVisibleProjectsAndUnallocatedFilesForTheRange()
    {
        Host.AddSegment("sum_a.sldprt", "/jobs/sum_a.sldprt", "ACTIVE", Host.LocalTs(6, 9), Host.LocalTs(6, 9.5));
        Host.AddSegment("sum_a.sldprt", "/jobs/sum_a.sldprt", "IDLE", Host.LocalTs(6, 9.5), Host.LocalTs(6, 9.75));
        Host.AddSegment("sum_b.sldprt", "/jobs/sum_b.sldprt", "ACTIVE", Host.LocalTs(6, 11), Host.LocalTs(6, 11.25));
        Host.AddSegment("sum_c.sldprt", "/jobs/sum_c.sldprt", "ACTIVE", Host.LocalTs(7, 11), Host.LocalTs(7, 12));
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        Host.Ask(pane, Host.Q("assignProject|{'file_id':'/jobs/sum_a.sldprt','project_id':0,'project_name':'SumProj'}"), "'assignResult'");
        var form = Host.Opens(pane, Host.Q("exportProjectSummaryPdf|{'from':'" + Host.Day(6) + "','to':'" + Host.Day(6) + "'}"), "Project Summary Report");
        // This window is checked through its HTML directly, with no reportReady exchange.
        string html = Host.WebViewIn(form).CoreWebView2.Html;
        Assert.Contains("Date Range: " + Date(6) + " – " + Date(6), html);
        // SumProj holds one file: 30m active plus 15m idle makes 45m total.
        Assert.Contains("<tr><td>SumProj</td><td class=\"right\">1</td><td class=\"right\">30m</td><td class=\"right\">15m</td><td class=\"right\">45m</td></tr>", html);
        // An unassigned file in range gets its own row, here 15m active, 0m idle, 15m total.
        Assert.Contains("<tr><td>sum_b.sldprt</td><td class=\"right\">15m</td><td class=\"right\">0m</td><td class=\"right\">15m</td></tr>", html);
        // sum_c is a day before the single-day range, so it is left out.
        Assert.DoesNotContain("sum_c.sldprt", html);
        form.Close();
        app.UnloadAddin();
    }

    [Fact]
    public void ManagerReportGivesTheWorklogAndProjectsOrAnErrorAndWritesTheDesignersCopy()
    {
        // 600 s, 500 s and 300 s of activity give 10m, 8m (floored from 8.3) and 5m.
        Host.AddSegment("mgr_file.sldprt", "/jobs/mgr_file.sldprt", "ACTIVE", Host.Now() - 1500, Host.Now() - 900);
        Host.AddSegment("mgr_assigned.sldprt", "/jobs/mgr_assigned.sldprt", "ACTIVE", Host.Now() - 2500, Host.Now() - 2000);
        Host.AddSegment("mgr_o'neil.sldprt", "/jobs/mgr_o'neil.sldprt", "ACTIVE", Host.Now() - 3000, Host.Now() - 2700);
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        Host.Ask(pane, Host.Q("assignProject|{'file_id':'/jobs/mgr_assigned.sldprt','project_id':0,'project_name':'MgrProj'}"), "'assignResult'");
        var form = Host.Opens(pane, "openManagerReportModal|{}", "AlnoNor Manager Report");
        var view = Host.WebViewIn(form).CoreWebView2;
        Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "alnonor_manager_report.html")));
        // Week offset 0 covers the current week, which holds today's segments.
        string week = Host.Ask(view, "exportManagerReport|{\"mode\":\"weekly\",\"weekOffset\":0}", "'loadManagerReport'");
        Assert.Matches(Host.Q("'worklog':\\[.*'date':'" + Date(0) + "'.*\\{'doc_name':'mgr_file.sldprt','file_id':'/jobs/mgr_file.sldprt','active':'10m'"), week);
        Assert.Contains(Host.Q("{'doc_name':'mgr_assigned.sldprt','file_id':'/jobs/mgr_assigned.sldprt','active':'8m','active_seconds':500,"), week);
        Assert.Contains("{\"doc_name\":\"mgr_o\\'neil.sldprt\",\"file_id\":\"/jobs/mgr_o\\'neil.sldprt\",\"active\":\"5m\"", week);
        // The assigned project is listed, and the unassigned files are grouped under Unassigned.
        Assert.Matches(Host.Q("'project_summaries':\\[[^\\]]*'project_name':'MgrProj'[^\\]]*'project_name':'Unassigned'[^\\]]*\\]"), week);
        // A month long before any data gives an error message, not an empty report.
        Assert.Contains(Host.Q("'message':'No activity recorded for the selected period.'"), Host.Ask(view, "exportManagerReport|{\"mode\":\"monthly\",\"year\":2001,\"month\":1}", "'reportError'"));
        // Month 13 makes generation fail, and the failure comes back as a message starting with
        // this prefix.
        Assert.Contains(Host.Q("'message':'Report generation failed: "), Host.Ask(view, "exportManagerReport|{\"mode\":\"monthly\",\"year\":2026,\"month\":13}", "'reportError'"));
        view.PostMessageFromPage("openManagerReportInBrowser|{\"designer\":\"Dana Smith\"}");
        string html = File.ReadAllText(Path.Combine(Host.ReportsDir, "AlnoNor_ManagerReport_LATEST.html"));
        Assert.Contains("<strong>Designer:</strong> Dana Smith<br>", html);
        Assert.Contains("<span class='wl-proj-name'>mgr_file.sldprt</span><span class='wl-proj-active'>10m</span>", html);
        view.PostMessageFromPage("closeManagerReport");
        Assert.True(Host.PumpUntil(() => !Application.OpenForms.Cast<Form>().Contains(form)));
        app.UnloadAddin();
    }
}
