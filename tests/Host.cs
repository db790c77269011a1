using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the add-in in the SolidWorks stand-in on the test's thread, pumping its messages. The data
/// folder is under HOME, which the test command sets to a fresh folder.
/// </summary>
static class Host
{
    public static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW");
    public static readonly string DbPath = Path.Combine(DataDir, "alnonor.db");
    public static readonly string ReportsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlnoNor_SW", "Reports");

    public static void Pump(double seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(20); }
    }

    public static bool PumpUntil(Func<bool> done, double seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > until) return false; Application.DoEvents(); Thread.Sleep(20); }
        return true;
    }

    /// <summary>Loads a new add-in into a new stand-in, and waits out the 3 s after loading.</summary>
    public static SolidWorksApp Start(bool waitOutLoad = true)
    {
        var app = new SolidWorksApp();
        Assert.True(app.LoadAddin(new AlnoNorAddin(), 1));
        app.MainWindow.Show();
        Pump(waitOutLoad ? 3.2 : 0.3);
        return app;
    }

    public static WebView2 WebViewIn(Control parent) =>
        parent.Controls.OfType<WebView2>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(WebViewIn).FirstOrDefault(w => w != null);

    public static CoreWebView2 Pane(SolidWorksApp app) => WebViewIn(app.TaskPaneHost).CoreWebView2;

    /// <summary>Posts a message as the page would, and waits for the first new script that holds the text.</summary>
    public static string Ask(CoreWebView2 view, string message, string scriptHolds)
    {
        int before = view.Scripts.Length;
        view.PostMessageFromPage(message);
        string found = null;
        Assert.True(PumpUntil(() => (found = view.Scripts.Skip(before).FirstOrDefault(s => s.Contains(scriptHolds))) != null), "no " + scriptHolds + " after " + message);
        return found;
    }

    /// <summary>Posts a message as the page would, and returns the window it opened.</summary>
    public static Form Opens(CoreWebView2 view, string message, string title)
    {
        var before = Application.OpenForms.Cast<Form>().ToList();
        view.PostMessageFromPage(message);
        Form form = null;
        Assert.True(PumpUntil(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Text == title)) != null), "no " + title + " window");
        Assert.True(PumpUntil(() => WebViewIn(form).CoreWebView2 != null));
        return form;
    }

    /// <summary>Runs the start with its own HOME, feeding it the commands, and returns what it printed.</summary>
    public static string RunStart(string home, string commands)
    {
        var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlnoNorStart.exe") + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        start.EnvironmentVariables["HOME"] = home;
        using (var p = Process.Start(start))
        {
            p.StandardInput.Write(commands);
            p.StandardInput.Close();
            var output = p.StandardOutput.ReadToEndAsync();
            bool ended = p.WaitForExit(30000);
            if (!ended) p.Kill();
            Assert.True(ended, "the start did not end within 30 s");
            return output.Result;
        }
    }

    /// <summary>JSON written with single quotes, for readable test payloads.</summary>
    public static string Q(string json) => json.Replace("'", "\"");

    public static long LocalTs(int daysAgo, double hour) => new DateTimeOffset(DateTime.Today.AddDays(-daysAgo).AddHours(hour)).ToUnixTimeSeconds();

    public static string Day(int daysAgo) => DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd");

    /// <summary>The id of the project with this name, from the pane's project list.</summary>
    public static int ProjectId(CoreWebView2 view, string name) =>
        int.Parse(System.Text.RegularExpressions.Regex.Match(Ask(view, "getProjects|{}", "'projectList'"), "\"id\":(\\d+),\"name\":\"" + name + "\"").Groups[1].Value);

    public static List<(string state, long start, long end, string doc, int session)> Segments(string fileId)
    {
        var rows = new List<(string, long, long, string, int)>();
        using (var conn = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;"))
        {
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT state, start_ts, end_ts, doc_name, session_id FROM segments WHERE file_id = @fid ORDER BY start_ts";
            cmd.Parameters.AddWithValue("@fid", fileId);
            using (var r = cmd.ExecuteReader())
                while (r.Read()) rows.Add((r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.GetString(3), r.GetInt32(4)));
        }
        return rows;
    }

    /// <summary>Writes a closed segment, as the tracker would have.</summary>
    public static void AddSegment(string doc, string fileId, string state, long start, long end, int session = 900)
    {
        new SessionTracker(); // creates the data folder and tables when they are not there yet
        using (var conn = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;"))
        {
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO segments (start_ts, end_ts, state, doc_name, file_id, session_id) VALUES (@s, @e, @st, @d, @f, @sid)";
            cmd.Parameters.AddWithValue("@s", start);
            cmd.Parameters.AddWithValue("@e", end);
            cmd.Parameters.AddWithValue("@st", state);
            cmd.Parameters.AddWithValue("@d", doc);
            cmd.Parameters.AddWithValue("@f", fileId);
            cmd.Parameters.AddWithValue("@sid", session);
            cmd.ExecuteNonQuery();
        }
    }

    public static string[] LogLines() => File.ReadAllLines(Path.Combine(DataDir, "sw_events.log"));

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
