/*
 * Online rules that need no game data: Glicko-2 rating periods, the ladder's band widening, the run-length input batches
 * sent during a raid, the end-of-service notice, and the client release checks (header, versions, manifest paths).
 */
using System.IO;
using Forteresse.Simulation.Online;
using Forteresse.Simulation.Sim;
using Xunit;

namespace Forteresse.Simulation.Tests;

/// <summary>
/// Each test builds its own ratings, ladders, batches or temporary files, so the tests share no
/// state and can run in any order.
/// </summary>
public class OnlineRulesTests
{
    [Fact]
    public void Glicko2FollowsTheWorkedExampleOfThePaper()
    {
        // Glickman's example: 1500 ± 200 plays 1400 ± 30 (won), 1550 ± 100 and 1700 ± 300 (lost).
        var r = new Rating { Deviation = 200 };
        // Scores are 1 for a win and 0 for a loss. Only the deviation is set, so the value and
        // volatility start from the type's defaults; the idle case below shows the value default
        // is 1500.
        Glicko2.Update(r, [new(1400, 30, 1), new(1550, 100, 0), new(1700, 300, 0)]);
        // The third argument of Assert.Equal on doubles is the number of decimal places compared:
        // one for value and deviation, four for volatility.
        Assert.Equal(1464.06, r.Value, 1);
        Assert.Equal(151.52, r.Deviation, 1);
        Assert.Equal(0.05999, r.Volatility, 4);
        Assert.Equal(3, r.Games);
        // A period with no game only widens the deviation.
        var idle = new Rating { Deviation = 50 };
        Glicko2.Update(idle, []);
        // Rounding the deviation to one decimal keeps the check exact, while the value must stay
        // at 1500 because no game moved it.
        Assert.Equal((1500, 51.1), (idle.Value, Math.Round(idle.Deviation, 1)));
    }

    [Fact]
    public void ApplyAgesBothSidesAndUpdatesAgainstThePreviousRatings()
    {
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var raider = new Rating { Deviation = 60, LastPeriodUtc = start };
        var castle = new Rating { Deviation = 60, LastPeriodUtc = start };
        // Stakes is asked first, at the same moment as Apply; the change below still starts from
        // 1500 on both sides, so Stakes left both values as they were.
        var (win, loss) = Glicko2.Stakes(raider, castle, start.AddDays(2.5));
        // Two and a half days after both LastPeriodUtc values, the ratings are aged before the
        // update, and each side is updated against the other's rating from before this game.
        var change = Glicko2.Apply(raider, castle, raiderWon: true, start.AddDays(2.5));
        // Even ratings: the raider gains what the castle loses, as Stakes foretold.
        Assert.Equal(new RatingChange(1500, 1500 + win, 1500, 1500 - win), change);
        // With equal values and deviations the game is symmetric, so the castle's loss is exactly
        // the negative of the raider's win.
        Assert.True(win > 0 && loss == -win);
        Assert.Equal(start.AddDays(2.5), raider.LastPeriodUtc);
        // A clock set in the future ages nothing.
        var ahead = new Rating { Deviation = 60, LastPeriodUtc = start.AddDays(3) };
        // The time passed is earlier than LastPeriodUtc, and the deviation stays at 60.
        Glicko2.Age(ahead, start);
        Assert.Equal(60, ahead.Deviation);
        // BandOf gives the band's lower bound, which is 1400 for 1437.
        Assert.Equal(1400, Glicko2.BandOf(1437));
    }

    [Fact]
    public void LadderWidensBandByBandAndOrdersByDistance()
    {
        int[] ratings = [1610, 1290, 1350, 1580];
        // The selector maps each item to the rating used for banding and ordering; the items here
        // are plain ints, so the identity is enough.
        var pick = RatingLadder.Pick(1437, ratings, r => r);
        // 1400–1499 is empty, then 1300–1599 holds 1350 and 1580; 1350 is nearer.
        Assert.Equal((1300, 1599, 1), (pick.Low, pick.High, pick.Widenings));
        Assert.Equal([1350, 1580], pick.Items);
        Assert.False(pick.OwnBand);
        // An empty pool still returns, with an empty item list.
        Assert.Empty(RatingLadder.Pick(1437, Array.Empty<int>(), r => r).Items);
        // A band width of zero is refused with an exception before any band is searched.
        Assert.Throws<ArgumentOutOfRangeException>(() => RatingLadder.Pick(1437, ratings, r => r, bandWidth: 0));
    }

    [Fact]
    public void InputBatchEncodesRunsAndRefusesBadOnes()
    {
        var a = new SimInput(127, 0, 0, 0, InputButtons.None);
        var b = new SimInput(0, 0, 0, 0, InputButtons.Attack);
        var batch = new InputBatch();
        // The sequence a, a, b, a makes three runs: a twice, then b once, then a once.
        foreach (var input in new[] { a, a, b, a }) batch.Record(input);
        Assert.Equal(4, batch.Count);
        // Take returns the runs and empties the batch, so recording starts again from a count of
        // zero.
        var runs = batch.Take();
        Assert.Equal(3, runs.Count);
        Assert.Equal(0, batch.Count);
        Assert.Equal(new[] { a, a, b, a }, InputBatch.Expand(runs));
        // Expand is lazy, so ToList forces it. A run with a negative count and a run holding a
        // single value are each refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => InputBatch.Expand([[-1, 0]]).ToList());
        Assert.Throws<InvalidDataException>(() => InputBatch.Expand([[1]]).ToList());
    }

    [Fact]
    public void AnEndOfServiceNoticeNeedsItsDate()
    {
        var path = Path.GetTempFileName();
        // Each pair holds a notice text and whether ReadValid should accept it; the empty object
        // has no date and reads as null.
        foreach (var (json, valid) in new[] { ("{ \"utc\": \"2026-01-01T00:00:00Z\", \"message\": \"Fin.\" }", true), ("{}", false) })
        {
            File.WriteAllText(path, json);
            Assert.Equal(valid, EndOfService.ReadValid(path) is not null);
        }
        File.Delete(path);
    }

    [Fact]
    public void ClientReleaseChecksHeaderVersionAndPaths()
    {
        // Format and TryParse round-trip a platform and a version.
        Assert.True(ClientRelease.TryParse(ClientRelease.Format("linux", "1.2.0"), out var platform, out var version));
        Assert.Equal(("linux", "1.2.0"), (platform, version));
        // Only the formatted header parses. This one, a header with an extra segment and one with
        // an empty platform are all refused.
        Assert.False(ClientRelease.TryParse("macos/1.0", out _, out _));
        Assert.False(ClientRelease.TryParse("linux/1.0/x", out _, out _));
        Assert.False(ClientRelease.TryParse("/1.0", out _, out _));
        // A relative path with single forward slashes is accepted. Each bad path is passed as the
        // assertion message, so a failure names the path that got through.
        Assert.True(ClientRelease.IsSafePath("data/pack.bin"));
        foreach (var bad in new[] { "../x", "/abs", "a//b", "a\\b", "c:x", "a/./b", ".Mise-A-Jour/f", "dir./f" })
            Assert.False(ClientRelease.IsSafePath(bad), bad);
    }
}
