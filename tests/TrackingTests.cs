/*
 * Exercises activity tracking end to end: the host loads the add-in, the test opens, switches,
 * saves and closes documents, sends commands, edits and input, then checks the segments table and
 * the event log. The tests rely on timing, such as commands blocked within three seconds of a file
 * opening and a changeable idle threshold, so the pumps between steps are part of each case. Rows
 * are read back by the lower-cased file id, while the document name keeps its case. The last two
 * tests run the separate start program with their own HOME folder and a script of commands.
 */
using System;
using System.IO;
using System.Linq;
using Stubs;
using Xunit;

/// <summary>The tracking jobs, through AlnoNorAddin as the SolidWorks stand-in drives it.</summary>
public class TrackingTests
{
    /// <summary>
    /// Counts log lines holding the text, so tests can assert an event was logged exactly once.
    /// </summary>
    static int LogCount(string text) => Host.LogLines().Count(l => l.Contains(text));

    [Fact]
    public void WhitelistedCommandStartsAnActiveSessionForTheActiveDocument()
    {
        var app = Host.Start();
        app.Open("/jobs/Pump/parts/cmd_impeller.sldprt");
        // Waiting past the three seconds after opening lets the next command count.
        Host.Pump(3.2);
        app.Command(89);
        Host.Pump(1.5);
        app.Close();
        // The row is found under the lower-cased path, while the doc name keeps its case.
        var rows = Host.Segments("/jobs/pump/parts/cmd_impeller.sldprt");
        Assert.Single(rows);
        Assert.Equal("ACTIVE", rows[0].state);
        Assert.Equal("cmd_impeller.sldprt", rows[0].doc);
        Assert.True(rows[0].end > rows[0].start);
        app.UnloadAddin();
    }

    [Fact]
    public void CommandsOffTheListTooSoonOrWithNoDocumentStartNoSession()
    {
        var app = Host.Start();
        app.Command(89);
        // A command with no document open is logged as blocked and starts nothing.
        Assert.Equal(1, LogCount("BLOCKED_INVALID_DOC | OnCommandClose | cmd=89 | doc=(none)"));
        app.Open("/jobs/rules_block.sldprt");
        app.Command(89);
        // A command right after opening falls inside the block window after file open.
        Assert.Contains(Host.LogLines(), l => l.EndsWith("CMD_BLOCKED | too_soon_after_fileopen cmd=89"));
        Host.Pump(3.2);
        app.Command(1234);
        // Command 1234 is off the list, so with no session it is only logged.
        Assert.Equal(1, LogCount("CMD_IGNORED | no session | cmd=1234 | rules_block.sldprt"));
        app.Sketch(true);
        app.Command(45);
        // Inside a sketch, command 45 is treated as leaving the sketch and starts no session.
        Assert.Equal(1, LogCount("CMD_IGNORED | sketch exit | cmd=45 | rules_block.sldprt"));
        Host.Pump(1.2);
        app.Close();
        Assert.Empty(Host.Segments("/jobs/rules_block.sldprt"));
        app.UnloadAddin();
    }

    [Fact]
    public void ModifyStartsASessionAndActivityInsideItExtendsIt()
    {
        var app = Host.Start();
        app.Open("/jobs/modify_plate.sldprt");
        Host.Pump(3.2);
        app.Modify();
        Assert.Equal(1, LogCount("ACTIVE_START | ModifyNotify | modify_plate.sldprt"));
        Host.Pump(1.2);
        // An off-list command during a session extends the session instead of being ignored.
        app.Command(1234);
        Assert.Equal(1, LogCount("ACTIVE_CONTINUE | cmd=1234 | modify_plate.sldprt"));
        Host.Pump(1.2);
        app.Modify();
        Assert.Equal(1, LogCount("MODEL_CHANGE | ModifyNotify | sessionActive=True | modify_plate.sldprt"));
        app.Close();
        var rows = Host.Segments("/jobs/modify_plate.sldprt");
        Assert.Single(rows);
        // The segment spans both 1.2 s pumps, so it lasts at least 2 s.
        Assert.True(rows[0].end - rows[0].start >= 2);
        app.UnloadAddin();
    }

