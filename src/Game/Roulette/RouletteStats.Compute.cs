/*
 * Turns a spin history into one result. Compute cuts a lookback window of in-range values and
 * counts hits per number. Every statistic (Z-scores, chi-square, entropy, colour runs and
 * transitions, SPRT, runs test, autocorrelation, sectors, edges, bets) comes from that window or
 * those counts. ComputeBets sorts and trims the bet list first, and BuildTopPick and
 * AdviceFromBets read only its head, so both depend on that order. The backtest alone replays the
 * window spin by spin with its own sliding counts. Normal-CDF and incomplete-gamma helpers supply
 * the probabilities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BaseTemplate.Game.Roulette;

public static partial class RouletteStats
{
    /// <summary> Число номеров колеса: 2..100, иначе европейское 0..36. </summary>
    public static int ResolveNumbers(int numbers) => numbers > 0 ? Math.Clamp(numbers, 2, 100) : 37;

    /// <summary> Пустая выборка: нормализованные нули, n=0, ставок нет. </summary>
    public static RouletteStatsResult Empty(int numbers)
        => Compute([], numbers, 200, 0, 35, "kelly", 25, 10);

    /// <summary>
    /// Статистика: частоты с Z-оценками,
    /// χ²-однородность и энтропия, цвета/серии/переходы, ставки (<see cref="ComputeBets"/>),
    /// советник (<see cref="AdviceFromBets"/>),
    /// бэктест (<see cref="ComputeBacktest"/>).
    /// </summary>
    public static RouletteStatsResult Compute(IReadOnlyList<int> history, int numbers, int lookback,
        double bankroll, int payout, string stakeMode, int kellyPercent, int flatStake,
        int minSamples = MinSamples, int chipMin = 1000, int chipMax = 100000, int chipStep = 1000)
    {
        // ResolveNumbers turns zero or negative into 37 and clamps the rest to 2..100, e.g. 1 → 2
        // and 150 → 100. Only exactly 37 switches on European colours and outside bets.
        int n = ResolveNumbers(numbers);
        bool european = n == 37;

        // Окно истории: последние lb значений, значения вне диапазона отбрасываются.
        int lb = lookback <= 0 ? 200 : lookback;
        var window = new List<int>();
        if (history is not null && history.Count > 0)
        {
            // The slice start is fixed before filtering, so out-of-range values shorten the window
            // instead of pulling in older spins. For example, 250 spins with lb 200 read indices
            // 50..249.
            for (int i = Math.Max(0, history.Count - lb); i < history.Count; i++)
            {
                int v = history[i];
                if (v >= 0 && v < n) window.Add(v);
            }
        }

        var counts = new int[n];
        foreach (int x in window) counts[x]++;
        int total = window.Count;
        // p is the expected count per number under uniformity, e.g. 74 valid spins on 37 numbers
        // give p = 2. With no spins it is 0, and the Z, chi-square and entropy values below stay
        // at zero.
        double p = total / (double)n;

        var result = new RouletteStatsResult
        {
            Total = total,
            Numbers = n,
            European = european,
            MaxEntropy = n > 1 ? Math.Log(n) : 0,
        };

        // Z-оценка номера: σ = sqrt(p(1−1/n)).
        var zScores = new double[n];
        double sd = p > 0 ? Math.Sqrt(p * (1 - 1.0 / n)) : 0;
        for (int i = 0; i < n; i++)
        {
            // With p = 2 and n = 37, sd = √(2·36/37) ≈ 1.395, so a number seen 5 times gets Z ≈ (5
            // − 2)/1.395 ≈ 2.15.
            zScores[i] = sd > 0 ? (counts[i] - p) / sd : 0;
            result.Counts.Add(new RouletteCount { N = i, C = counts[i], Z = Round(zScores[i], 4) });
        }

        double chi2 = 0;
        if (p > 0)
            for (int i = 0; i < n; i++)
            {
                double d = counts[i] - p;
                // Pearson chi-square against equal expected counts; ChiSqP below reads it with n −
                // 1 degrees of freedom.
                chi2 += d * d / p;
            }
        result.Chi2 = Round(chi2, 4);
        // The explicit 1 for an empty window equals what ChiSqP itself returns for chi2 = 0.
        result.P = total > 0 ? Round(ChiSqP(chi2, n - 1), 6) : 1;

        double entropy = 0;
        if (total > 0)
            foreach (int c in counts)
            {
                // Zero counts are skipped because 0 · ln 0 would evaluate to NaN here. They
                // contribute nothing, so entropy reaches MaxEntropy = ln n exactly when all counts
                // are equal.
                if (c == 0) continue;
                double fr = c / (double)total;
                entropy -= fr * Math.Log(fr);
            }
        result.Entropy = Round(entropy, 6);

        // Цвета, серии, переходы.
        var colors = new RouletteColorCounts();
        // transitions[from][to] counts consecutive colour pairs by ColorIndex (0 green, 1 red, 2
        // black); a window of k spins yields k − 1 pairs.
        var transitions = new[] { new int[3], new int[3], new int[3] };
        var streak = new RouletteStreak();
        // runColor −1 marks that no spin has been seen yet, so the first spin records no
        // transition and opens a run of length 1.
        int runColor = -1;
        int runLen = 0;
        foreach (int num in window)
        {
            int c = ColorIndex(num, european);
            switch (c)
            {
                case 0 : colors.Green++; break;
                case 1 : colors.Red++; break;
                default: colors.Black++; break;
            }
            if (runColor >= 0) transitions[runColor][c]++;
            if (c == runColor) runLen++;
            else { runColor = c; runLen = 1; }
            // Longest is updated on every spin, so it also covers a run that is still open at the
            // window end.
            if (runLen > streak.Longest) streak.Longest = runLen;
        }
        // After the loop, runColor and runLen describe the run that ends the window, which is what
        // Streak reports. An empty window leaves the defaults.
        if (runColor >= 0)
        {
            streak.Color = ColorName(runColor);
            streak.Len = runLen;
        }
        result.Colors = colors;
        result.Streak = streak;
        result.Transitions = transitions;

        // Hot/Cold: топ по Z с тай-брейком по числу попаданий.
        if (total > 0)
        {
            int[] asc = [.. Enumerable.Range(0, n)];
            // Orders numbers by Z descending, then by count descending. All numbers share the same
            // p and sd, so Z order is the same as count order.
            Array.Sort(asc, (a, b) =>
            {
                int cmp = zScores[b].CompareTo(zScores[a]);
                return cmp != 0 ? cmp : counts[b].CompareTo(counts[a]);
            });
            // With n below 10 the Hot and Cold lists share numbers, e.g. n = 2 puts both numbers
            // in each.
            for (int i = 0; i < Math.Min(HotColdLimit, n); i++)
                result.Hot.Add(new RouletteZ { N = asc[i], Z = Round(zScores[asc[i]], 4) });
            for (int i = 0; i < Math.Min(HotColdLimit, n); i++)
            {
                // Reading asc from the end puts the lowest Z first in Cold.
                int idx = asc[n - 1 - i];
                result.Cold.Add(new RouletteZ { N = idx, Z = Round(zScores[idx], 4) });
            }
        }

        if (!european) result.Note = $"colors: только 0 зелёный, {n} номеров (european=false)";

        // Ставки: shrinkage, one-proportion z, EV из payout, ставка по Келли.
        result.Bets = ComputeBets(counts, total, n, payout, bankroll, stakeMode, kellyPercent, flatStake,
            chipMin, chipMax, chipStep);
        // BuildTopPick and AdviceFromBets both rely on Bets being already sorted and trimmed by
        // ComputeBets.
        result.TopPick = BuildTopPick(result.Bets);
        result.Advice = AdviceFromBets(result.Bets);

        result.Sp = ComputeSprt(counts, total, n);
        result.Runs = ComputeRuns(window, european);
        result.Autocorr1 = Round(ComputeAutocorr1(window), 4);
        result.Sectors = ComputeSectors(counts, total, n);
        result.Edges = ComputeEdges(counts, total, n, payout);
        // The backtest receives the already trimmed window, so it replays at most lb spins while
        // sliding its own lb-wide count window through them.
        result.Backtest = ComputeBacktest(window, n, lb, payout, minSamples);

        return result;
    }

    /// <summary>
    /// SPRT Вальда: H0 — равномерность, H1 — у номера доля
    /// (1+δ)/n при δ=0.5; берётся номер с наибольшим LLR; state: none / weak (≥ln 20) /
    /// strong (≥ln 100).
    /// </summary>
    private static RouletteSprt ComputeSprt(int[] counts, int total, int n)
    {
        var s = new RouletteSprt { State = "none", Threshold = Math.Log(100), Delta = 0.5, N = total, Number = 0 };
        // Below 20 spins, or with fewer than two numbers, the result is returned unscored with
        // State none, Number 0 and Threshold ln 100.
        if (total < PriorObservations || n < 2) return s;

        double llrHit = Math.Log(1.5);                   // ln(pH1/pH0)
        // With n = 37 this is ln(1 − 0.5/36) ≈ −0.0140, the penalty for each spin where the tested
        // number misses.
        double llrMiss = Math.Log(1 - 0.5 / (n - 1));    // ln((1−pH1)/(1−pH0))

        int best = 0;
        double maxLlr = double.NegativeInfinity;
        for (int v = 0; v < n; v++)
        {
            // Example with n = 37 and total 100: a count of 11 gives 11·0.4055 − 89·0.0140 ≈ 3.22.
            // That is above ln 20 ≈ 3.00 but below ln 100 ≈ 4.61, so State is weak. A count of 8
            // gives ≈ 1.96, so State is none.
            double l = counts[v] * llrHit + (total - counts[v]) * llrMiss;
            // LLR grows with the count, so best is the most frequent number, and the strict >
            // keeps the lowest one among ties.
            if (l > maxLlr) { maxLlr = l; best = v; }
        }

        s.Number = best;
        s.Llr = Round(maxLlr, 4);
        double strong = Math.Log(100);
        double weak = Math.Log(20);
        s.State = maxLlr >= strong ? "strong" : maxLlr >= weak ? "weak" : "none";
        return s;
    }

    /// <summary>
    /// Runs-тест Вальда–Вольфовица по красному/чёрному (зелёный пропускается):
    /// наблюдено R серий против E[R]=2·n1·n2/(n1+n2)+1, Z = (R−E)/√Var.
    /// </summary>
    private static RouletteRuns ComputeRuns(IReadOnlyList<int> window, bool european)
    {
        var r = new RouletteRuns();
        int n1 = 0, n2 = 0, runs = 0, prev = -1;
        foreach (int x in window)
        {
            int cat = ColorIndex(x, european);
            // Green is dropped without resetting prev, so red, 0, red counts as one run.
            if (cat == 0) continue;
            if (cat == 1) n1++; else n2++;
            // prev starts at −1, so the first coloured spin always opens the first run.
            if (cat != prev) { runs++; prev = cat; }
        }

        int n = n1 + n2;
        r.N = n;
        r.Observed = runs;
        if (n <= 0) return r;

        // Example n1 = n2 = 10: Expected = 2·100/20 + 1 = 11. On a non-European wheel every
        // nonzero number is black, so n1 = 0 and Expected is 1.
        r.Expected = Round(2.0 * n1 * n2 / n + 1.0, 4);
        // Z keeps its default when either colour has fewer than 5 spins.
        if (n1 < 5 || n2 < 5 || n < 2) return r;

        double varN = 2.0 * n1 * n2 * (2.0 * n1 * n2 - n1 - n2) / ((double)n * n * (n - 1));
        // Continuing n1 = n2 = 10: Var = 2·100·180/(400·19) ≈ 4.74, so 6 observed runs give Z ≈ (6
        // − 11)/2.18 ≈ −2.30. Z is computed from the rounded Expected.
        if (varN > 0) r.Z = Round((runs - r.Expected) / Math.Sqrt(varN), 4);
        return r;
    }

    /// <summary>
    /// Автокорреляция lag-1: r = Σ(x_t−μ)(x_{t+1}−μ) / Σ(x_t−μ)².
    /// Короткое окно (n &lt; 20) = 0.
    /// </summary>
    private static double ComputeAutocorr1(IReadOnlyList<int> window)
    {
        int n = window.Count;
        // PriorObservations doubles here as the minimum window length.
        if (n < PriorObservations) return 0;

        double mean = 0;
        for (int i = 0; i < n; i++) mean += window[i];
        mean /= n;

        double num = 0, den = 0;
        // Treats the raw number values as a numeric series. den sums all n squared deviations,
        // while num pairs only the n − 1 neighbours.
        for (int t = 0; t < n; t++)
        {
            double d = window[t] - mean;
            den += d * d;
            if (t + 1 < n) num += d * (window[t + 1] - mean);
        }
        // A window of one repeated number gives den = 0 and returns 0. The clamp keeps the result
        // within −1..1.
        return den > 0 ? Math.Clamp(num / den, -1, 1) : 0;
    }

    /// <summary>
    /// 6 секторов (n ≥ 36) или 3, размером ⌈n/count⌉. Лучший/худший — по Z;
    /// EV сектора по сглаженной доле w = (hits+1)/(T+count), выплата n/size−1.
    /// </summary>
    private static RouletteSectors ComputeSectors(int[] counts, int total, int n)
    {
        int count = n >= 36 ? 6 : 3;
        // Sectors are contiguous ranges of number values starting at 0. n = 37 gives 0–6 … 28–34
        // plus a last sector of two (35–36); n = 10 gives 0–3, 4–7 and 8–9.
        int size = (int)Math.Ceiling(n / (double)count);

        var result = new RouletteSectors { Size = size, Count = count };
        RouletteSector? best = null, worst = null;
        double maxZ = double.NegativeInfinity;
        double minZ = double.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            int start = i * size;
            // With very small n fewer sectors are filled and the loop stops early, e.g. n = 2 has
            // size 1 and yields two sectors.
            if (start >= n) break;
            int s = Math.Min(size, n - start);

            int hits = 0;
            for (int v = start; v < start + s; v++) hits += counts[v];

            double exp = total * (double)s / n;
            double sd2 = Math.Sqrt(exp * (1.0 - (double)s / n));
            // An empty window gives exp = 0 and sd2 = 0, so every z is 0.
            double z = sd2 > 0 ? (hits - exp) / sd2 : 0;

            double payout = n / (double)s - 1.0;
            double w = (hits + 1.0) / (total + count);
            // Example with n = 37, T = 70 and a 7-number sector with 16 hits: payout = 37/7 − 1 ≈
            // 4.29, w = 17/76 ≈ 0.224, and EV ≈ 4.29·0.224 − 0.776 ≈ 0.18.
            double ev = payout * w - (1.0 - w);

            var sector = new RouletteSector
            {
                Start = start, Size = s, Hits = hits,
                Expected = Round(exp, 4), Z = Round(z, 4), Ev = Round(ev, 4),
            };
            if (z > maxZ) { maxZ = z; best = sector; }
            // Strict comparisons keep the first sector on ties, so when all z are equal, Best and
            // Worst are the same sector.
            if (z < minZ) { minZ = z; worst = sector; }
        }

        result.Best = best ?? new RouletteSector();
        result.Worst = worst ?? new RouletteSector();
        return result;
    }

    /// <summary>
    /// По номерам: pHat = (c+1)/(T+n); Wilson 95%; EV на единицу при выплате payout.
    /// Возвращает топ-5 по EV.
    /// </summary>
    private static List<RouletteEdge> ComputeEdges(int[] counts, int total, int n, int payout)
    {
        var all = new List<RouletteEdge>(n);
        if (total <= 0 || n < 2) return all;

        for (int v = 0; v < n; v++)
        {
            int hits = counts[v];
            // pHat adds one pseudo-hit per number (total + n in the denominator), while the Wilson
            // interval uses the raw hits/total.
            double pHat = (hits + 1.0) / (total + n);
            Wilson(hits, total, 1.96, out double lo, out double hi);
            // Every number is priced with the caller's payout. Example with n = 37, T = 100, 6
            // hits and payout 35: pHat = 7/137 ≈ 0.0511 and EV ≈ 35·0.0511 − 0.949 ≈ 0.84.
            all.Add(new RouletteEdge
            {
                Number = v, Hits = hits,
                PHat = Round(pHat, 4),
                Lo = Round(lo, 4), Hi = Round(hi, 4),
                Ev = Round(payout * pHat - (1.0 - pHat), 4),
            });
        }

        // The sort compares the already rounded Ev values.
        all.Sort((a, b) => b.Ev.CompareTo(a.Ev));
        if (all.Count > 5) all.RemoveRange(5, all.Count - 5);
        return all;
    }

    /// <summary>
    /// Walk-forward бэктест трёх режимов ставки (flat/kelly/percent): ставка на самый
    /// частый номер скользящего окна, только если χ² p ≤ 0.05 и EV > 0, иначе пропуск.
    /// Минимум наблюдений — minSamples.
    /// </summary>
    private static List<RouletteBacktest> ComputeBacktest(IReadOnlyList<int> window, int n, int lookback, int payout, int minSamples)
    {
        int minReq = Math.Max(1, minSamples);
        // A window that is too short yields a single flat entry with Final 1 and every spin
        // counted as a skip, instead of three mode entries.
        if (window.Count < minReq)
            return
            [
                new RouletteBacktest { Mode = "flat", Bets = 0, Wins = 0, Final = 1, MaxDrawdown = 0, Skip = window.Count },
            ];

        string[] modes = ["flat", "kelly", "percent"];
        var bankroll = new double[3];
        var peak = new double[3];
        var bets = new int[3];
        var wins = new int[3];
        var skips = new int[3];
        var maxDd = new double[3];
        // Each mode starts from 100 units, and Final later reports bankroll/100, so a Final of 1
        // means break-even.
        for (int i = 0; i < 3; i++)
        {
            bankroll[i] = 100.0;
            peak[i] = 100.0;
        }

        // Скользящее окно: кольцо + вектор счётчиков, частоты берутся до
        // добавления текущего значения (out-of-sample).
        int lb = Math.Clamp(lookback <= 0 ? 200 : lookback, 10, 5000);
        // win holds the counts of at most lb preceding spins, and ring keeps them in arrival order
        // so the oldest can be removed. total never exceeds lb, so when lb is below minReq no bet
        // is ever placed.
        var win = new int[n];
        var ring = new int[lb];
        int ringPos = 0;
        int ringLen = 0;
        long total = 0;

        for (int v = 0; v < window.Count; v++)
        {
            bool placed = true;
            // The decision for spin v uses only earlier spins; the current value joins the counts
            // at the end of the iteration.
            if (total >= minReq)
            {
                double expC = (double)total / n;
                double chi2 = 0;
                for (int i = 0; i < n; i++)
                {
                    double d = win[i] - expC;
                    chi2 += d * d / expC;
                }

                if (ChiSqP(chi2, n - 1) <= 0.05)
                {
                    // Самый частый номер, при равенстве — меньший.
                    int bestVal = 0;
                    for (int i = 1; i < n; i++)
                    {
                        if (win[i] > win[bestVal]) bestVal = i;
                    }

                    // Example with n = 37, payout 35 and total 40: pHat = (k + 1)/77 must exceed
                    // 1/36 for EV > 0, so the leading number needs at least 2 hits.
                    double pHat = (win[bestVal] + 1.0) / (total + n);
                    double ev = payout * pHat - (1.0 - pHat);
                    if (ev > 0)
                    {
                        // placed is cleared only when a bet is evaluated; otherwise every mode
                        // gets one skip below.
                        placed = false;
                        bool isWin = window[v] == bestVal;
                        for (int m = 0; m < 3; m++)
                        {
                            // Kelly example: EV 0.8 with payout 35 gives 0.8/35 ≈ 2.3% of that
                            // mode's bankroll, capped at 5%. Percent stakes 1% with a 0.1 floor,
                            // and flat stakes 1 unit.
                            double stake = modes[m] switch
                            {
                                "kelly" => Math.Clamp(ev / payout, 0, 0.05) * bankroll[m],
                                "percent" => Math.Max(0.1, 0.01 * bankroll[m]),
                                _ => 1.0,
                            };
                            if (stake > bankroll[m]) stake = bankroll[m];
                            // Only a bankroll already at zero reaches this, and it skips that mode
                            // alone while the others keep betting.
                            if (stake <= 0) { skips[m]++; continue; }

                            bets[m]++;
                            if (isWin)
                            {
                                // A win adds the net gain stake × payout, since the stake itself
                                // was never deducted.
                                bankroll[m] += stake * payout;
                                wins[m]++;
                            }
                            else
                            {
                                bankroll[m] -= stake;
                            }

                            if (bankroll[m] > peak[m])
                            {
                                peak[m] = bankroll[m];
                            }
                            else if (peak[m] > 0)
                            {
                                // Drawdown is measured from the running peak after each bet, e.g.
                                // peak 120 and bankroll 90 give 0.25.
                                double dd = (peak[m] - bankroll[m]) / peak[m];
                                if (dd > maxDd[m]) maxDd[m] = dd;
                            }
                        }
                    }
                }
            }

            if (placed)
            {
                for (int m = 0; m < 3; m++) skips[m]++;
            }

            // Eviction must come before the write below, because once the ring is full, ringPos
            // points at the oldest slot that is about to be overwritten.
            if (ringLen == lb)
            {
                win[ring[ringPos]]--;
                total--;
            }
            else
            {
                ringLen++;
            }

            ring[ringPos] = window[v];
            ringPos = (ringPos + 1) % lb;
            win[window[v]]++;
            total++;
        }

        var list = new List<RouletteBacktest>(3);
        for (int m = 0; m < 3; m++)
        {
            list.Add(new RouletteBacktest
            {
                Mode = modes[m], Bets = bets[m], Wins = wins[m],
                Final = Round(bankroll[m] / 100.0, 4),
                MaxDrawdown = Round(maxDd[m], 4), Skip = skips[m],
            });
        }

        return list;
    }

    /// <summary> Wilson 95%: p̃=(p+z²/2n)/(1+z²/n), half=z·√(p(1−p)/n+z²/4n²)/(1+z²/n). </summary>
    private static void Wilson(int hits, int total, double z, out double lo, out double hi)
    {
        lo = 0;
        hi = 0;
        if (total <= 0) return;

        // Example with 0 hits out of 100: center ≈ 0.0185 and half ≈ 0.0185, so the interval is
        // 0..0.037 even with no hits.
        double p = hits / (double)total;
        double denom = 1 + z * z / total;
        double center = (p + z * z / (2.0 * total)) / denom;
        double half = z * Math.Sqrt(p * (1 - p) / total + z * z / (4.0 * total * total)) / denom;
        lo = Math.Clamp(center - half, 0, 1);
        hi = Math.Clamp(center + half, 0, 1);
    }

    /// <summary>
    /// Полный список ставок (на европейском колесе: номера, улицы, сикслайны, дюжины,
    /// колонки, цвета, половины, чёт/нечёт; иначе только номера): сглаженная доля pHat,
    /// EV, pEdge и Z против порога типа ставки (<see cref="ZCritFor"/>).
    /// Сортировка: подтверждённые первыми, затем pEdge×EV ↓ с тай-брейком EV;
    /// обрезка до BetTop.
    /// </summary>
    private static List<RouletteBetCandidate> ComputeBets(int[] counts, int total, int n, int payout,
        double bankroll, string stakeMode, int kellyPercent, int flatStake, int chipMin, int chipMax, int chipStep)
    {
        var bets = new List<RouletteBetCandidate>(80);
        // With no data the list stays empty, which BuildTopPick and AdviceFromBets turn into
        // no-bet results.
        if (total <= 0 || n < 2) return bets;

        // Guarantees chipMin ≤ chipMax, so the Math.Clamp calls below cannot throw.
        if (chipMax < chipMin) chipMax = chipMin;
        // A null or empty mode falls back to kelly. Other text is compared trimmed and lower-case,
        // and anything but flat takes the Kelly path in ComputeChipStake.
        string mode = string.IsNullOrEmpty(stakeMode) ? "kelly" : stakeMode.Trim().ToLowerInvariant();
        // kellyPercent becomes a 0.01..1 multiplier, e.g. 25 → 0.25, 0 → 0.01 and 250 → 1.
        double kelly = Math.Clamp(kellyPercent, 1, 100) / 100.0;

        if (n == 37)
        {
            // Straight bets use the caller's payout; the outside bets below use fixed payouts of
            // 11, 5, 2 and 1, and none of them include 0.
            for (int v = 0; v < n; v++)
                AddBet("straight", $"№{v}", 1, payout, v, counts[v]);
            // Twelve streets (1–3 … 34–36) and six sixlines (1–6 … 31–36). With the numbers,
            // dozens, columns and six even-money bets, that makes 67 candidates.
            for (int start = 1; start <= 34; start += 3)
                AddBet("street", $"{start}-{start + 2}", 3, 11, start, SumCounts(counts, start, start + 2));
            for (int start = 1; start <= 31; start += 6)
                AddBet("sixline", $"{start}-{start + 5}", 6, 5, start, SumCounts(counts, start, start + 5));
            for (int d = 0; d < 3; d++)
            {
                int start = 1 + d * 12;
                AddBet("dozen", $"{d + 1}-я дюжина", 12, 2, start, SumCounts(counts, start, start + 11));
            }
            for (int c = 0; c < 3; c++)
            {
                int start = 1 + c;
                int sum = 0;
                // Column c covers c+1, c+4, … up to 36.
                for (int v = start; v <= 36; v += 3) sum += counts[v];
                AddBet("column", $"{c + 1}-я колонка", 12, 2, start, sum);
            }
            int red = 0, black = 0;
            for (int v = 1; v <= 36; v++)
            {
                if (EuropeanRed[v]) red += counts[v];
                else black += counts[v];
            }
            // First carries a representative number for the bet (1 for red, 2 for black), which
            // the advice reports as its Value.
            AddBet("red", "красное", 18, 1, 1, red);
            AddBet("black", "чёрное", 18, 1, 2, black);
            AddBet("high", "19-36", 18, 1, 19, SumCounts(counts, 19, 36));
            AddBet("low", "1-18", 18, 1, 1, SumCounts(counts, 1, 18));
            int even = 0, odd = 0;
            for (int v = 1; v <= 36; v++)
            {
                if ((v & 1) == 0) even += counts[v];
                else odd += counts[v];
            }
            AddBet("even", "чёт", 18, 1, 2, even);
            AddBet("odd", "нечёт", 18, 1, 1, odd);
        }
        else
        {
            for (int v = 0; v < n; v++)
                AddBet("straight", $"№{v}", 1, payout, v, counts[v]);
        }

        void AddBet(string type, string label, int size, int betPayout, int first, int hits)
        {
            double ps = size / (double)n;
            if (ps <= 0) return;

            // Shrinkage adds 20 pseudo-observations at the fair rate. Example with n = 37, T = 100
            // and a straight bet with 8 hits: ps ≈ 0.0270, priorW ≈ 0.54, and pHat ≈ 8.54/120 ≈
            // 0.0712.
            double priorW = ps * PriorObservations;
            double pHat = (hits + priorW) / (total + PriorObservations);
            double sdB = Math.Sqrt(Math.Max(0, pHat * (1 - pHat)) / (total + PriorObservations));

            double zCrit = ZCritFor(type);

            double evB = betPayout * pHat - (1.0 - pHat);
            // pEdge is the normal probability that the true rate beats break-even 1/(payout+1). In
            // the example, sdB ≈ 0.0235 and (0.0712 − 0.0278)/0.0235 ≈ 1.85, giving pEdge ≈ 0.97
            // and EV ≈ 1.56.
            double pEdge = sdB > 0 ? NormalCdf((pHat - 1.0 / (betPayout + 1)) / sdB) : (pHat > 1.0 / (betPayout + 1) ? 1 : 0);
            double expBin = total * ps;
            double sdBin = Math.Sqrt(Math.Max(0, expBin * (1 - ps)));
            // This z compares raw hits with the binomial expectation, not with pHat. Here 8 hits
            // against 2.70 expected with sd ≈ 1.62 gives z ≈ 3.27, above the straight threshold of
            // 3.2, so the bet is confirmed.
            double z = sdBin > 0 ? (hits - expBin) / sdBin : 0;
            double lift = pHat / ps;

            bool sig = evB > 0 && pEdge >= 0.6 && z >= zCrit;
            // Probe means positive EV and pEdge ≥ 0.6 without reaching the z threshold. Everything
            // else is none and carries stake 0.
            string tier = sig ? "confirmed" : (evB > 0 && pEdge >= 0.6 ? "probe" : "none");
            int stake;
            switch (tier)
            {
                case "confirmed":
                    stake = ComputeChipStake(true, betPayout, pHat, bankroll, mode, kelly, flatStake, chipMin, chipMax, chipStep);
                    break;
                case "probe":
                    // A probe always stakes exactly chipMin.
                    stake = chipMin;
                    break;
                default:
                    stake = 0;
                    break;
            }

            bets.Add(new RouletteBetCandidate
            {
                Type = type, Label = label, Size = size, Payout = betPayout, Hits = hits,
                Fair = Round(ps, 4), PHat = Round(pHat, 4), Lift = Round(lift, 4),
                Ev = Round(evB, 4), PEdge = Round(pEdge, 4), Z = Round(z, 4),
                ZCrit = zCrit, Significant = sig, Confirmed = sig, Tier = tier,
                Stake = stake, EvChips = Round(stake * evB, 1), First = first,
            });
        }

        bets.Sort((a, b) =>
        {
            // Confirmed bets always lead, so any confirmed bet ends up at index 0.
            if (a.Confirmed != b.Confirmed) return a.Confirmed ? -1 : 1;
            // Non-positive EV scores 0, so such bets fall behind every positive one and are
            // ordered among themselves by EV.
            double ka = a.Ev > 0 ? a.PEdge * a.Ev : 0;
            double kb = b.Ev > 0 ? b.PEdge * b.Ev : 0;
            int cmp = kb.CompareTo(ka);
            return cmp != 0 ? cmp : b.Ev.CompareTo(a.Ev);
        });
        // Only the top six survive, and they include none-tier bets when fewer than six have an
        // edge.
        if (bets.Count > BetTop) bets.RemoveRange(BetTop, bets.Count - BetTop);
        return bets;
    }

    private static int SumCounts(int[] counts, int from, int to)
    {
        int sum = 0;
        // Sums the inclusive range from..to, cut off at the array end.
        for (int v = from; v <= to && v < counts.Length; v++) sum += counts[v];
        return sum;
    }

    /// <summary>
    /// Размер ставки в фишках: flat — фиксированный; иначе доля Келли (не более 5%)
    /// × kelly × банк, округление до шага, зажим min..max.
    /// </summary>
    private static int ComputeChipStake(bool significant, int payout, double pHat, double bankroll, string mode,
        double kelly, int flatStake, int chipMin, int chipMax, int chipStep)
    {
        // Non-significant bets get nothing here; the probe tier sets its chip amount separately.
        if (!significant) return 0;
        if (chipStep <= 0) chipStep = 1;
        if (mode == "flat") return Math.Clamp(flatStake, chipMin, chipMax);

        // f is the Kelly fraction for a bet paying payout-to-1, capped at 5%.
        double f = Math.Clamp((payout * pHat - (1.0 - pHat)) / payout, 0, 0.05);
        if (bankroll <= 0 || payout <= 0) return 0;
        // Example with f ≈ 0.0446, kelly 0.25, bankroll 1,000,000 and step 1000: ≈ 11.16 steps
        // rounds to 11, so the stake is 11,000. A tiny f is lifted to chipMin, while a
        // non-positive bankroll or payout returns 0.
        return (int)Math.Clamp(Math.Round(f * kelly * bankroll / chipStep, MidpointRounding.AwayFromZero) * chipStep,
            chipMin, chipMax);
    }

    /// <summary>
    /// Главная рекомендация рулетки: первая подтверждённая ставка в списке
    /// (сортировка уже по pEdge×EV), иначе первая проба минимальной фишкой.
    /// Если перевеса нет — «не ставить».
    /// </summary>
    private static RoulettePick BuildTopPick(List<RouletteBetCandidate> bets)
    {
        RouletteBetCandidate? best = null, probe = null;
        foreach (var b in bets)
        {
            if (b.Tier == "confirmed") { best = b; break; }
            // probe keeps the first probe seen before the loop stops at a confirmed bet, which the
            // sort places at the head.
            probe ??= b.Tier == "probe" ? b : null;
        }
        var pick = best ?? probe;
        if (pick is null)
        {
            // With no pick, the reason quotes the head's pEdge, or 0 for an empty list.
            double pe = bets.Count > 0 ? bets[0].PEdge : 0;
            string peS = pe.ToString("0.00", CultureInfo.InvariantCulture);
            return new RoulettePick
            {
                Type = "none", Label = "не ставить", Tier = "none", Stake = 0,
                PEdge = Round(pe, 4),
                Reason = $"перевеса нет: лучший pEdge={peS}, EV отрицательный или в пределах шума",
            };
        }

        string zS = pick.Z.ToString("0.0", CultureInfo.InvariantCulture);
        string zcS = pick.ZCrit.ToString("0.0", CultureInfo.InvariantCulture);
        // The format always shows a sign, e.g. 1.5 → +1.50 and −0.2 → -0.20.
        string evS = pick.Ev.ToString("+0.00;-0.00", CultureInfo.InvariantCulture);
        string why = best is not null
            ? $"подтверждено: z={zS} ≥ порога {zcS}, EV {evS}×"
            : $"не подтверждено: z={zS} < порога {zcS}, проба минимальной фишкой";

        return new RoulettePick
        {
            Type = pick.Type, Label = pick.Label, Tier = pick.Tier,
            Stake = pick.Stake, PEdge = pick.PEdge,
            Ev = pick.Ev, EvChips = pick.EvChips,
            Z = pick.Z, ZCrit = pick.ZCrit, Hits = pick.Hits,
            PHat = pick.PHat, Fair = pick.Fair, Payout = pick.Payout, Size = pick.Size,
            Reason = why,
        };
    }

    /// <summary>Совет по первой ставке из списка (главный сигнал окна).</summary>
    private static RouletteAdvice AdviceFromBets(List<RouletteBetCandidate> bets)
    {
        if (bets.Count == 0) return RouletteAdvice.Skip("нет данных");

        // Advice always reads the head only. A probe at the head yields Mode skip while Stake
        // still carries its chipMin amount.
        var best = bets[0];
        string ev = best.Ev.ToString("+0.00;-0.00", CultureInfo.InvariantCulture);
        string pe = best.PEdge.ToString("0.00", CultureInfo.InvariantCulture);
        string z = best.Z.ToString("0.0", CultureInfo.InvariantCulture);

        return new RouletteAdvice
        {
            Mode = best.Significant ? "bet" : "skip",
            Kind = best.Type,
            Value = best.First,
            Stake = best.Stake,
            Ev = best.Ev,
            Confidence = best.PEdge,
            Note = $"{best.Type} {best.Label} pEdge={pe} ev={ev}× z={z} (порог {best.ZCrit.ToString("0.0", CultureInfo.InvariantCulture)})",
        };
    }

    /// <summary> Порог z по типу ставки: номер 3.2, улица 2.9, сикслайн 2.8, остальные 2.6. </summary>
    private static double ZCritFor(string type) => type switch
    {
        "straight" => 3.2,
        "street" => 2.9,
        "sixline" => 2.8,
        _ => 2.6,
    };

    /// <summary> CDF стандартного нормального распределения. </summary>
    private static double NormalCdf(double x)
    {
        double u = x / Math.Sqrt(2);
        double a = Math.Abs(u);
        double t = 1 / (1 + 0.3275911 * a);
        // y approximates erf(|u|) as a fixed polynomial in t times exp(−a²). Since Φ(x) = (1 +
        // erf(x/√2))/2, the sign of u picks the half.
        double y = 1 - ((((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t) - 0.284496736) * t + 0.254829592)
                 * t * Math.Exp(-a * a);
        return u >= 0 ? 0.5 * (1 + y) : 0.5 * (1 - y);
    }

    /// <summary> P(X² ≥ chi2) для df степеней свободы, регуляризованная Q(df/2, chi2/2). </summary>
    public static double ChiSqP(double chi2, int df)
    {
        // A chi2 of 0 or less, or NaN, returns 1, and df ≤ 0 returns 0. Compute passes df = n − 1,
        // e.g. 36 on the European wheel.
        if (double.IsNaN(chi2) || chi2 <= 0) return 1;
        if (df <= 0) return 0;
        return GammaQ(df / 2.0, chi2 / 2.0);
    }

    /// <summary>
    /// Upper regularized incomplete gamma Q(a, x).
    /// </summary>
    private static double GammaQ(double a, double x)
    {
        if (double.IsNaN(a) || double.IsNaN(x)) return 0;
        if (x <= 0) return 1;
        // Below a + 1 the series for P converges quickly and Q = 1 − P; above it, the continued
        // fraction gives Q directly.
        if (x < a + 1) return 1 - GammaSeries(a, x);
        return GammaContinuedFraction(a, x);
    }

    private static double GammaSeries(double a, double x)
    {
        double ap = a;
        double sum = 1 / a;
        double del = sum;
        for (int n = 0; n < 1000; n++)
        {
            ap++;
            del *= x / ap;
            sum += del;
            // Stops when a term adds less than 1e-14 of the running sum, or after 1000 terms.
            if (Math.Abs(del) < Math.Abs(sum) * 1e-14) break;
        }
        // Multiplies the sum by e^−x · x^a / Γ(a), computed through logarithms so that large a or
        // x do not overflow.
        return sum * Math.Exp(-x + a * Math.Log(x) - LogGamma(a));
    }

    private static double GammaContinuedFraction(double a, double x)
    {
        double b = x + 1 - a;
        // Modified Lentz evaluation. c starts huge, and c and d are floored at 1e-300 so no step
        // divides by zero.
        double c = 1e300;
        double d = 1 / b;
        double h = d;
        for (int n = 1; n <= 1000; n++)
        {
            double an = -n * (n - a);
            b += 2;
            d = an * d + b;
            if (Math.Abs(d) < 1e-300) d = 1e-300;
            c = b + an / c;
            if (Math.Abs(c) < 1e-300) c = 1e-300;
            d = 1 / d;
            double del = d * c;
            h *= del;
            // Stops when a factor differs from 1 by less than 1e-14, or after 1000 iterations.
            if (Math.Abs(del - 1) < 1e-14) break;
        }
        return Math.Exp(-x + a * Math.Log(x) - LogGamma(a)) * h;
    }

    /// <summary>
    /// ln Γ(x) from a fixed coefficient series. Values of x below 0.5 are first mapped through the
    /// reflection formula Γ(x)Γ(1−x) = π/sin(πx).
    /// </summary>
    private static double LogGamma(double x)
    {
        double[] g = [0.99999999999980993, 676.5203681218851, -1259.1392167224028,
            771.32342877765313, -176.61502916214059, 12.507343278686905,
            -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7];
        if (x < 0.5) return Math.Log(Math.PI / Math.Sin(Math.PI * x)) - LogGamma(1 - x);

        x -= 1;
        double a = g[0];
        double t = x + 7.5;
        for (int i = 1; i < g.Length; i++) a += g[i] / (x + i);
        return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(a);
    }

    /// <summary>
    /// On a non-European wheel, and for numbers above 36, every nonzero number is black.
    /// </summary>
    private static int ColorIndex(int number, bool european)
    {
        if (number == 0) return 0;                                 // green
        if (european && number <= 36 && EuropeanRed[number]) return 1; // red
        return 2;                                                  // black
    }

    private static string ColorName(int index) => index switch
    {
        0 => "green",
        1 => "red",
        _ => "black",
    };

    /// <summary>
    /// Maps NaN and ±∞ to 0 so every reported field stays finite; midpoints round away from zero.
    /// </summary>
    private static double Round(double value, int digits)
        => double.IsNaN(value) || double.IsInfinity(value)
            ? 0
            : Math.Round(value, digits, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Formats in the invariant culture with at most three decimals and no trailing zeros, e.g. 1.5
    /// → 1.5.
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
