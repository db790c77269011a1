/*
 * Drives the add-in's dashboard jobs through the same path the page uses, posting messages such as
 * "dashboardReady|{}" to the task pane's web view. Each in-process test seeds time segments with
 * Host.AddSegment, loads the add-in with Host.Start, and asserts on the reply text that Host.Ask
 * returns for a given marker such as 'updateAll', on files under Host.DataDir, or on
 * HtmlBuilder.Tracker. Fragments written with single quotes go through Host.Q before they are
 * compared. These tests end with UnloadAddin, while the licence test runs the example program on a
 * script of typed commands and reads its console output and event log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The dashboard jobs, through DashboardPane as the page would post to it.</summary>
public class DashboardTests
{

    [Fact]
    public void DashboardReadyAnswersTodaysTimesWithTheLiveSegmentThenTrialAndUpdateStatus()
    {
        long now = Host.Now();
        // Seconds before now: 300 s active and then 120 s idle on one file, which the asserts
        // expect as 5m, 2m and 7m.
        Host.AddSegment("dash_today.sldprt", "/jobs/dash_today.sldprt", "ACTIVE", now - 700, now - 400);
        Host.AddSegment("dash_today.sldprt", "/jobs/dash_today.sldprt", "IDLE", now - 400, now - 280);
        var app = Host.Start(false);
        // This live segment is opened on the tracker after Start and is expected as 2m, so the 130
        // s lose their part minute, and it is marked isActive true, unlike the stored file.
        HtmlBuilder.Tracker.OnActive("dash_live.sldprt", "/jobs/dash_live.sldprt", now - 130);
        var pane = Host.Pane(app);
        // The count is taken before asking, so the ordering checks search only the scripts sent
        // after this dashboardReady.
        int before = pane.Scripts.Length;
        string all = Host.Ask(pane, "dashboardReady|{}", "'updateAll'");
        Assert.Matches("\"stats\":\\{\"activeTime\":\"[^\"]+\",\"idleTime\":\"[^\"]+\",\"totalTime\":\"[^\"]+\"\\}", all);
        Assert.Contains(Host.Q("{'projects':'dash_today.sldprt','file_id':'/jobs/dash_today.sldprt','project_name':'',"), all);
        Assert.Matches(Host.Q("'projects':'dash_today.sldprt'[^}]*'activeTime':'5m','idleTime':'2m','totalTime':'7m','isActive':false"), all);
        Assert.Matches(Host.Q("'projects':'dash_live.sldprt'[^}]*'activeTime':'2m'[^}]*'isActive':true"), all);
        // This searches from the before index onward and gives -1 when no script names the action.
        int Index(string action) => Array.FindIndex(pane.Scripts, before, s => s.Contains("'" + action + "'"));
        // The test waits until both trialStatus and updateInfo appear, then requires updateAll to
        // precede each of them.
        Assert.True(Host.PumpUntil(() => Index("trialStatus") >= 0 && Index("updateInfo") >= 0));
        Assert.True(Index("updateAll") < Index("trialStatus") && Index("updateAll") < Index("updateInfo"));
        app.UnloadAddin();
    }

    [Fact]
    public void HistoryOverARangeAndDayByDayLeavesOutHiddenFiles()
    {
        // 1200 s starting at LocalTs(3, 10) are expected as 20m and as the day-view range 10:00 -
        // 10:20 under Day(3).
        Host.AddSegment("dash_hist.sldprt", "/jobs/dash_hist.sldprt", "ACTIVE", Host.LocalTs(3, 10), Host.LocalTs(3, 10) + 1200);
        Host.AddSegment("dash_hist_hidden.sldprt", "/jobs/dash_hist_hidden.sldprt", "ACTIVE", Host.LocalTs(3, 11), Host.LocalTs(3, 11) + 600);
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        // The file is hidden before any history request, so its 600 s must be absent from both the
        // range view and the day-by-day view.
        Host.Ask(pane, Host.Q("hideProject|{'doc_name':'dash_hist_hidden.sldprt','file_id':'/jobs/dash_hist_hidden.sldprt'}"), "'updateHistory'");
        string range = Host.Ask(pane, Host.Q("openHistory|{'from':'" + Host.Day(3) + "','to':'" + Host.Day(3) + "'}"), "'updateHistory'");
        Assert.Contains(Host.Q("{'project':'dash_hist.sldprt','file_id':'/jobs/dash_hist.sldprt','project_name':'','activeTime':'20m','idleTime':'0m','totalTime':'20m'}"), range);
        Assert.DoesNotContain("dash_hist_hidden", range);
        // Neither Day(5) nor Day(4) covers the Day(3) segment, so nothing from it may appear.
        string outside = Host.Ask(pane, Host.Q("openHistory|{'from':'" + Host.Day(5) + "','to':'" + Host.Day(4) + "'}"), "'updateHistory'");
        Assert.DoesNotContain("dash_hist", outside);
        string days = Host.Ask(pane, Host.Q("openBrowseHistory|{'days':7}"), "'updateBrowseHistory'");
        // The [^\]]* part keeps the match inside the Day(3) entry's own list.
        Assert.Matches(Host.Q("'dateKey':'" + Host.Day(3) + "'[^\\]]*\\{'project':'dash_hist.sldprt','timeRange':'10:00 - 10:20','activeTime':'20m','idleTime':'0m','totalTime':'20m'\\}"), days);
        Assert.DoesNotContain("dash_hist_hidden", days);
        app.UnloadAddin();
    }

    [Fact]
    public void RawDataPageIsWrittenAndRefreshedWithTheSelection()
    {
        Host.AddSegment("raw_doc.sldprt", "/jobs/raw_doc.sldprt", "ACTIVE", Host.Now() - 900, Host.Now() - 800);
        var app = Host.Start(false);
        var view = Host.WebViewIn(app.TaskPaneHost);
        var pane = view.CoreWebView2;
        // This message carries no |{...} body and is expected to write alnonor_rawdata.html under
        // DataDir/ui and then navigate the view there.
        pane.PostMessageFromPage("viewrawdata");
        Assert.True(Host.PumpUntil(() => view.Source.AbsolutePath.EndsWith("alnonor_rawdata.html")));
        Assert.Contains("<td>raw_doc.sldprt</td>", File.ReadAllText(Path.Combine(Host.DataDir, "ui", "alnonor_rawdata.html")));
        // The body splits at '|' into a title, KEY, a path and a title. The selected key expected
        // below is path|title, and its session key appends |0.
        pane.PostMessageFromPage("selectDoc:raw_doc.sldprt|KEY|/jobs/raw_doc.sldprt|raw_doc.sldprt");
        string selected = Host.Ask(pane, "refresh", "docs-body");
        Assert.Contains("currentDocKey = \"/jobs/raw_doc.sldprt|raw_doc.sldprt\"", selected);
        // The single quotes around the data attributes arrive backslash-escaped inside the
        // refreshed script text.
        Assert.Contains("data-doc=\\'/jobs/raw_doc.sldprt|raw_doc.sldprt\\' data-session=\\'/jobs/raw_doc.sldprt|raw_doc.sldprt|0\\' onclick=", selected);
        pane.PostMessageFromPage("clearDoc");
        Assert.Contains("currentDocKey = null", Host.Ask(pane, "refresh", "docs-body"));
        pane.PostMessageFromPage("backdashboard");
        // The check runs without pumping, so going back must navigate at once. The dashboard page
        // sits under the base directory's ui folder, not DataDir.
        Assert.EndsWith("alnonor_dashboard.html", view.Source.AbsolutePath);
        Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "alnonor_dashboard.html")));
        app.UnloadAddin();
    }

    [Fact]
    public void SettingsAreShownSavedToFileAndTrackerAndNonDigitsChangeNothing()
    {
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        // With no saved settings, any whole number of idle minutes is accepted and the signed-in
        // email must be empty.
        Assert.Matches("\"idleMinutes\":\\d+,\"signedInEmail\":\"\"", Host.Ask(pane, "getSettings|{}", "'loadSettings'"));
        // The save is answered by loadDiagnostics, which shows the value as idle_minutes, while
        // the file keeps idleMinutes.
        Assert.Contains("\"idle_minutes\":9", Host.Ask(pane, "saveSettings|{\"idleMinutes\":9}", "'loadDiagnostics'"));
        string settings = Path.Combine(Host.DataDir, "settings.json");
        Assert.Contains("\"idleMinutes\":9", File.ReadAllText(settings));
        // 9 minutes × 60 gives the 540-second idle threshold.
        Assert.Equal(540, HtmlBuilder.Tracker.GetIdleThreshold());
        pane.PostMessageFromPage("saveSettings|{\"idleMinutes\":\"nine\"}");
        // A rejected value sends no reply to wait for, so the test pumps 0.3 s, then checks that
        // both the file and the threshold still hold 9 and 540.
        Host.Pump(0.3);
        Assert.Contains("\"idleMinutes\":9", File.ReadAllText(settings));
        Assert.Equal(540, HtmlBuilder.Tracker.GetIdleThreshold());
        Assert.Contains("\"folder_path\":\"" + Host.DataDir + "\"", Host.Ask(pane, "getDiagnostics|{}", "'loadDiagnostics'"));
        // Putting the base directory first on PATH makes any program started by name be looked for
        // here first. The message is posted directly, so the test fails only if the handler
        // throws.
        Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        pane.PostMessageFromPage("openDiagnosticsFolder|{}");
        app.UnloadAddin();
    }

    [Fact]
    public void HiddenFilesLeaveTodayAndAreListedUntilRestored()
    {
        Host.AddSegment("dash_hide.sldprt", "/jobs/dash_hide.sldprt", "ACTIVE", Host.Now() - 400, Host.Now() - 100);
        // A network-share path. In the later hideProject body, the verbatim string's doubled
        // backslashes are JSON escapes that give this same \\srv\share path.
        Host.AddSegment("dash_share.sldprt", @"\\srv\share\dash_share.sldprt", "ACTIVE", Host.Now() - 400, Host.Now() - 100);
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        string today = Host.Ask(pane, "dashboardReady|{}", "'updateAll'");
        Assert.Contains("dash_hide.sldprt", today);
        Assert.Contains("dash_share.sldprt", today);
        string hide = Host.Q("{'doc_name':'dash_hide.sldprt','file_id':'/jobs/dash_hide.sldprt'}");
        Assert.DoesNotContain("dash_hide.sldprt", Host.Ask(pane, "hideProject|" + hide, "'updateAll'"));
        Assert.Contains(hide, Host.Ask(pane, "getHiddenProjects|{}", "'updateHiddenProjects'"));
        // Restoring removes the file from the hidden list, and the following refreshDashboard must
        // show it again.
        Assert.DoesNotContain("dash_hide.sldprt", Host.Ask(pane, "restoreProject|" + hide, "'updateHiddenProjects'"));
        Assert.Contains("dash_hide.sldprt", Host.Ask(pane, "refreshDashboard|{}", "'updateAll'"));
        // A file on a network share stays hidden when the pane is opened again.
        Assert.DoesNotContain("dash_share.sldprt", Host.Ask(pane, "hideProject|" + Host.Q(@"{'doc_name':'dash_share.sldprt','file_id':'\\\\srv\\share\\dash_share.sldprt'}"), "'updateAll'"));
        app.UnloadAddin();
        // After unloading and starting again, the hide made for the share path must still apply.
        app = Host.Start(false);
        Assert.DoesNotContain("dash_share.sldprt", Host.Ask(Host.Pane(app), "dashboardReady|{}", "'updateAll'"));
        app.UnloadAddin();
    }

    [Fact]
    public void LicenceReportsTheTrialAndSignOutStopsTrackingWithoutTheServer()
    {
        // A fresh home per run. The event log is then read from .local/share/AlnoNor_SW beneath
        // it, and the folder is deleted at the end.
        string home = Path.Combine(Path.GetTempPath(), "alnonor-licence-" + Guid.NewGuid().ToString("N"));
        // One command per line, as Program reads them: page posts to the task pane, wait sleeps,
        // and quit ends. The empty last item ends the script with a newline.
        string output = Host.RunStart(home, string.Join("\n",
            "page dashboardReady", "wait 1",
            "page restoreVerifyCode|{\"email\":\"dana@example.com\",\"code\":\"\"}",
            "page activateCompanyKey|{\"key\":\" \"}",
            "page restoreRequestCode|{\"email\":\"dana@example.com\"}",
            "page restoreVerifyCode|{\"email\":\"dana@example.com\",\"code\":\"123456\"}", "wait 1",
            "page signOut", "wait 1.5",
            "open /jobs/signed_out.sldprt", "wait 3.5", "cmd 89", "wait 1", "quit", ""));
        // With no server reachable, a new install reports 14 trial days left and offline true.
        Assert.Matches("'trialStatus', '\\{\"isPro\":false,\"trialExpired\":false,\"trialDaysLeft\":14,\"trialSecondsLeft\":\\d+,.*\"offline\":true", output);
        // An empty code is refused as invalid_code and a blank key as empty_key, while a nonempty
        // code reaches the network step and fails there.
        Assert.Contains("handle('restoreResult', '{\"ok\":false,\"error\":\"invalid_code\"}')", output);
        Assert.Contains("handle('companyActivateResult', '{\"ok\":false,\"error\":\"empty_key\"", output);
        // A code request is expected to report ok even while offline.
        Assert.Contains("handle('restoreCodeSent', '{\"ok\":true}')", output);
        Assert.Contains("handle('restoreResult', '{\"ok\":false,\"error\":\"network\"}')", output);
        Assert.Contains("handle('signOutResult', '{\"ok\":true}')", output);
        Assert.Contains("\"signedOut\":true", output);
        // After signOut, the file is opened and 3.5 s pass, which is several 500 ms idle pulses,
        // followed by command 89. FILE_OPEN must be logged but ACTIVE_START must not, so tracking
        // stays off.
        string log = File.ReadAllText(Path.Combine(home, ".local", "share", "AlnoNor_SW", "sw_events.log"));
        Assert.Contains("FILE_OPEN | signed_out.sldprt", log);
        Assert.DoesNotContain("ACTIVE_START", log);
        Directory.Delete(home, true);
    }

    [Fact]
    public void UpdateInfoReportsNoUpdateOfflineAndDismissIsStored()
    {
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        pane.PostMessageFromPage("dashboardReady|{}");
        // Offline, the update check must still answer, with update_available false.
        Assert.True(Host.PumpUntil(() => pane.Scripts.Any(s => s.Contains("'updateInfo', '{\"update_available\":false,\"latest_version\":\"1.0.3\""))));
        long before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        pane.PostMessageFromPage("dismissUpdateBanner|{}");
        // The dismissal is stored as quoted Unix milliseconds and read right after posting, so it
        // must be written before PostMessageFromPage returns.
        long until = long.Parse(Regex.Match(File.ReadAllText(Path.Combine(Host.DataDir, "settings.json")), "\"update_banner_dismissed_until\":\"(\\d+)\"").Groups[1].Value);
        // 86400000 ms is 24 h. The window allows the stored time to fall 1 s before before and up
        // to 60 s after it.
        Assert.InRange(until - before, 86400000 - 1000, 86400000 + 60000);
        app.UnloadAddin();
    }

    [Fact]
    public void AssigningFilesCreatesOrReusesProjectsThatGroupTheFiles()
    {
        // These are 300 s and 60 s of active time, or 5m and 1m.
        Host.AddSegment("proj_a.sldprt", "/jobs/proj_a.sldprt", "ACTIVE", Host.Now() - 900, Host.Now() - 600);
        Host.AddSegment("proj_b.sldprt", "/jobs/proj_b.sldprt", "ACTIVE", Host.Now() - 500, Host.Now() - 440);
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        Host.Ask(pane, Host.Q("assignProject|{'file_id':'/jobs/proj_a.sldprt','project_id':0,'project_name':'Gearbox'}"), "'assignResult'");
        // The same name in other case must reuse the first project, so only one name matches
        // gearbox case-insensitively.
        Host.Ask(pane, Host.Q("assignProject|{'file_id':'/jobs/proj_b.sldprt','project_id':0,'project_name':'GEARBOX'}"), "'assignResult'");
        string list = Host.Ask(pane, "getProjects|{}", "'projectList'");
        Assert.Single(Regex.Matches(list, "\"name\":\"gearbox\"", RegexOptions.IgnoreCase).Cast<Match>());
        string view = Host.Ask(pane, "openProjectsView|{}", "'updateProjectsView'");
        // The project keeps its first spelling, Gearbox, and sums 5m + 1m = 6m over 2 files,
        // listing proj_a first.
        Assert.Matches(Host.Q("'project_name':'Gearbox','fileCount':2,'activeTime':'6m','idleTime':'0m','totalTime':'6m','files':\\[\\{'doc_name':'proj_a.sldprt'"), view);
        // Project id -1 with no name takes proj_b out, which leaves 1 file and 5m.
        Host.Ask(pane, Host.Q("assignProject|{'file_id':'/jobs/proj_b.sldprt','project_id':-1}"), "'assignResult'");
        Assert.Contains(Host.Q("'project_name':'Gearbox','fileCount':1,'activeTime':'5m'"), Host.Ask(pane, "openProjectsView|{}", "'updateProjectsView'"));
        app.UnloadAddin();
    }

    [Fact]
    public void RenameChecksDeleteAndHideProjectGroups()
    {
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        Host.Ask(pane, Host.Q("assignProject|{'file_id':'/jobs/rn_one.sldprt','project_id':0,'project_name':'Rn One'}"), "'assignResult'");
        Host.Ask(pane, Host.Q("assignProject|{'file_id':'/jobs/rn_two.sldprt','project_id':0,'project_name':'Rn Two'}"), "'assignResult'");
        int one = Host.ProjectId(pane, "Rn One"), two = Host.ProjectId(pane, "Rn Two");
        string Rename(int id, string name) => Host.Ask(pane, "renameProject|{\"project_id\":" + id + ",\"new_name\":\"" + name + "\"}", "'renameResult'");
        // A blank name is refused, then 81 characters against the limit of 80, then a clash with
        // Rn Two that ignores case, then an unknown id.
        Assert.Contains("Name cannot be empty.", Rename(one, "  "));
        Assert.Contains("Name too long (max 80 characters).", Rename(one, new string('x', 81)));
        Assert.Contains("A project with this name already exists.", Rename(one, "rn two"));
        Assert.Contains("Project not found.", Rename(999999, "Rn Nowhere"));
        Assert.Contains("{\"success\":true", Rename(one, "Rn Renamed"));
        // A successful rename keeps the project's id.
        Assert.Equal(one, Host.ProjectId(pane, "Rn Renamed"));

        // A hidden group leaves getProjects but is listed among the hidden groups until it is
        // restored.
        Host.Ask(pane, "hideProjectGroup|{\"project_id\":" + two + "}", "'projectHideResult'");
        Assert.Contains("\"name\":\"Rn Two\"", Host.Ask(pane, "getHiddenProjectGroups|{}", "'hiddenProjectGroups'"));
        Assert.DoesNotContain("Rn Two", Host.Ask(pane, "getProjects|{}", "'projectList'"));
        Assert.DoesNotContain("Rn Two", Host.Ask(pane, "restoreProjectGroup|{\"project_id\":" + two + "}", "'hiddenProjectGroups'"));

        Assert.Contains("{\"success\":true", Host.Ask(pane, "deleteProject|{\"project_id\":" + one + "}", "'deleteProjectResult'"));
        Assert.DoesNotContain("Rn Renamed", Host.Ask(pane, "getProjects|{}", "'projectList'"));
        // After deletion, exporting the id finds no files, and deleting it again reports the
        // project as not found.
        Assert.Contains("No files assigned to this project.", Host.Ask(pane, "exportProjectPDF|{\"project_id\":" + one + "}", "'exportResult'"));
        Assert.Contains("Project not found.", Host.Ask(pane, "deleteProject|{\"project_id\":" + one + "}", "'deleteProjectResult'"));
        app.UnloadAddin();
    }
}
