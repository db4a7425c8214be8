/*
 * Unit tests of Mod Guard's core pieces with plain values and no process or network: list parsing,
 * classification, log and notice formatting, report limits, throttling and choosing the action.
 * Each case traces exact inputs to exact outputs.
 */
using System;
using System.Linq;
using ModGuard.Core;
using Xunit;

namespace ModGuard.Tests;

public class PolicySupportTests
{
    private static readonly PluginEntry[] None = Array.Empty<PluginEntry>();

    private static PluginEntry Entry(string guid) => new(guid, guid + " name", "1.0");

    [Fact]
    public void GuidListSkipsCommentsAndBlankLinesInAnyCasing()
    {
        // "A.One # note" keeps A.One, "#c.three" is all comment, and blank lines and CR are
        // dropped; lookups ignore case, and null gives an empty list.
        var list = GuidList.Parse("# header\r\nA.One # note\r\n\r\n  b.two  \n#c.three\n");
        Assert.Equal(2, list.Count);
        Assert.Contains("a.one", list);
        Assert.Contains("B.TWO", list);
        Assert.Empty(GuidList.Parse(null));
    }

    [Fact]
    public void ClassifierCountsDuplicatesOnceAndPutsBlockedBeforeAllowed()
    {
        // The second list is the allowed one and the third the blocked one; "a" and "A" count
        // once, so Total is 4 of 5 entries, and "both", on both lists, is blocked.
        var result = Classifier.Classify(new[] { Entry("a"), Entry("A"), Entry("both"), Entry("bad"), Entry("new") },
            GuidList.Parse("a\nBOTH"), GuidList.Parse("both\nbad"));
        Assert.Equal(4, result.Total);
        Assert.Equal(new[] { "both", "bad" }, result.Blocked.Select(p => p.Guid));
        Assert.Equal(new[] { "new" }, result.Unknown.Select(p => p.Guid));
    }

    [Fact]
    public void LinesCleanWhatTheClientSent()
    {
        // Space, comma and ü each become an underscore, giving "bad_guid__".
        var result = new Classification(2, new[] { Entry("bad guid,\u00fc") }, None);
        // A double quote turns into a single quote, the newline and U+2028 into '?', and an empty
        // category prints as "-".
        Assert.Equal("report player=\"a'b?c\" id=h?x plugins=2 blocked=bad_guid__ unknown=- action=Kick",
            ReportFormatter.LogLine("a\"b\nc", "h\u2028x", result, GuardAction.Kick));
        // A zero-width space becomes '?' and a null id prints as nothing.
        Assert.Equal("invalid report player=\"?\" id=", ReportFormatter.InvalidLine("\u200b", null));
    }

    [Fact]
    public void NoticeListsAtMostTenAndCountsTheRest()
    {
        var flagged = Enumerable.Range(0, 13).Select(i => Entry("g" + i)).ToList();
        // 13 entries give the header, ten entry lines and a count of the 3 left, 12 lines; one
        // entry gives no count line.
        string[] lines = ReportFormatter.NoticeText("Header", flagged).Split('\n');
        Assert.Equal(12, lines.Length);
        Assert.Equal("g9 name (g9)", lines[10]);
        Assert.Equal("и ещё 3", lines[11]);
        Assert.Equal("Header\ng0 name (g0)", ReportFormatter.NoticeText("Header", flagged.Take(1).ToList()));
    }

    [Fact]
    public void LimitsBoundTheCountAndEachEntry()
    {
        Assert.True(ReportLimits.IsValidCount(0));
        Assert.True(ReportLimits.IsValidCount(256));
        Assert.False(ReportLimits.IsValidCount(-1));
        Assert.False(ReportLimits.IsValidCount(257));
        // Name and version may be null or empty, but a GUID can't be empty and 128 characters are
        // the most allowed; a 129-character name is refused.
        Assert.True(ReportLimits.IsValidEntry(new PluginEntry(new string('g', 128), null, "")));
        Assert.False(ReportLimits.IsValidEntry(new PluginEntry("", "n", "v")));
        Assert.False(ReportLimits.IsValidEntry(new PluginEntry("g", new string('n', 129), "v")));
        Assert.False(ReportLimits.IsValidEntry(null));
    }

    [Fact]
    public void ThrottleLetsOneReportThroughEachCooldownUntilPruned()
    {
        // Cooldown 10: "a" accepted at 0 is refused at 9 and accepted again at 10, exactly one
        // cooldown later.
        var throttle = new ReportThrottle<string>(10);
        Assert.True(throttle.TryAccept("a", 0));
        Assert.False(throttle.TryAccept("a", 9));
        Assert.True(throttle.TryAccept("b", 9));
        // The refusal at 9 did not restart the cooldown.
        Assert.True(throttle.TryAccept("a", 10));
        // Prune keeps only the keys for which the predicate holds, so "a" is forgotten and
        // accepted at 11, while "b" from 9 is still cooling down.
        throttle.Prune(key => key != "a");
        Assert.True(throttle.TryAccept("a", 11));
        Assert.False(throttle.TryAccept("b", 11));
    }

    [Fact]
    public void PolicyTakesTheStrongestActionAndFlagsOnlyWhatIsAboveLog()
    {
        var result = new Classification(2, new[] { Entry("bad") }, new[] { Entry("new") });
        // A value outside the enum counts as nothing above Log, both when resolving and when
        // flagging.
        var outside = (GuardAction)7;
        Assert.Equal(GuardAction.Kick, ActionPolicy.Resolve(result, GuardAction.Warn, GuardAction.Kick));
        Assert.Equal(GuardAction.Warn, ActionPolicy.Resolve(result, GuardAction.Warn, outside));
        // With nothing blocked or unknown the result is Log even when both actions are Kick.
        Assert.Equal(GuardAction.Log, ActionPolicy.Resolve(new Classification(0, None, None), GuardAction.Kick, GuardAction.Kick));
        // Only categories whose action is above Log are flagged, blocked entries before unknown
        // ones.
        Assert.Equal(new[] { "bad" }, ActionPolicy.Flagged(result, GuardAction.Kick, GuardAction.Log).Select(p => p.Guid));
        Assert.Equal(new[] { "bad", "new" }, ActionPolicy.Flagged(result, GuardAction.Warn, GuardAction.Warn).Select(p => p.Guid));
        Assert.Empty(ActionPolicy.Flagged(result, outside, GuardAction.Log));
    }
}
