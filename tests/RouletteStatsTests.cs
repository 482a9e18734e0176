/*
 * Tests for RouletteStats.Compute and its helpers over small built histories. The Compute helper
 * fixes all arguments but the ones a case varies, and BiasedHistory plants an over-drawn 17. Each
 * case checks one part of the result: hot numbers and bets, the window, a non-European wheel,
 * SPRT, the runs test, the backtest, bet ranking and stakes.
 */
using BaseTemplate.Game.Roulette;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaseTemplate.Tests;

public class RouletteStatsTests
{
    /// <summary>200 spins: every twelfth is 17, the rest walk the wheel 0..36 in turn.</summary>
    private static List<int> BiasedHistory()
    {
        var history = new List<int>();
        for (int i = 0, next = 0; i < 200; i++)
            history.Add(i % 12 == 0 ? 17 : next++ % 37);
        return history;
    }

    private static RouletteStatsResult Compute(IReadOnlyList<int> history, int numbers = 37, int lookback = 200,
        double bankroll = 1_000_000, string stakeMode = "kelly", int flatStake = 5000, int minSamples = 40)
        => RouletteStats.Compute(history, numbers, lookback, bankroll, 35, stakeMode, 25, flatStake, minSamples);

    [Fact]
    public void NumberWellOverItsShareLeadsHotAndIsTheConfirmedBet()
    {
        // 185 spins are five full turns of 0..36, every number five times, so P comes out near 1.
        var uniform = Compute(Enumerable.Range(0, 185).Select(i => i % 37).ToList());
        var result = Compute(BiasedHistory());

        Assert.Equal(200, result.Total);
        Assert.Equal(17, result.Hot[0].N);
        Assert.True(result.P < 0.05 && uniform.P > 0.99, $"P {result.P} vs uniform {uniform.P}");
        var head = result.Bets[0];
        Assert.Equal(("straight", 17, "confirmed"), (head.Type, head.First, head.Tier));
        Assert.Equal("№17", result.TopPick.Label);
        Assert.Equal(("bet", "straight", 17), (result.Advice.Mode, result.Advice.Kind, result.Advice.Value));
        Assert.Equal(["flat", "kelly", "percent"], result.Backtest.Select(b => b.Mode));
        Assert.True(result.Backtest[0].Bets > 0);
        // In each mode every one of the 200 spins is either bet on or skipped.
        Assert.All(result.Backtest, b => Assert.Equal(200, b.Bets + b.Skip));
        Assert.Equal(17, result.Edges[0].Number);
    }

    [Fact]
    public void WindowTakesTheLastLookbackSpinsAndDropsOutOfRangeValues()
    {
        var result = Compute([9, 40, -1, 5, 5, 3], lookback: 5);

        // 9 lies before the window; 40 and -1 shorten it instead of pulling 9 in.
        Assert.Equal(3, result.Total);
        Assert.Equal(2, result.Counts[5].C);
        Assert.Equal(0, result.Counts[9].C);
        // ResolveNumbers maps 0 to 37, 1 to 2 and 150 to 100.
        Assert.Equal(37, RouletteStats.ResolveNumbers(0));
        Assert.Equal(2, RouletteStats.ResolveNumbers(1));
        Assert.Equal(100, RouletteStats.ResolveNumbers(150));
        var empty = RouletteStats.Empty(37);
        Assert.Equal((0, 1.0, "skip"), (empty.Total, empty.P, empty.Advice.Mode));
        Assert.Empty(empty.Bets);
        Assert.Equal("none", empty.TopPick.Type);
    }

    [Fact]
    public void NonEuropeanWheelHasOnlyStraightBetsAndNoRed()
    {
        // Sixty spins of 0..9, six of each: the six zeros count green and the other 54 black.
        var result = Compute(Enumerable.Range(0, 60).Select(i => i % 10).ToList(), numbers: 10);

        Assert.False(result.European);
        Assert.NotEmpty(result.Note);
        Assert.Equal(0, result.Colors.Red);
        Assert.Equal((6, 54), (result.Colors.Green, result.Colors.Black));
        Assert.All(result.Bets, bet => Assert.Equal("straight", bet.Type));
        Assert.Equal(3, result.Sectors.Count);
    }

