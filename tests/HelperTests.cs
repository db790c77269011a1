/*
 * Checks the small helpers directly: how a file id maps to a project folder and display name, how
 * second and minute counts become display text, and what the raw data page from HtmlBuilder lists
 * for an open segment and for closed segments grouped into sessions.
 */
using System;
using TelneNo;
using Xunit;

public class HelperTests
{
    [Fact]
    public void ProjectResolverGroupsKnownSubFoldersOneLevelUpAndUnsavedAsUnsaved()
    {
        // A file in a parts subfolder is grouped with its job folder, so both lines give the same
        // project.
        Assert.Equal(("/jobs/Pump", "Pump"), ProjectResolver.FromFileId("/jobs/Pump/parts/impeller.sldprt"));
        Assert.Equal(("/jobs/Pump", "Pump"), ProjectResolver.FromFileId("/jobs/Pump/housing.sldasm"));
        // Ids starting with unsaved: share one Unsaved group, and a bare name with no folder goes
        // to Root Files.
        Assert.Equal(("(unsaved)", "Unsaved"), ProjectResolver.FromFileId("unsaved:0a1b"));
        Assert.Equal(("(root)", "Root Files"), ProjectResolver.FromFileId("loose.sldprt"));
    }

    [Fact]
    public void TimeFmtRoundsDownToWholeMinutesAndSplitsHours()
    {
        // Minutes are floored, so 119 s gives 1, and a negative count gives 0.
        Assert.Equal(0, TimeFmt.SecsToDisplayMinutes(59));
        Assert.Equal(1, TimeFmt.SecsToDisplayMinutes(119));
        Assert.Equal(0, TimeFmt.SecsToDisplayMinutes(-5));
        Assert.Equal("0m", TimeFmt.FmtMinutes(0));
        Assert.Equal("45m", TimeFmt.FmtMinutes(45));
        Assert.Equal("1h 0m", TimeFmt.FmtMinutes(60));
        // 125 * 60 + 59 is 7559 s, floored to 125 min, then split into 2h 5m.
        Assert.Equal("2h 5m", TimeFmt.FmtSeconds(125 * 60 + 59));
        Assert.Equal("< 1m", TimeFmt.FmtMinutesDashboard(0, true));
        Assert.Equal("0m", TimeFmt.FmtMinutesDashboard(0, false));
    }

    [Fact]
    public void RawDataPageListsTheOpenSegmentUnderItsDocument()
    {
        var tracker = new SessionTracker();
        tracker.OnActive("rawpage_gear.sldprt", "/jobs/rawpage_gear.sldprt", Host.Now() - 90);
        HtmlBuilder.SetTracker(tracker);
        try
        {
            string html = HtmlBuilder.Build();
            // The segment began 90 s ago, so matching only 00:01:3 leaves up to nine seconds for
            // the build to run.
            Assert.Contains("<td>rawpage_gear.sldprt</td><td class='font-mono'>00:01:3", html);
            Assert.DoesNotContain("<td>ACTIVE</td>", html);
        }
        finally { HtmlBuilder.SetTracker(null); }
    }

    [Fact]
    public void RawDataPageSplitsSessionsOnlyOnActiveGapsOverFiveMinutes()
    {
        long t = Host.Now() - 5000;
        Host.AddSegment("gap_doc.sldprt", "/jobs/gap_doc.sldprt", "ACTIVE", t, t + 100);
        Host.AddSegment("gap_doc.sldprt", "/jobs/gap_doc.sldprt", "ACTIVE", t + 400, t + 500);
        Host.AddSegment("gap_doc.sldprt", "/jobs/gap_doc.sldprt", "ACTIVE", t + 801, t + 900);
        string html = HtmlBuilder.Build();
        // The gaps are 300 s and 301 s, and only the second is over five minutes, so there are 2
        // sessions; active time is 100 + 100 + 99 = 299 s, shown as 00:04:59.
        Assert.Contains("<td>gap_doc.sldprt</td><td class='font-mono'>00:04:59</td><td class='font-mono'>00:00:00</td><td>2</td>", html);
        Assert.Contains("data-session='/jobs/gap_doc.sldprt|gap_doc.sldprt|1'", html);
        Assert.DoesNotContain("gap_doc.sldprt|2'", html);
    }
}