    [Fact]
    public void NoActivityForTheIdleThresholdClosesTheActiveSegmentAndStartsAnIdleOne()
    {
        string settings = Path.Combine(Host.DataDir, "settings.json");
        string json = File.Exists(settings) ? File.ReadAllText(settings) : "{}";
        // Sets idleMinutes to 7 in settings.json, replacing the value if present or inserting it
        // after the opening brace, with a comma when other keys follow.
        File.WriteAllText(settings, json.Contains("idleMinutes")
            ? System.Text.RegularExpressions.Regex.Replace(json, "\"idleMinutes\":\\d+", "\"idleMinutes\":7")
            : json.Replace("{", "{\"idleMinutes\":7" + (json.Trim() == "{}" ? "" : ",")));
        var app = Host.Start();
        // 7 minutes is read back as 420 s, so the threshold is held in seconds.
        Assert.Equal(420, HtmlBuilder.Tracker.GetIdleThreshold());
        // A 2 s threshold lets the idle switch happen within the 6 s wait.
        HtmlBuilder.Tracker.SetIdleThreshold(2);
        app.Open("/jobs/idle_shaft.sldprt");
        Host.Pump(3.2);
        app.Command(89);
        Assert.True(Host.PumpUntil(() => LogCount("IDLE | idle_shaft.sldprt") == 1, 6));
        Host.Pump(1.2);
        app.Close();
        var rows = Host.Segments("/jobs/idle_shaft.sldprt");
        Assert.Equal(new[] { "ACTIVE", "IDLE" }, rows.Select(r => r.state));
        // The idle segment starts where the active one ended and keeps its session id.
        Assert.Equal(rows[0].end, rows[1].start);
        Assert.Equal(rows[0].session, rows[1].session);
        app.UnloadAddin();
    }

    [Fact]
    public void SwitchingAndClosingWriteRowsAndASavedFileKeepsItsSessionAfterReload()
    {
        var app = Host.Start();
        app.Open("/jobs/Valve/Switch_Body.SLDPRT");
        Host.Pump(3.2);
        app.Command(89);
        Host.Pump(1.2);
        // Opening a new part moves focus, which closes the saved file's segment and writes its
        // row.
        app.New("part");
        var first = Host.Segments("/jobs/valve/switch_body.sldprt");
        Assert.Single(first);
        Assert.Equal("Switch_Body.SLDPRT", first[0].doc);
        app.Switch("Switch_Body.SLDPRT");
        app.UnloadAddin();

        app = Host.Start();
        app.Open("/jobs/Valve/Switch_Body.SLDPRT");
        Host.Pump(3.2);
        app.Command(89);
        Host.Pump(1.2);
        app.Close();
        var rows = Host.Segments("/jobs/valve/switch_body.sldprt");
        Assert.Equal(2, rows.Count);
        // After reloading and reopening, the saved file's new row gets the session id of its
        // earlier row.
        Assert.Equal(rows[0].session, rows[1].session);
        app.UnloadAddin();
    }

    [Fact]
    public void SaveAsMovesTheUnsavedRowsToTheNewFileAndTheSessionGoesOn()
    {
        // A leftover row with an empty file id must stay put through the Save As below.
        Host.AddSegment("saveas_legacy.sldprt", "", "ACTIVE", Host.Now() - 900, Host.Now() - 600);
        var app = Host.Start(false);
        app.Open("/jobs/saveas_frame.sldprt");
        Host.Pump(3.2);
        app.New("part");
        string title = app.IActiveDoc2.GetTitle();
        app.Command(89);
        Host.Pump(1.2);
        app.New("part");
        app.Switch(title);
        app.Command(2);
        // Command 2 on the unsaved document starts watching for its Save As.
        Assert.Equal(1, LogCount("SAVEAS_WATCH_START | cmd=2 | " + title));
        app.SaveAs("/jobs/SaveAs_Bracket.sldprt");
        Assert.True(Host.PumpUntil(() => LogCount("SAVEAS_DETECTED | " + title + " -> SaveAs_Bracket.sldprt") == 1, 3));
        Host.Pump(1.2);
        app.Close();
        // Both rows of the unsaved document are moved to the new path, under the new doc name and
        // the same session.
        var rows = Host.Segments("/jobs/saveas_bracket.sldprt");
        Assert.Equal(2, rows.Count);
        Assert.All(rows, r => Assert.Equal("SaveAs_Bracket.sldprt", r.doc));
        Assert.Equal(rows[0].session, rows[1].session);
        // Save pressed on an unsaved document that is then closed: the saved one in front takes
        // no rows that were not its own.
        app.Command(2);
        app.Close();
        Assert.True(Host.PumpUntil(() => LogCount(" -> saveas_frame.sldprt") == 1, 3));
        // The leftover row with an empty id is still the only one, so it was not moved to the
        // saved file.
        Assert.Equal("saveas_legacy.sldprt", Assert.Single(Host.Segments("")).doc);
        app.UnloadAddin();
    }

    [Fact]
    public void BackInASketchACommandResumesTheSession()
    {
        var app = Host.Start();
        app.Open("/jobs/sketch_cmd.sldprt");
        app.Sketch(true);
        app.New("part");
        Host.Pump(3.2);
        app.Switch("sketch_cmd.sldprt");
        // Switching back to a document left in a sketch arms a resume without starting a session.
        Assert.Equal(1, LogCount("SKETCH_RESUME_ARMED | sketch_cmd.sldprt"));
        Host.Pump(2.1);
        app.Command(1234);
        // After the wait, even the off-list command 1234 resumes the session.
        Assert.True(Host.PumpUntil(() => LogCount("SKETCH_RESUME_TRIGGER | cmd=1234 | sketch_cmd.sldprt") == 1, 2));
        Host.Pump(1.2);
        app.Close();
        Assert.Single(Host.Segments("/jobs/sketch_cmd.sldprt"));
        app.UnloadAddin();
    }