    [Theory]
    [InlineData(8, "none")]
    [InlineData(11, "weak")]
    [InlineData(15, "strong")]
    public void SprtStateFollowsTheLeadingNumbersLikelihoodRatio(int hits, string state)
    {
        // 100 spins: 5 comes up `hits` times, the others at most three times each.
        var others = Enumerable.Range(0, 37).Where(v => v != 5).ToArray();
        // The 100 − hits other spins cycle through 36 numbers, so none passes three: with 8 hits,
        // 92 spins give at most ceil(92/36) = 3.
        var history = Enumerable.Repeat(5, hits).Concat(Enumerable.Range(0, 100 - hits).Select(i => others[i % 36])).ToList();

        var sprt = Compute(history).Sp;

        Assert.Equal((state, 5, 100), (sprt.State, sprt.Number, sprt.N));
    }

    [Fact]
    public void SprtNeedsTwentySpins()
    {
        // Nineteen spins of 7 are one short, so no number is tested.
        var sprt = Compute(Enumerable.Repeat(7, 19).ToList()).Sp;

        Assert.Equal(("none", 0), (sprt.State, sprt.Number));
    }

    [Fact]
    public void RunsTestCountsColourRunsAndSkipsGreen()
    {
        // 1 is red and 2 black: twenty alternating spins are twenty runs against eleven expected.
        var alternating = Compute(Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? 1 : 2).ToList()).Runs;
        Assert.Equal((20, 20, 11.0), (alternating.N, alternating.Observed, alternating.Expected));
        // Variance 2·10·10·(200 − 20)/(20²·19) = 4.737, so Z = (20 − 11)/√4.737 = 4.1352.
        Assert.Equal(4.1352, alternating.Z, 4);

        var throughGreen = Compute([1, 0, 3, 2]).Runs;
        // The green 0 is dropped, leaving red 1, red 3 and black 2: three spins and two runs.
        Assert.Equal((3, 2), (throughGreen.N, throughGreen.Observed));
        // Fewer than five of a colour leaves Z at zero.
        Assert.Equal(0, throughGreen.Z);
    }

    [Fact]
    public void ShortWindowBacktestIsOneFlatEntryOfSkips()
    {
        // Thirty spins is under the helper's default minSamples of 40.
        var backtest = Compute(BiasedHistory().Take(30).ToList()).Backtest;

        var entry = Assert.Single(backtest);
        Assert.Equal(("flat", 0, 1.0, 30), (entry.Mode, entry.Bets, entry.Final, entry.Skip));
    }

    [Fact]
    public void BetsPutConfirmedFirstThenRankByEdgeTimesEvAndKeepSix()
    {
        var bets = Compute(BiasedHistory()).Bets;

        Assert.Equal(6, bets.Count);
        int firstUnconfirmed = bets.FindIndex(b => !b.Confirmed);
        // A first unconfirmed index above 0 means at least one bet is confirmed and heads the
        // list.
        Assert.True(firstUnconfirmed > 0);
        Assert.All(bets.Skip(firstUnconfirmed), b => Assert.False(b.Confirmed));
        // The sort key as the test reads it: PEdge × Ev, or 0 when Ev is not positive.
        static double Key(RouletteBetCandidate b) => b.Ev > 0 ? b.PEdge * b.Ev : 0;
        for (int i = 1; i < firstUnconfirmed; i++) Assert.True(Key(bets[i - 1]) >= Key(bets[i]));
        for (int i = firstUnconfirmed + 1; i < bets.Count; i++) Assert.True(Key(bets[i - 1]) >= Key(bets[i]));
    }

    [Fact]
    public void StakesAreFlatOrKellyRoundedToTheChipStepWithinTheLimits()
    {
        var history = BiasedHistory();

        Assert.Equal(5000, Compute(history, stakeMode: "flat").Bets[0].Stake);
        // Kelly is capped at 5%: 0.05 × 0.25 × 1,000,000 = 12.5 steps, rounded away from zero.
        Assert.Equal(13000, Compute(history, stakeMode: " Kelly ").Bets[0].Stake);
        // With a 1e9 bankroll the stake stops at 100000.
        Assert.Equal(100000, Compute(history, bankroll: 1e9).Bets[0].Stake);
        // A zero bankroll gives a zero stake.
        Assert.Equal(0, Compute(history, bankroll: 0).Bets[0].Stake);
    }
}
