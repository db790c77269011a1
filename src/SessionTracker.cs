/*
 * Records time spent on documents as ACTIVE and IDLE segments in a local SQLite database, writing
 * one row per closed segment. Callers report events with timestamps: OnDocSwitch changes the
 * current file, OnActive and OnIdle end the open segment and start a new one, and OnFileClose ends
 * it and clears all state. Each closed segment is written with the session id current at that
 * moment. GetOrCreateSessionId resolves ids from an in-memory cache keyed by file id, then from
 * the newest stored row for a saved file, and otherwise takes the next number after the highest
 * stored id. Separate flags let callers request resets that are read and cleared once.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Collections.Generic;

public class SessionTracker
{
    private static readonly string DbDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW");
    private static readonly string DbPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoNor_SW", "alnonor.db");

    /// <summary>
    /// Null while no segment is open, otherwise "ACTIVE" or "IDLE".
    /// </summary>
    private string currentState = null;
    private string currentDoc = null;
    private string currentFileId = null;
    /// <summary>
    /// Zero means no segment is open; CloseSegment refuses to write in that case.
    /// </summary>
    private long segmentStartTime = 0;
    /// <summary>
    /// Zero means the session for the current file has not been resolved yet; OnActive resolves it.
    /// </summary>
    private int currentSessionId = 0;

    /// <summary>
    /// Case-insensitive, so file ids that differ only in letter case share one session id.
    /// </summary>
    private readonly Dictionary<string, int> _runtimeSessionIds =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Default of 300 seconds; this class only stores the value and returns it.
    /// </summary>
    private int _idleThresholdSeconds = 300;
    private bool _resetIdleCountdown = false;
    private bool _resetTrackingState = false;

    public SessionTracker()
    {
        InitDb();
    }

    /// <summary>
    /// A repeated active event for the same file is ignored, so the open segment keeps its original
    /// start. After OnDocSwitch has already set currentFileId to this file with no cached id, the
    /// first lookup is skipped and the zero-id check resolves the session instead.
    /// </summary>
    public void OnActive(string docName, string fileId, long timestamp)
    {
        if (currentState == "ACTIVE" && fileId == currentFileId)
            return;

        CloseSegment(timestamp);

        if (currentFileId != fileId)
        {
            currentSessionId = GetOrCreateSessionId(docName, fileId);
        }
        if (currentSessionId == 0)
        {
            currentSessionId = GetOrCreateSessionId(docName, fileId);
        }

        StartSegment("ACTIVE", docName, fileId, timestamp);
    }

    /// <summary>
    /// Ignored unless a segment is ACTIVE. The idle segment starts at the same timestamp the active
    /// one ends, leaving no gap, and carries the same session id.
    /// </summary>
    public void OnIdle(string docName, string fileId, long timestamp)
    {
        if (currentState != "ACTIVE")
            return;

        int savedSessionId = currentSessionId;
        CloseSegment(timestamp);
        currentSessionId = savedSessionId;
        StartSegment("IDLE", docName, fileId, timestamp);
    }

    /// <summary>
    /// Closes the open segment and moves to the new file but starts no segment; OnActive opens the
    /// next one. A session id comes from the cache if one is known, otherwise it is reset to 0 so
    /// OnActive looks it up.
    /// </summary>
    public void OnDocSwitch(string docName, string fileId, long timestamp)
    {
        if (fileId == currentFileId)
            return;

        CloseSegment(timestamp);
        currentDoc = docName;
        currentFileId = fileId;

        int cachedSessionId;
        if (!string.IsNullOrEmpty(fileId) && _runtimeSessionIds.TryGetValue(fileId, out cachedSessionId))
            currentSessionId = cachedSessionId;
        else
            currentSessionId = 0;
    }

    /// <summary>
    /// Clears everything, so the next OnActive looks up the session again from the cache or the
    /// database.
    /// </summary>
    public void OnFileClose(string docName, string fileId, long timestamp)
    {
        CloseSegment(timestamp);
        currentState = null;
        currentDoc = null;
        currentFileId = null;
        currentSessionId = 0;
    }

    /// <summary>
    /// Called when a document is renamed.
    /// Updates the in-memory key for session ID caching AND renames
    /// all historical DB records from the old fileId to the new one.
    /// </summary>
    public void OnRename(string newDocName, string newFileId)
    {
        // The old identity must be captured before it is overwritten, because RenameDocInDb
        // matches stored rows by the old file id.
        string oldDoc = currentDoc;
        string oldFileId = currentFileId;

        currentDoc = newDocName;
        currentFileId = newFileId;

        // Also update the runtime session cache key
        if (!string.IsNullOrEmpty(newFileId) && currentSessionId > 0)
            _runtimeSessionIds[newFileId] = currentSessionId;

        // The still-open segment needs no update: it is written later using the new name and id
        // already set above.
        RenameDocInDb(oldDoc, oldFileId, newDocName, newFileId);
    }

    /// <summary>
    /// Rewrites every stored segment of the old file id, so its history and later lookups follow
    /// the new id. Null new values are stored as "(none)" and "", the same defaults InsertSegment
    /// uses. Database errors are swallowed.
    /// </summary>
    private void RenameDocInDb(string oldDoc, string oldFileId, string newDoc, string newFileId)
    {
        // With no file tracked there are no rows of it to move; an empty id would match every row
        // that has none.
        if (string.IsNullOrEmpty(oldFileId)) return;
        try
        {
            using (var conn = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "UPDATE segments SET doc_name = @newDoc, file_id = @newFileId " +
                        "WHERE file_id = @oldFileId";
                    cmd.Parameters.AddWithValue("@newDoc", newDoc ?? "(none)");
                    cmd.Parameters.AddWithValue("@newFileId", newFileId ?? "");
                    cmd.Parameters.AddWithValue("@oldFileId", oldFileId ?? "");
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Stored without any range check.
    /// </summary>
    public void SetIdleThreshold(int seconds) => _idleThresholdSeconds = seconds;
    public int  GetIdleThreshold() => _idleThresholdSeconds;
    public void ResetIdleCountdown() => _resetIdleCountdown = true;

    /// <summary>
    /// Read-and-clear: returns true once per request, and several requests made before it is read
    /// collapse into one.
    /// </summary>
    public bool ConsumeIdleCountdownReset()
    {
        if (_resetIdleCountdown) { _resetIdleCountdown = false; return true; }
        return false;
    }

    public void RequestTrackingStateReset() => _resetTrackingState = true;

    public bool ConsumeTrackingStateReset()
    {
        if (_resetTrackingState) { _resetTrackingState = false; return true; }
        return false;
    }

    /// <summary>
    /// While no segment is open, state is null and start is 0.
    /// </summary>
    public (string state, string doc, long start, int sessionId) GetCurrentSegment()
    {
        return (currentState, currentDoc, segmentStartTime, currentSessionId);
    }

    public string GetCurrentFileId() { return currentFileId; }
    public string GetCurrentDocName() { return currentDoc; }
    public int GetCurrentSessionId() { return currentSessionId; }

    /// <summary>
    /// Leaves the session id alone; callers set it before or keep it across the call.
    /// </summary>
    private void StartSegment(string state, string docName, string fileId, long timestamp)
    {
        currentState = state;
        currentDoc = docName;
        currentFileId = fileId;
        segmentStartTime = timestamp;
    }

    /// <summary>
    /// Writes nothing if no segment is open or if the end is not after the start. In the last case
    /// the segment stays open: start 100 with end 100 writes no row and keeps the start at 100.
    /// </summary>
    private void CloseSegment(long endTimestamp)
    {
        if (currentState == null) return;
        if (segmentStartTime == 0) return;
        if (endTimestamp <= segmentStartTime) return;

        InsertSegment(segmentStartTime, endTimestamp, currentState, currentDoc, currentFileId, currentSessionId);
        currentState = null;
        segmentStartTime = 0;
    }

    /// <summary>
    /// Returns the cached id first. Only saved files, meaning a non-empty id without the "unsaved:"
    /// prefix, reuse the session of their newest stored row. Otherwise it takes MAX plus one: 8
    /// when the highest stored id is 7, or 1 for an empty table through COALESCE. New ids are
    /// cached for any non-empty file id, and on a database error 1 is returned without caching.
    /// </summary>
    private int GetOrCreateSessionId(string docName, string fileId)
    {
        try
        {
            int runtimeId;
            if (!string.IsNullOrEmpty(fileId) && _runtimeSessionIds.TryGetValue(fileId, out runtimeId))
                return runtimeId;

            bool isRealFile = !string.IsNullOrEmpty(fileId) && !fileId.StartsWith("unsaved:");

            using (var conn = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;"))
            {
                conn.Open();

                if (isRealFile)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT session_id FROM segments WHERE file_id = @fid ORDER BY start_ts DESC LIMIT 1";
                        cmd.Parameters.AddWithValue("@fid", fileId);
                        object result = cmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                        {
                            int existingSessionId = Convert.ToInt32(result);
                            _runtimeSessionIds[fileId] = existingSessionId;
                            return existingSessionId;
                        }
                    }
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COALESCE(MAX(session_id), 0) + 1 FROM segments";
                    int newId = Convert.ToInt32(cmd.ExecuteScalar());
                    if (!string.IsNullOrEmpty(fileId))
                        _runtimeSessionIds[fileId] = newId;
                    return newId;
                }
            }
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Creates the folder and the table, then adds the session_id and file_id columns for tables
    /// created without them; each ALTER throws when the column already exists and that error is
    /// ignored. The created table has no file_id column, so the second ALTER adds it on first run.
    /// All failures are swallowed.
    /// </summary>
    private void InitDb()
    {
        try
        {
            Directory.CreateDirectory(DbDir);
            using (var conn = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "CREATE TABLE IF NOT EXISTS segments (" +
                        "start_ts INTEGER NOT NULL," +
                        "end_ts INTEGER NOT NULL," +
                        "state TEXT NOT NULL," +
                        "doc_name TEXT NOT NULL," +
                        "session_id INTEGER NOT NULL DEFAULT 0" +
                        ");";
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "ALTER TABLE segments ADD COLUMN session_id INTEGER NOT NULL DEFAULT 0";
                    try { cmd.ExecuteNonQuery(); } catch { }
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "ALTER TABLE segments ADD COLUMN file_id TEXT NOT NULL DEFAULT ''";
                    try { cmd.ExecuteNonQuery(); } catch { }
                }
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "CREATE TABLE IF NOT EXISTS hidden_projects (" +
                        "doc_name TEXT NOT NULL," +
                        "file_id TEXT NOT NULL," +
                        "hidden_ts INTEGER NOT NULL," +
                        "PRIMARY KEY (doc_name, file_id)" +
                        ");";
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Opens a fresh connection for each row. A null document name is stored as "(none)" and a null
    /// file id as "", matching the NOT NULL columns.
    /// </summary>
    private void InsertSegment(long startTs, long endTs, string state, string docName, string fileId, int sessionId)
    {
        try
        {
            using (var conn = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "INSERT INTO segments (start_ts, end_ts, state, doc_name, file_id, session_id) " +
                        "VALUES (@start,@end,@state,@doc,@fid,@session)";
                    cmd.Parameters.AddWithValue("@start", startTs);
                    cmd.Parameters.AddWithValue("@end", endTs);
                    cmd.Parameters.AddWithValue("@state", state);
                    cmd.Parameters.AddWithValue("@doc", docName ?? "(none)");
                    cmd.Parameters.AddWithValue("@fid", fileId ?? "");
                    cmd.Parameters.AddWithValue("@session", sessionId);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        catch { }
    }
}
