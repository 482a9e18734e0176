/*
 * Shared limits for the roulette statistics (how many hot/cold numbers and ranked bets to keep),
 * plus a lookup table marking the red numbers of the European wheel.
 */
using BaseTemplate.Core;

namespace BaseTemplate.Game.Roulette;

public static partial class RouletteStats
{
    private const int HotColdLimit = 5;
    /// <summary> Минимум наблюдений для статзначимых ставок. </summary>
    private const int MinSamples = 40;
    /// <summary> Априорное число наблюдений (shrinkage). </summary>
    private const int PriorObservations = 20;
    private const int BetTop = 6;

    private static readonly bool[] EuropeanRed = BuildRedTable();

    private static bool[] BuildRedTable()
    {
        // Indexed 0..36. Zero and unlisted numbers stay false, and ColorIndex checks zero before
        // it reads this table.
        var red = new bool[37];
        foreach (var n in new[] { 1, 3, 5, 7, 9, 12, 14, 16, 18, 19, 21, 23, 25, 27, 30, 32, 34, 36 })
            red[n] = true;
        return red;
    }
}
