/*
 * Renders an activity report, either as a full HTML page or as a JavaScript snippet that refreshes
 * a page already loaded. Its data comes from segment rows in a local SQLite database plus the
 * tracker's still-open segment. Both public builders run the same pipeline: read rows, closing
 * open segments at the current time; group them by file id and document name; derive per-document
 * totals and gap-separated sessions; then emit table rows and a script object mapping each session
 * key to its segment rows. Build produces the page together with its click handlers, which post
 * selections to the WebView host. BuildUpdateScript assumes that page is loaded and swaps its
 * table bodies and script variables in place. A tracker registered through SetTracker adds the
 * live segment to either output.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;

/// <summary>
/// The only state is the registered tracker. Each call rereads the database, so output reflects
/// rows written up to that call.
/// </summary>
public static class HtmlBuilder
{
    /// <summary>
    /// Shared by every call. While it is null, both builders report database rows only.
    /// </summary>
    private static SessionTracker _tracker;
    /// <summary>
    /// An ACTIVE segment that starts more than this many seconds after the previous ACTIVE end
    /// starts a new session. A gap of exactly 300 stays in the same session.
    /// </summary>
    private const int SESSION_GAP_SECONDS = 300; // 5 minutes
    /// <summary>
    /// Resolved once from the user's local application data folder. Both builders open a new
    /// connection to this file on every call.
    /// </summary>
    private static readonly string DbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AlnoNor_SW", "alnonor.db");

    public static SessionTracker Tracker => _tracker;

    /// <summary>
    /// Replaces the tracker for all later builds. Passing null makes both builders skip the
    /// in-memory segment.
    /// </summary>
    public static void SetTracker(SessionTracker tracker) => _tracker = tracker;

    /// <summary>
    /// selectedDoc hides session rows whose document name differs. It matches on name alone, so
    /// same-named documents under other file ids stay visible. selectedSession marks its row and
    /// preloads its segments into the third table.
    /// </summary>
    public static string Build(string selectedDoc = null, string selectedSession = null)
    {
        // Unix seconds in UTC. It serves as the end of every open segment and as the cutoff that
        // drops rows starting at or after this second.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Include current in-memory segment that hasn't flushed to DB yet
        string currentDoc = null, currentState = null, currentFileId = null;
        long currentStart = 0;
        if (_tracker != null)
        {
            var cur = _tracker.GetCurrentSegment();
            // The file id is read even when the segment is rejected below. It is only used if the
            // segment is merged.
            currentFileId = _tracker.GetCurrentFileId();
            // The current segment is only merged when it has a name, a state and a start time. A
            // start of 0 means no segment is open.
            if (cur.doc != null && cur.state != null && cur.start > 0)
            {
                currentDoc = cur.doc;
                currentState = cur.state;
                currentStart = cur.start;
            }
        }

        // Query all segments ordered chronologically
        var rows = new List<(string, string, string, long, long)>();
        // Any exception while opening or reading the database is swallowed. The page then renders
        // from whatever rows were read before it, plus the live segment.
        try
        {
            using var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // COALESCE gives a row with no end time an end of now, so an open segment counts up to
            // the current second.
            cmd.CommandText = @"
                        SELECT doc_name, file_id, state, start_ts,
                               COALESCE(end_ts, @now) as end_ts
                        FROM segments
                        WHERE start_ts < @now
                        ORDER BY start_ts ASC";
            // The same parameter fills both the COALESCE default and the cutoff.
            cmd.Parameters.AddWithValue("@now", now);
            using var reader = cmd.ExecuteReader();
            // Columns are read by position in SELECT order, so reordering the query changes which
            // value lands in which tuple slot.
            while (reader.Read())
                rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3), reader.GetInt64(4)));
        }
        catch { }

        // The live segment ends at now. A missing file id becomes an empty string, so the segment
        // groups under the key "|" plus its document name.
        if (currentDoc != null && currentState != null)
            rows.Add((currentDoc, currentFileId ?? "", currentState, currentStart, now));

        // ── Group segments by (file, doc) ──
        var grouped = new Dictionary<string, List<(string state, long startTs, long endTs)>>();
        foreach (var (docName, fileId, state, startTs, endTs) in rows)
        {
            // Documents are identified by file id and name together, so one name under two file
            // ids forms two groups and two summary rows.
            string key = fileId + "|" + docName;
            if (!grouped.ContainsKey(key)) grouped[key] = new List<(string, long, long)>();
            grouped[key].Add((state, startTs, endTs));
        }

        // Keyed by the group key. Holds per-document totals and the number of sessions found.
        var docSummaries = new Dictionary<string, (string docName, string fileId, long sesActive, long sesIdle, long sessions)>();
        // Maps each session key to the segments kept in that session. Used for the preloaded table
        // and for the script object.
        var sessionSegments = new Dictionary<string, List<(long startTs, long endTs, string state)>>();
        // Every session of every document, later sorted newest first for the sessions table.
        var allSessions = new List<(string sessionKey, string docName, string fileId, string date, long sesStart, long sesEnd, long sesActive, long sesIdle)>();

        foreach (var kvp in grouped)
        {
            // Splitting at the first bar only keeps any bars inside the document name. A key with
            // no bar yields an empty name.
            string[] ids = kvp.Key.Split(new[] { '|' }, 2);
            string fileId = ids[0], docName = ids.Length > 1 ? ids[1] : "";

            var segs = kvp.Value;
            // Restores chronological order within the group. The live segment was appended after
            // the ordered query rows and may belong between them.
            segs.Sort((a, b) => a.startTs.CompareTo(b.startTs));

            long docTotalActive = 0, docTotalIdle = 0;
            // Document totals count every segment of the group, including IDLE time that falls
            // outside any session. States other than ACTIVE and IDLE are ignored.
            foreach (var s in segs)
            {
                // A segment ending before it starts contributes zero instead of subtracting time.
                long dur = Math.Max(0, s.endTs - s.startTs);
                if (s.state == "ACTIVE") docTotalActive += dur;
                else if (s.state == "IDLE") docTotalIdle += dur;
            }

            // A sesStart of zero means no session is open, so this relies on real segment starts
            // being positive.
            long sesStart = 0, sesEnd = 0, sesActive = 0, sesIdle = 0;
            // Restarts at zero for each document. After the final Flush it equals that document's
            // session count.
            int sessionIdx = 0;
            // End of the last ACTIVE segment in the open session. Gaps are measured from here, not
            // from IDLE ends.
            long prevActEnd = 0;
            var sesSeg = new List<(long startTs, long endTs, string state)>();

            // Local function that records the open session and resets the accumulators. It reads
            // and writes the loop's captured locals and the shared result collections.
            void Flush()
            {
                // Makes calls with no open session harmless, for example the final call for a
                // group with no ACTIVE segments.
                if (sesStart == 0) return;
                // Session keys take the form fileId|docName|index. The page script and the host
                // both use this key to pick a session.
                string key = fileId + "|" + docName + "|" + sessionIdx;
                string date = DateTimeOffset.FromUnixTimeSeconds(sesStart).ToLocalTime().ToString("yyyy-MM-dd");

                allSessions.Add((key, docName, fileId, date, sesStart, sesEnd,
                    sesActive, sesIdle));

                // Copied because sesSeg is cleared just below and reused for the next session.
                sessionSegments[key] = new List<(long, long, string)>(sesSeg);

                sessionIdx++;
                // Clearing prevActEnd keeps the next ACTIVE segment from testing its gap against
                // the closed session.
                sesStart = sesEnd = sesActive = sesIdle = prevActEnd = 0;
                sesSeg.Clear();
            }

            foreach (var s in segs)
            {
                if (s.state == "ACTIVE")
                {
                    // Example: ACTIVE 1000–1100, IDLE 1100–1500, ACTIVE 1500–1600. The gap is 1500
                    // − 1100 = 400 > 300, so session 0 closes with start 1000, end 1500, active
                    // 100 and idle 400. Session 1 then opens at 1500.
                    if (prevActEnd > 0 && (s.startTs - prevActEnd) > SESSION_GAP_SECONDS)
                        Flush();

                    if (sesStart == 0) sesStart = s.startTs;
                    sesActive += Math.Max(0, s.endTs - s.startTs);
                    // Math.Max keeps the latest end seen, since an earlier-starting segment may
                    // end after a later one.
                    sesEnd = Math.Max(sesEnd, s.endTs);
                    prevActEnd = s.endTs;
                    sesSeg.Add((s.startTs, s.endTs, s.state));
                }
                else if (s.state == "IDLE" && sesStart > 0)
                {
                    // IDLE time joins only a session that an ACTIVE segment has opened. IDLE
                    // before the first ACTIVE is left out of sessions but still counts in the
                    // document total.
                    sesIdle += Math.Max(0, s.endTs - s.startTs);
                    sesEnd = Math.Max(sesEnd, s.endTs);
                    sesSeg.Add((s.startTs, s.endTs, s.state));
                }
            }
            // Closes the last open session of the group, which no later gap would otherwise close.
            Flush();

            // The tuple field named sesActive holds the document-wide active total here, not a
            // single session's value.
            docSummaries[kvp.Key] = (docName, fileId, docTotalActive, docTotalIdle, sessionIdx);
        }

        // Sorts by start time, newest first, across all documents.
        allSessions.Sort((a, b) => b.sesStart.CompareTo(a.sesStart));

        // Build Document Totals HTML
        var docsBuilder = new StringBuilder();
        foreach (var kvp in docSummaries)
        {
            // data-key is what the update script matches to restore the highlight. The click
            // handler receives the name and key as single-quoted script strings escaped by EscJS,
            // inside a double-quoted attribute.
            docsBuilder.Append($"<tr data-key='{EscAttr(kvp.Key)}' onclick=\"selectDoc('{EscJS(kvp.Value.docName)}', '{EscJS(kvp.Key)}', this)\"><td>{HE(kvp.Value.docName)}</td><td class='font-mono'>{FmtDur(kvp.Value.sesActive)}</td><td class='font-mono'>{FmtDur(kvp.Value.sesIdle)}</td><td>{kvp.Value.sessions}</td></tr>");
        }

        // Build Sessions Table HTML
        var sessionsBuilder = new StringBuilder();
        foreach (var s in allSessions)
        {
            // Filters on document name only; the update script filters on the full key.
            bool show = selectedDoc == null || selectedDoc == s.docName;
            // The selected class marks the row; the update script later looks for that class to
            // decide which segments to show.
            string cls = selectedSession == s.sessionKey ? " class='selected'" : "";
            string style = show ? "" : " style='display:none'";
            // data-doc carries the fileId|docName key. selectDoc in the page script shows only
            // rows whose data-doc equals the clicked key.
            sessionsBuilder.Append($"<tr data-doc='{EscAttr(s.fileId + "|" + s.docName)}' data-session='{EscAttr(s.sessionKey)}'{cls}{style} onclick=\"selectSession('{EscJS(s.sessionKey)}', this)\"><td>{HE(s.docName)}</td><td>{HE(s.date)}</td><td class='font-mono'>{FmtTime(s.sesStart)}</td><td class='font-mono'>{FmtTime(s.sesEnd)}</td><td class='font-mono'>{FmtDur(s.sesActive)}</td><td class='font-mono text-gray-600'>{FmtDur(s.sesIdle)}</td></tr>");
        }

        // Build Segments JSON
        var segJsonBuilder = new StringBuilder("{");
        // Builds a script object literal that maps session keys to escaped HTML row strings. The
        // comma after the last entry is accepted in script object literals, and an empty map
        // yields "{}".
        foreach (var kvp in sessionSegments)
        {
            var htmlBuilder = new StringBuilder();
            foreach (var s in kvp.Value)
            {
                // ACTIVE rows are bold and blue. Every other state is grey.
                string color = s.state == "ACTIVE" ? "color:#0c4a6e;font-weight:600" : "color:#6b7280";
                // Duration here is the raw end minus start, without the clamp used in the totals.
                htmlBuilder.Append($"<tr><td class='font-mono'>{FmtTime(s.startTs)}</td><td class='font-mono'>{FmtTime(s.endTs)}</td><td class='font-mono'>{FmtDur(s.endTs - s.startTs)}</td><td><span style='{color}'>{s.state}</span></td></tr>");
            }
            segJsonBuilder.Append($"\"{EscJS(kvp.Key)}\": \"{EscJS(htmlBuilder.ToString())}\",");
        }
        segJsonBuilder.Append("}");

        // Shown until a session is chosen, and also when selectedSession names no existing
        // session.
        string segmentsHtml = "<tr><td colspan='4' class='empty-message'>Click a session to view segments</td></tr>";
        if (selectedSession != null && sessionSegments.TryGetValue(selectedSession, out var selSegs))
        {
            var selBuilder = new StringBuilder();
            foreach (var s in selSegs)
            {
                string color = s.state == "ACTIVE" ? "color:#0c4a6e;font-weight:600" : "color:#6b7280";
                selBuilder.Append($"<tr><td class='font-mono'>{FmtTime(s.startTs)}</td><td class='font-mono'>{FmtTime(s.endTs)}</td><td class='font-mono'>{FmtDur(s.endTs - s.startTs)}</td><td><span style='{color}'>{s.state}</span></td></tr>");
            }
            segmentsHtml = selBuilder.ToString();
        }

        // Local wall-clock time, shown in the page subtitle.
        string generatedAt = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // Emitted as a script string literal, or as the bare word null when nothing is selected.
        string jsDoc = selectedDoc != null ? $"\"{EscJS(selectedDoc)}\"" : "null";
        string jsSession = selectedSession != null ? $"\"{EscJS(selectedSession)}\"" : "null";

        // Verbatim interpolated string: {{ and }} emit literal braces for the CSS and script, and
        // "" emits one double quote. Buttons post "backdashboard" and "refresh" to the host, and
        // clicks post "clearDoc", "selectDoc:name|KEY|key" or "selectSession:key". currentDocKey
        // starts as null, so doc rows carry no highlight on first render.
        string html = $@"<!DOCTYPE html>
<html>
<head>
<meta charset='UTF-8'>
<style>
* {{ margin:0; padding:0; box-sizing:border-box; }}
body {{ font-family:-apple-system,BlinkMacSystemFont,'Segoe UI','Roboto',sans-serif; background:#fff; color:#111827; }}
::-webkit-scrollbar {{ width:8px; height:8px; }}
::-webkit-scrollbar-track {{ background:#f1f1f1; }}
::-webkit-scrollbar-thumb {{ background:#c1c1c1; border-radius:4px; }}
::-webkit-scrollbar-thumb:hover {{ background:#a8a8a8; }}
.modal-container {{ display:flex; flex-direction:column; height:100vh; }}
.header {{ padding:16px 24px; border-bottom:1px solid #d1d5db; background:#f3f4f6; display:flex; align-items:center; justify-content:space-between; }}
.header-left h2 {{ color:#111827; font-size:16px; font-weight:600; margin:0; }}
.header-left .subtitle {{ font-size:12px; color:#6b7280; margin-top:4px; }}
.refresh-btn {{ padding:8px 16px; background:#4b5563; color:white; border:none; border-radius:4px; cursor:pointer; font-size:14px; }}
.refresh-btn:hover {{ background:#374151; }}
.content {{ flex:1; overflow-y:auto; padding:24px; }}
.section {{ margin-bottom:32px; }}
.section-title {{ color:#111827; font-size:12px; text-transform:uppercase; letter-spacing:.05em; margin-bottom:12px; font-weight:600; }}
.table-container {{ border:1px solid #d1d5db; overflow-x:auto; }}
table {{ width:100%; border-collapse:collapse; font-size:12px; }}
thead tr {{ background:#f3f4f6; border-bottom:1px solid #d1d5db; }}
th {{ text-align:left; padding:8px 12px; color:#374151; font-weight:600; }}
tbody tr {{ border-bottom:1px solid #e5e7eb; cursor:pointer; }}
tbody tr:last-child {{ border-bottom:none; }}
tbody tr:hover {{ background:#f9fafb; }}
tbody tr.selected {{ border-left:3px solid #4b5563; background:#f3f4f6; }}
td {{ padding:8px 12px; color:#111827; }}
.font-mono {{ font-family:'Courier New',Courier,monospace; }}
.text-gray-600 {{ color:#6b7280; }}
.empty-message {{ text-align:center; padding:32px; color:#9ca3af; font-style:italic; }}
</style>
</head>
<body>
<div class='modal-container'>
  <div class='header'>
    <div class='header-left'>
      <h2>Raw Activity Data</h2>
      <div class='subtitle'>SolidWorks &mdash; generated {generatedAt}</div>
    </div>
    <div style='display:flex;gap:10px;'>
      <button class='refresh-btn' onclick='window.chrome.webview.postMessage(""backdashboard"")'>Back</button>
      <button class='refresh-btn' onclick='window.chrome.webview.postMessage(""refresh"")'>Refresh</button>
    </div>
  </div>
  <div class='content'>
    <div class='section'>
      <h3 class='section-title'>DOCUMENT TOTALS</h3>
      <div class='table-container'>
        <table>
          <thead><tr><th>Document</th><th>Active time</th><th>Idle time</th><th>Sessions</th></tr></thead>
          <tbody id='docs-body'>{(docsBuilder.Length > 0 ? docsBuilder.ToString() : "<tr><td colspan='4' class='empty-message'>No data yet</td></tr>")}</tbody>
        </table>
      </div>
    </div>
    <div class='section'>
      <h3 class='section-title'>SESSIONS TABLE</h3>
      <div class='table-container'>
        <table>
          <thead><tr><th>Document</th><th>Date</th><th>Start</th><th>End</th><th>Active time</th><th>Idle time</th></tr></thead>
          <tbody id='sessions-body'>{(sessionsBuilder.Length > 0 ? sessionsBuilder.ToString() : "<tr><td colspan='6' class='empty-message'>No sessions yet</td></tr>")}</tbody>
        </table>
      </div>
    </div>
    <div class='section'>
      <h3 class='section-title'>SEGMENTS TABLE</h3>
      <div class='table-container'>
        <table>
          <thead><tr><th>Start</th><th>End</th><th>Duration</th><th>State</th></tr></thead>
          <tbody id='segments-body'>{segmentsHtml}</tbody>
        </table>
      </div>
    </div>
  </div>
</div>
<script>
var segmentsData = {segJsonBuilder};
var currentDoc = {jsDoc};
var currentDocKey = null;
var currentSession = {jsSession};

function selectDoc(docName, docKey, row) {{
    if (currentDocKey === docKey) {{
        currentDoc = null;
        currentDocKey = null;
        window.chrome.webview.postMessage('clearDoc');
        document.querySelectorAll('#docs-body tr').forEach(r => r.classList.remove('selected'));
        document.querySelectorAll('#sessions-body tr').forEach(r => r.style.display = '');
        return;
    }}
    currentDoc = docName;
    currentDocKey = docKey;
    window.chrome.webview.postMessage('selectDoc:' + docName + '|KEY|' + docKey);
    document.querySelectorAll('#docs-body tr').forEach(r => r.classList.remove('selected'));
    row.classList.add('selected');
    document.querySelectorAll('#sessions-body tr').forEach(r => {{
        r.style.display = (r.dataset.doc === docKey) ? '' : 'none';
    }});
}}

function selectSession(sessionKey, row) {{
    currentSession = sessionKey;
    window.chrome.webview.postMessage('selectSession:' + sessionKey);
    document.querySelectorAll('#sessions-body tr').forEach(r => r.classList.remove('selected'));
    row.classList.add('selected');
    var html = segmentsData[sessionKey];
    document.getElementById('segments-body').innerHTML = html || '<tr><td colspan=""4"" class=""empty-message"">No segments found</td></tr>';
}}
</script>
</body>
</html>";

        return html;
    }

    /// <summary>
    /// Returns script text meant to run inside a page produced by Build; it relies on that page's
    /// element ids and global variables. selectedDocKey filters the sessions table and restores the
    /// document highlight. selectedDoc only sets currentDoc.
    /// </summary>
    public static string BuildUpdateScript(string selectedDoc = null, string selectedSession = null, string selectedDocKey = null)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Live-segment merge identical to Build's. A current segment is used only with a name, a
        // state and a positive start.
        string currentDoc = null, currentState = null, currentFileId = null;
        long currentStart = 0;
        if (_tracker != null)
        {
            var cur = _tracker.GetCurrentSegment();
            currentFileId = _tracker.GetCurrentFileId();
            if (cur.doc != null && cur.state != null && cur.start > 0)
            {
                currentDoc = cur.doc;
                currentState = cur.state;
                currentStart = cur.start;
            }
        }

        // Same query, and the same swallowing of database errors, as in Build. Open segments end
        // at now.
        var rows = new List<(string, string, string, long, long)>();
        try
        {
            using (var conn = new SQLiteConnection($"Data Source={DbPath};Version=3;"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        SELECT doc_name, file_id, state, start_ts,
                               COALESCE(end_ts, @now) as end_ts
                        FROM segments
                        WHERE start_ts < @now
                        ORDER BY start_ts ASC";
                cmd.Parameters.AddWithValue("@now", now);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3), reader.GetInt64(4)));
            }
        }
        catch { }

        if (currentDoc != null && currentState != null)
            rows.Add((currentDoc, currentFileId ?? "", currentState, currentStart, now));

        var grouped = new Dictionary<string, List<(string state, long startTs, long endTs)>>();
        foreach (var (docName, fileId, state, startTs, endTs) in rows)
        {
            string key = fileId + "|" + docName;
            if (!grouped.ContainsKey(key)) grouped[key] = new List<(string, long, long)>();
            grouped[key].Add((state, startTs, endTs));
        }

        var docSummaries = new Dictionary<string, (string docName, string fileId, long sesActive, long sesIdle, long sessions)>();
        var sessionSegments = new Dictionary<string, List<(long startTs, long endTs, string state)>>();
        var allSessions = new List<(string sessionKey, string docName, string fileId, string date, long sesStart, long sesEnd, long sesActive, long sesIdle)>();

        // Grouping, totals and gap-based session splitting repeat Build's logic step for step.
        // Changes must be made in both places for the page and its refresh to agree.
        foreach (var kvp in grouped)
        {
            string[] ids = kvp.Key.Split(new[] { '|' }, 2);
            string fileId = ids[0], docName = ids.Length > 1 ? ids[1] : "";

            var segs = kvp.Value;
            segs.Sort((a, b) => a.startTs.CompareTo(b.startTs));

            long docTotalActive = 0, docTotalIdle = 0;
            foreach (var s in segs)
            {
                long dur = Math.Max(0, s.endTs - s.startTs);
                if (s.state == "ACTIVE") docTotalActive += dur;
                else if (s.state == "IDLE") docTotalIdle += dur;
            }

            long sesStart = 0, sesEnd = 0, sesActive = 0, sesIdle = 0;
            int sessionIdx = 0;
            long prevActEnd = 0;
            var sesSeg = new List<(long startTs, long endTs, string state)>();

            void Flush()
            {
                if (sesStart == 0) return;
                string key = fileId + "|" + docName + "|" + sessionIdx;
                string date = DateTimeOffset.FromUnixTimeSeconds(sesStart).ToLocalTime().ToString("yyyy-MM-dd");

                allSessions.Add((key, docName, fileId, date, sesStart, sesEnd,
                    sesActive, sesIdle));

                sessionSegments[key] = new List<(long, long, string)>(sesSeg);

                sessionIdx++;
                sesStart = sesEnd = sesActive = sesIdle = prevActEnd = 0;
                sesSeg.Clear();
            }

            foreach (var s in segs)
            {
                if (s.state == "ACTIVE")
                {
                    if (prevActEnd > 0 && (s.startTs - prevActEnd) > SESSION_GAP_SECONDS)
                        Flush();

                    if (sesStart == 0) sesStart = s.startTs;
                    sesActive += Math.Max(0, s.endTs - s.startTs);
                    sesEnd = Math.Max(sesEnd, s.endTs);
                    prevActEnd = s.endTs;
                    sesSeg.Add((s.startTs, s.endTs, s.state));
                }
                else if (s.state == "IDLE" && sesStart > 0)
                {
                    sesIdle += Math.Max(0, s.endTs - s.startTs);
                    sesEnd = Math.Max(sesEnd, s.endTs);
                    sesSeg.Add((s.startTs, s.endTs, s.state));
                }
            }
            Flush();

            docSummaries[kvp.Key] = (docName, fileId, docTotalActive, docTotalIdle, sessionIdx);
        }

        allSessions.Sort((a, b) => b.sesStart.CompareTo(a.sesStart));

        var docsBuilder = new StringBuilder();
        foreach (var kvp in docSummaries)
        {
            docsBuilder.Append($"<tr data-key='{EscAttr(kvp.Key)}' onclick=\"selectDoc('{EscJS(kvp.Value.docName)}', '{EscJS(kvp.Key)}', this)\"><td>{HE(kvp.Value.docName)}</td><td class='font-mono'>{FmtDur(kvp.Value.sesActive)}</td><td class='font-mono'>{FmtDur(kvp.Value.sesIdle)}</td><td>{kvp.Value.sessions}</td></tr>");
        }

        var sessionsBuilder = new StringBuilder();
        foreach (var s in allSessions)
        {
            // Filters by the full fileId|docName key, matching how selectDoc filters rows in the
            // page.
            bool show = selectedDocKey == null || s.fileId + "|" + s.docName == selectedDocKey;
            string cls = selectedSession == s.sessionKey ? " class='selected'" : "";
            string style = show ? "" : " style='display:none'";
            sessionsBuilder.Append($"<tr data-doc='{EscAttr(s.fileId + "|" + s.docName)}' data-session='{EscAttr(s.sessionKey)}'{cls}{style} onclick=\"selectSession('{EscJS(s.sessionKey)}', this)\"><td>{HE(s.docName)}</td><td>{HE(s.date)}</td><td class='font-mono'>{FmtTime(s.sesStart)}</td><td class='font-mono'>{FmtTime(s.sesEnd)}</td><td class='font-mono'>{FmtDur(s.sesActive)}</td><td class='font-mono text-gray-600'>{FmtDur(s.sesIdle)}</td></tr>");
        }

        var segJsonBuilder = new StringBuilder("{");
        foreach (var kvp in sessionSegments)
        {
            var htmlBuilder = new StringBuilder();
            foreach (var s in kvp.Value)
            {
                string color = s.state == "ACTIVE" ? "color:#0c4a6e;font-weight:600" : "color:#6b7280";
                htmlBuilder.Append($"<tr><td class='font-mono'>{FmtTime(s.startTs)}</td><td class='font-mono'>{FmtTime(s.endTs)}</td><td class='font-mono'>{FmtDur(s.endTs - s.startTs)}</td><td><span style='{color}'>{s.state}</span></td></tr>");
            }
            segJsonBuilder.Append($"\"{EscJS(kvp.Key)}\": \"{EscJS(htmlBuilder.ToString())}\",");
        }
        segJsonBuilder.Append("}");

        // Placeholder rows are substituted so a cleared table still shows a message.
        string docsHtml = docsBuilder.Length > 0 ? docsBuilder.ToString() : "<tr><td colspan='4' class='empty-message'>No data yet</td></tr>";
        string sessionsHtml = sessionsBuilder.Length > 0 ? sessionsBuilder.ToString() : "<tr><td colspan='6' class='empty-message'>No sessions yet</td></tr>";
        string segmentsHtml = "<tr><td colspan='4' class='empty-message'>Click a session to view segments</td></tr>";

        // Precomputes the segments for the fallback branch of the script. If the key is unknown,
        // the click prompt is used instead.
        if (selectedSession != null && sessionSegments.TryGetValue(selectedSession, out var selSegs))
        {
            var selBuilder = new StringBuilder();
            foreach (var s in selSegs)
            {
                string color = s.state == "ACTIVE" ? "color:#0c4a6e;font-weight:600" : "color:#6b7280";
                selBuilder.Append($"<tr><td class='font-mono'>{FmtTime(s.startTs)}</td><td class='font-mono'>{FmtTime(s.endTs)}</td><td class='font-mono'>{FmtDur(s.endTs - s.startTs)}</td><td><span style='{color}'>{s.state}</span></td></tr>");
            }
            segmentsHtml = selBuilder.ToString();
        }

        string jsDoc = selectedDoc != null ? $"\"{EscJS(selectedDoc)}\"" : "null";
        string jsSession = selectedSession != null ? $"\"{EscJS(selectedSession)}\"" : "null";

        // Each HTML block is wrapped in a single-quoted script literal. Backslashes are doubled
        // before quotes are escaped; otherwise the backslash added before each quote would itself
        // be doubled and end the literal early. This outer layer stacks on the EscJS escaping
        // already inside the onclick attributes.
        string script = $"document.getElementById('docs-body').innerHTML = '{docsHtml.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n")}';" +
                        $"document.getElementById('sessions-body').innerHTML = '{sessionsHtml.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n")}';" +
                        $"segmentsData = {segJsonBuilder};" +
                        $"currentDoc = {jsDoc};" +
                        $"currentDocKey = {(selectedDocKey != null ? $"\"{EscJS(selectedDocKey)}\"" : "null")};" +
                        $"currentSession = {jsSession};" +
                        $"if (currentDocKey) {{ document.querySelectorAll('#docs-body tr').forEach(function(r) {{ if (r.getAttribute('data-key') === currentDocKey) r.classList.add('selected'); }}); }}" +
                        $"if (currentSession) {{ var row = document.querySelector('#sessions-body tr.selected'); if (row) {{ var html = segmentsData[currentSession]; if (html) document.getElementById('segments-body').innerHTML = html; }} else {{ document.getElementById('segments-body').innerHTML = '{segmentsHtml.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n")}'; }} }}";

        // The snippet replaces both table bodies, then resets the globals and re-highlights the
        // doc row whose data-key equals currentDocKey. If currentSession is set and a sessions row
        // was rendered with the selected class, the segments come from the new segmentsData;
        // otherwise the precomputed segmentsHtml is written.
        return script;
    }

    /// <summary>
    /// Example: 3725 seconds gives 01:02:05. Hours are not capped, so 360000 seconds gives
    /// 100:00:00.
    /// </summary>
    private static string FmtDur(long seconds)
    {
        long h = seconds / 3600;
        long m = (seconds % 3600) / 60;
        long s = seconds % 60;
        return $"{h:D2}:{m:D2}:{s:D2}";
    }

    /// <summary>
    /// Formats in the machine's local time zone and drops the date. A session crossing midnight
    /// shows its end as an earlier clock time than its start.
    /// </summary>
    private static string FmtTime(long epoch)
    {
        var dt = DateTimeOffset.FromUnixTimeSeconds(epoch).ToLocalTime();
        return dt.ToString("HH:mm:ss");
    }

    /// <summary>
    /// Escapes text placed inside elements. Single quotes pass through unchanged.
    /// </summary>
    private static string HE(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    /// <summary>
    /// Escapes backslash first, so the backslashes added for quotes and line breaks are not doubled
    /// again. Output suits both single- and double-quoted script literals.
    /// </summary>
    private static string EscJS(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "\\r");
    /// <summary>
    /// Escapes for attribute values. The ampersand goes first so the entities produced for quotes
    /// are not escaped twice.
    /// </summary>
    private static string EscAttr(string s) => (s ?? "").Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&#39;");
}