    [Fact]
    public void IdleInASketchInputWithAClickResumesTheSession()
    {
        var app = Host.Start();
        // A 1 s threshold makes the sketch go idle within the 4 s wait.
        HtmlBuilder.Tracker.SetIdleThreshold(1);
        app.Open("/jobs/sketch_input.sldprt");
        Host.Pump(3.2);
        app.Command(89);
        app.Sketch(true);
        Assert.True(Host.PumpUntil(() => LogCount("IDLE | sketch_input.sldprt") == 1, 4));
        app.Input(3.8);
        Assert.True(Host.PumpUntil(() => LogCount("ACTIVE_START | os_input_resume | sketch_input.sldprt") == 1, 6));
        // Raising the threshold keeps the resumed session from going idle again before the close.
        HtmlBuilder.Tracker.SetIdleThreshold(300);
        Host.Pump(1.2);
        app.Close();
        // The input resumes the session as a new active segment after the idle one.
        Assert.Equal(new[] { "ACTIVE", "IDLE", "ACTIVE" }, Host.Segments("/jobs/sketch_input.sldprt").Select(r => r.state));
        app.UnloadAddin();
    }

    [Fact]
    public void ButtonsRefreshTheDashboardAndShowThePane()
    {
        var app = Host.Start(false);
        var pane = Host.Pane(app);
        foreach (string button in new[] { "OnAlnoNorButton", "OnDashboardButton" })
        {
            int before = pane.Scripts.Length;
            // Hiding the pane first shows that each button makes it visible again.
            app.TaskPaneHost.Controls[0].Visible = false;
            app.Callback(button);
            Assert.True(Host.PumpUntil(() => pane.Scripts.Skip(before).Any(s => s.Contains("'updateAll'"))), button);
            Assert.True(app.TaskPaneHost.Controls[0].Visible);
        }
        app.UnloadAddin();
    }

    [Fact]
    public void UnloadClosesTheOpenSegmentRemovesThePaneAndUnhooksTheEvents()
    {
        var app = Host.Start();
        app.Open("/jobs/unload_cover.sldprt");
        Host.Pump(3.2);
        app.Command(89);
        Host.Pump(1.2);
        Assert.True(app.UnloadAddin());
        Assert.Single(Host.Segments("/jobs/unload_cover.sldprt"));
        // Unloading removes the pane's control.
        Assert.Empty(app.TaskPaneHost.Controls);
        int lines = Host.LogLines().Length;
        app.Command(89);
        app.Modify();
        Host.Pump(0.6);
        // Commands and edits after unloading add no log lines, so no handler is still hooked.
        Assert.Equal(lines, Host.LogLines().Length);
    }

    [Fact]
    public void WithTheTrialOverTheStartRecordsNoSession()
    {
        string home = Path.Combine(Path.GetTempPath(), "alnonor-gate-" + Guid.NewGuid().ToString("N"));
        string data = Path.Combine(home, ".local", "share", "AlnoNor_SW");
        Directory.CreateDirectory(data);
        // A trial start 15 days ago puts the trial past its end for this run.
        File.WriteAllText(Path.Combine(data, "settings.json"), "{\"trial_started_at_utc\":\"" + (Host.Now() - 15 * 86400) + "\"}");
        string output = Host.RunStart(home, "open /jobs/gate.sldprt\nwait 3.5\ncmd 89\nwait 1.5\nmodify\nwait 1.5\nclose\nquit\n");
        Assert.Contains("\"trialExpired\":true", output);
        string log = File.ReadAllText(Path.Combine(data, "sw_events.log"));
        // Documents are still logged, but neither commands nor edits start a session.
        Assert.Contains("FILE_CLOSE | gate.sldprt", log);
        Assert.DoesNotContain("ACTIVE_START", log);
        Assert.DoesNotContain("MODEL_CHANGE", log);
        Directory.Delete(home, true);
    }

    [Fact]
    public void TheStartEndsOnQuitWithADocumentLeftOpenAfterClosingAnother()
    {
        string home = Path.Combine(Path.GetTempPath(), "alnonor-quit-" + Guid.NewGuid().ToString("N"));
        // One document is still open when quit arrives, and the unload must still run and be
        // logged.
        Host.RunStart(home, "open /w/Pump/Impeller.SLDPRT\nopen /w/Pump/Pump.sldasm\nwait 2\nclose\nquit\n");
        Assert.Contains("ADDIN_UNLOADED", File.ReadAllText(Path.Combine(home, ".local", "share", "AlnoNor_SW", "sw_events.log")));
        Directory.Delete(home, true);
    }
}
