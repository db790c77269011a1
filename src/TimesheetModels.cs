/*
 * Plain data classes for a timesheet report: the report holds per-document totals, per-project
 * summaries and a day-by-day worklog, and each day lists its own per-document entries. Durations
 * are kept both as display strings and as numbers, and nothing here keeps the two in step, so
 * whoever fills these objects must set both. Lists start empty rather than null.
 */
using System.Collections.Generic;

public class TimesheetReportData
{
    public List<TimesheetProject> Projects { get; set; } = new List<TimesheetProject>();
    public List<TimesheetProjectSummary> ProjectSummaries { get; set; } = new List<TimesheetProjectSummary>();
    public List<TimesheetDay> Worklog { get; set; } = new List<TimesheetDay>();
    public string Mode { get; set; }
    public string Period { get; set; }
    public string Generated { get; set; }
    /// <summary>
    /// Unlike the other string properties, which start null, this one starts empty.
    /// </summary>
    public string Designer { get; set; } = "";
    public string ActiveTotal { get; set; }
    public string IdleTotal { get; set; }
    public string GrandTotal { get; set; }
    public int GrandTotalMinutes { get; set; }
    public bool HasUnassigned { get; set; }
}

public class TimesheetProjectSummary
{
    public string ProjectName { get; set; }
    public string Active { get; set; }
    public string Idle { get; set; }
    public string Total { get; set; }
    public string LastWorked { get; set; }
}

public class TimesheetProject
{
    public string DocName { get; set; }
    public string FileId { get; set; }
    public string Active { get; set; }
    public long ActiveSeconds { get; set; }
    public string IdleTime { get; set; }
    public long IdleSeconds { get; set; }
    public string TotalTime { get; set; }
    public string LastWorked { get; set; }
    public long LastWorkedTs { get; set; }
}

public class TimesheetDay
{
    public string Date { get; set; }
    public string DayOfWeek { get; set; }
    public string DayActive { get; set; }
    public string DayIdle { get; set; }
    public string DayTotal { get; set; }
    /// <summary>
    /// Day totals are in minutes while per-document entries use seconds, so moving between levels
    /// needs a factor of 60.
    /// </summary>
    public int DayActiveMin { get; set; }
    public int DayIdleMin { get; set; }
    public List<TimesheetDayProject> Projects { get; set; } = new List<TimesheetDayProject>();
}

public class TimesheetDayProject
{
    public string DocName { get; set; }
    public string FileId { get; set; }
    public string Active { get; set; }
    public long ActiveSeconds { get; set; }
    public string Idle { get; set; }
    public long IdleSeconds { get; set; }
    public string Total { get; set; }
}
