/*
 * Result types that RouletteStats.Compute fills: the whole result, its per-number counts, colour
 * and streak figures, SPRT, runs test, sectors, edges, backtest, ranked bets, the top pick and the
 * advice. Lists start empty, strings empty and nested results new.
 */
namespace BaseTemplate.Game.Roulette;

/// <summary>
/// Filled by RouletteStats.Compute for one window of spins; RouletteStats.Empty gives Total 0, P
/// 1.0, a skip advice, no bets and a TopPick of type "none".
/// </summary>
public sealed class RouletteStatsResult
{
    /// <summary>
    /// Spins kept inside the window: out-of-range values are dropped, so lookback 5 over [9, 40,
    /// -1, 5, 5, 3] leaves a Total of 3.
    /// </summary>
    public int Total { get; set; }
    public int Numbers { get; set; }
    /// <summary>
    /// A 10-number wheel gets false here, a non-empty Note, only straight bets and no red spins.
    /// </summary>
    public bool European { get; set; }
    public double MaxEntropy { get; set; }
    /// <summary>
    /// One entry per number, indexed by the number itself: Counts[5].C is how often 5 fell in the
    /// window.
    /// </summary>
    public List<RouletteCount> Counts { get; set; } = [];
    public double Chi2 { get; set; }
    public double P { get; set; }
    public double Entropy { get; set; }
    public RouletteColorCounts Colors { get; set; } = new();
    public RouletteStreak Streak { get; set; } = new();
    /// <summary>Colour pairs [from][to] by colour index: 0 green, 1 red, 2 black.</summary>
    public int[][] Transitions { get; set; } = [];
    /// <summary>
    /// In the biased test history 17 falls 22 times in 200 spins against about 5.4 expected, and it
    /// leads Hot.
    /// </summary>
    public List<RouletteZ> Hot { get; set; } = [];
    public List<RouletteZ> Cold { get; set; } = [];
    public string Note { get; set; } = string.Empty;
    public List<RouletteBetCandidate> Bets { get; set; } = [];
    public RoulettePick TopPick { get; set; } = new();
    public RouletteAdvice Advice { get; set; } = new();
    /// <summary>
    /// State is "none", "weak" or "strong"; below twenty spins it stays "none" with Number 0, and N
    /// is the number of spins tested.
    /// </summary>
    public RouletteSprt Sp { get; set; } = new();
    /// <summary>
    /// Colour runs over the non-green spins: ten red and ten black alternating give Observed 20 and
    /// Expected 2·10·10/20 + 1 = 11; Z stays 0 when either colour has fewer than five spins.
    /// </summary>
    public RouletteRuns Runs { get; set; } = new();
    public double Autocorr1 { get; set; }
    public RouletteSectors Sectors { get; set; } = new();
    public List<RouletteEdge> Edges { get; set; } = [];
    /// <summary>
    /// One entry each for flat, kelly and percent, or a lone flat entry of skips with Final 1.0 for
    /// a 30-spin window; in every entry Bets plus Skip equals Total.
    /// </summary>
    public List<RouletteBacktest> Backtest { get; set; } = [];
}

public sealed class RouletteCount
{
    public int N { get; set; }
    public int C { get; set; }
    public double Z { get; set; }
}

public sealed class RouletteZ
{
    public int N { get; set; }
    public double Z { get; set; }
}

public sealed class RouletteColorCounts
{
    public int Green { get; set; }
    public int Red { get; set; }
    public int Black { get; set; }
}

public sealed class RouletteStreak
{
    public string Color { get; set; } = string.Empty;
    public int Len { get; set; }
    public int Longest { get; set; }
}

public sealed class RouletteSprt
{
    public string State { get; set; } = string.Empty;
    public int Number { get; set; }
    public double Llr { get; set; }
    public double Threshold { get; set; }
    public double Delta { get; set; }
    public int N { get; set; }
}

public sealed class RouletteRuns
{
    public int N { get; set; }
    public int Observed { get; set; }
    public double Expected { get; set; }
    public double Z { get; set; }
}

public sealed class RouletteSectors
{
    public int Size { get; set; }
    public int Count { get; set; }
    public RouletteSector Best { get; set; } = new();
    public RouletteSector Worst { get; set; } = new();
}

public sealed class RouletteSector
{
    public int Start { get; set; }
    public int Size { get; set; }
    public int Hits { get; set; }
    public double Expected { get; set; }
    public double Z { get; set; }
    public double Ev { get; set; }
}

public sealed class RouletteEdge
{
    public int Number { get; set; }
    public int Hits { get; set; }
    public double PHat { get; set; }
    public double Lo { get; set; }
    public double Hi { get; set; }
    public double Ev { get; set; }
}

public sealed class RouletteBacktest
{
    public string Mode { get; set; } = string.Empty;
    public int Bets { get; set; }
    public int Wins { get; set; }
    public double Final { get; set; }
    public double MaxDrawdown { get; set; }
    public int Skip { get; set; }
}

/// <summary>
/// One ranked bet; Type and First name it, such as "straight" on 17, and Tier can be "confirmed".
/// </summary>
public sealed class RouletteBetCandidate
{
    public string Type { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int Size { get; set; }
    public int Payout { get; set; }
    public int Hits { get; set; }
    public double Fair { get; set; }
    public double PHat { get; set; }
    public double Lift { get; set; }
    public double Ev { get; set; }
    public double PEdge { get; set; }
    public double Z { get; set; }
    public double ZCrit { get; set; }
    public bool Significant { get; set; }
    /// <summary>
    /// Confirmed bets come first; each group is ordered by PEdge × Ev, a non-positive Ev counting
    /// as 0, and six are kept.
    /// </summary>
    public bool Confirmed { get; set; }
    public string Tier { get; set; } = string.Empty;
    /// <summary>
    /// flatStake in flat mode; in kelly mode the figure is rounded away from zero to the chip step
    /// and capped, and it is 0 for a zero bankroll.
    /// </summary>
    public int Stake { get; set; }
    public double EvChips { get; set; }
    public int First { get; set; }
}

public sealed class RoulettePick
{
    public string Type { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public int Stake { get; set; }
    public double PEdge { get; set; }
    public double Ev { get; set; }
    public double EvChips { get; set; }
    public double Z { get; set; }
    public double ZCrit { get; set; }
    public int Hits { get; set; }
    public double PHat { get; set; }
    public double Fair { get; set; }
    public int Payout { get; set; }
    public int Size { get; set; }
    public string Reason { get; set; } = string.Empty;
}

public sealed class RouletteAdvice
{
    /// <summary>
    /// "bet", with Kind and Value naming the bet such as ("straight", 17), or "skip", where Skip
    /// leaves every other field at its default.
    /// </summary>
    public string Mode { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public int Value { get; set; }
    public int Stake { get; set; }
    public double Ev { get; set; }
    public double Confidence { get; set; }
    public string Note { get; set; } = string.Empty;

    /// <summary>Совет «не ставить» с пояснением.</summary>
    public static RouletteAdvice Skip(string note) => new() { Mode = "skip", Note = note };
}
