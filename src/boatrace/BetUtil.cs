/*
 * Two numeric helpers for bet data. 投票数推定 searches for the smallest integer total that is
 * consistent with every selection's rounded odds. DistributeAmount splits an integer stake across
 * odds so that each payout comes out near equal. Both methods are static and share no state.
 */
using System;
using System.Collections.Generic;

namespace boatrace
{
    public class BetUtil
    {
        /// <summary>
        /// Search state for one selection: odds is in units of 1/40, n is the trial count, and
        /// [min, max] is the range of totals that count allows. Elements built without the loop get
        /// n = 1 and an unbounded max, so they never constrain the search.
        /// </summary>
        class 投票数要素
        {
            public long odds, n, min, max;

            public 投票数要素(long odds, bool needLoop = true)
            {
                this.odds = odds;
                if (needLoop)
                    n = 0;
                else
                {
                    max = long.MaxValue;
                    min = 1;
                    n = 1;
                }
            }
        }
        public static long[] 投票数推定(Dictionary<string,データ> 買い目, long gmin = 1)
        {
            var arr = new 投票数要素[買い目.Count];
            int n = -1;

            foreach (var item in 買い目)
            {
                // Odds are rounded to fortieths, so 2.5 becomes 100. Odds of 399960 units (9999)
                // or more skip the search.
                var odds = (long)(item.Value.オッズ * 40.0 + 0.5);
                arr[++n] = new 投票数要素( odds, odds < (400000 - 40));
            }

            if (gmin < 1)
                gmin = 0;

            // Each pass raises gmin to the largest lower bound among elements whose range falls
            // below it, and passes repeat until no element does. Example with 100 units and gmin
            // 1: n = 1 gives [4,3], n = 2 gives [7,6], n = 3 gives [10,10], so gmin becomes 10.
            for (int i = 1,flag; ; ++i)
            {
                flag = 0;
                for (n = 0; n < arr.Length; n++) 
                {
                    if (arr[n].max < gmin)
                    {
                        flag = 1;
                        var e = arr[n];
                        // The upper edge uses the next displayable odds: one tick of 4 units (0.1)
                        // below 40000 units, and 40 units (1.0) from there up. b is the first n
                        // whose upper edge can reach gmin.
                        long b = (gmin * 30) / (e.odds + (e.odds < 40000 ? 4 : 40));
                        if (e.n == b || (gmin * 30) % (e.odds + (e.odds < 40000 ? 4 : 40)) != 0)
                            e.n = b + 1;
                        else
                            e.n = b;
                        for (;;++e.n)
                        {
                            // max is the last integer strictly below n times the upper odds over
                            // 30. After the increment below, min is the ceiling of n times the
                            // odds over 30.
                            long odds = e.n * (e.odds + (e.odds < 40000 ? 4 : 40));
                            e.max = odds / 30;
                            if (0 == (odds % 30))
                                --e.max;
                            odds = e.n * e.odds;
                            e.min = odds / 30;

                            if (gmin <= e.max)
                            {
                                if (0 == odds % 30 || (++e.min) <= e.max)
                                    break;
                            }
                        }
                        if (gmin < e.min)
                            gmin = e.min;
                    }
                }
                // The search gives up with an exception once the pass counter reaches 10000.
                if (10000 <= i)
                    throw new Exception($"解が見つかりません");
                if (0 == flag)
                    break;
            }

            // The returned pair is the converged gmin and the smallest upper bound over all
            // elements.
            long lmax = arr[0].max;
            for (n = 1; n < arr.Length; ++n)
            {
                if (arr[n].max < lmax)
                    lmax = arr[n].max;
            }
            return new long[] { gmin, lmax };
        }

        /// <summary>
        /// Each amount is proportional to synthetic / odds, where synthetic is the reciprocal of
        /// the summed reciprocals of the positive odds. For example, odds {2, 4} with amount 10
        /// give synthetic 4/3 and amounts {7, 3}. The result is null when amount cannot give every
        /// entry at least 1.
        /// </summary>
        public static int[] DistributeAmount(out double synthetic, double[] odds, int amount)
        {
            synthetic = 0.0;
            if (amount < odds.Length)
                return null;
            for (int i = 0, c = 0;  ;  i++)
            {
                if (odds.Length <= i)
                {
                    synthetic = 1.0 / synthetic;
                    var r = new int[odds.Length];
                    // When no odds are positive, c equals the length and the stake is split
                    // evenly, rounded.
                    if (c == odds.Length)
                    {
                        int x = (int)(amount / (double)odds.Length + 0.5);
                        for (i = 0; i < odds.Length; ++i)
                            r[i] = x;
                        return r;
                    }
                    // Non-positive odds and amounts that round to 0 get 1 each, so rounding can
                    // overshoot the total.
                    for (i = c = 0; i< odds.Length; c+=r[i++])
                        if (odds[i] <= 0 ||
                            0 == (r[i] = (int)(amount * synthetic / odds[i] + 0.5)))
                            r[i] = 1;
                    if (amount < c)
                    {
                        // The entry whose payout at r - 0.5 exceeds the target z by the most loses
                        // one unit first. Its key then grows by its odds, and it stays queued
                        // while r is above 1. The result is null if nothing is left to trim.
                        double z = synthetic * amount;
                        var ls = new List<KeyValuePair<int, double>>();
                        for (i=0; i< odds.Length; ++i)
                        {
                            if (1 < r[i])
                                ls.Add(new KeyValuePair<int, double>(i, z - (r[i] - 0.5) * odds[i]));
                        }
                        while(true)
                        {
                            if (ls.Count == 0)
                                return null;
                            ls.Sort((a, b) => a.Value.CompareTo(b.Value));
                            i = ls[0].Key;
                            --r[i];
                            if (--c == amount)
                                return r;
                            if (1 < r[i])
                                ls.Add(new KeyValuePair<int, double>(i, ls[0].Value + odds[i]));
                            ls.RemoveAt(0);
                        }
                    }
                    // A total below amount is returned as is.
                    return r;
                }
                if (0 < odds[i])
                    synthetic += 1.0 / odds[i];
                else
                    ++c;
            }
        }
    }
}
