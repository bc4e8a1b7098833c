/*
 * Immutable holders for race data: odds entries keyed by a bet string, a per-boat result row, a
 * payout row, and 履歴データ, which groups seven odds tables under one timestamp. Only the 人気 fields of
 * データ and データ2 can change after construction, and only from code in the same assembly.
 */
using System;
using System.Collections.Generic;

namespace boatrace
{
    //オッズデータを格納
    public class データ
    {
        public string 買い目 { get; }
        public double オッズ { get; }
        public int 人気 { get; internal set; }

        public データ(string 買い目, double オッズ)
        {
            this.買い目 = 買い目;
            this.オッズ = オッズ;
            // 人気 starts at zero and stays zero until assembly code sets it, so zero means no rank
            // has been assigned yet.
            this.人気 = 0;
        }
    }

    public class データ2
    {
        public string 買い目 { get; }
        public double 最小オッズ { get; }
        public double 最大オッズ { get; }
        public int 人気 { get; internal set; }

        /// <summary>
        /// Unlike データ, this type holds an odds range as two doubles; the constructor does not check
        /// that 最小オッズ is at most 最大オッズ.
        /// </summary>
        public データ2(string 買い目, double 最小オッズ, double 最大オッズ)
        {
            this.買い目 = 買い目;
            this.最小オッズ = 最小オッズ;
            this.最大オッズ = 最大オッズ;
            this.人気 = 0;
        }
    }

    public class 着順要素
    {
        public Lane 枠 { get; }

        public string レースタイム { get; }

        public string 着 { get; }

        public 着順要素(
            string 枠,
            string レースタイム,
            string 着)
        {
            // The lane string is converted once here via BoatDef.ToLane, while the time and
            // placing stay as raw strings.
            this.枠 = BoatDef.ToLane(枠);
            this.レースタイム = レースタイム;
            this.着 = 着;
        }
    }

    public class 払戻金要素
    {
        public string 勝ち目 { get; }

        public int 払戻金 { get; }

        public int 人気 { get; }

        public 払戻金要素(
            string 勝ち目,
            int 払戻金,
            int 人気)
        {
            this.勝ち目 = 勝ち目;
            this.払戻金 = 払戻金;
            this.人気 = 人気;
        }
    }


    public class 履歴データ
    {
        public DateTime 更新時刻 { get; }
        public IReadOnlyDictionary<string, データ> 単勝買い目 { get; }
        public IReadOnlyDictionary<string, データ2> 複勝買い目 { get; }
        public IReadOnlyDictionary<string, データ> 二連単買い目 { get; }
        public IReadOnlyDictionary<string, データ> 二連複買い目 { get; }
        public IReadOnlyDictionary<string, データ2> 拡連複買い目 { get; }
        public IReadOnlyDictionary<string, データ> 三連単買い目 { get; }
        public IReadOnlyDictionary<string, データ> 三連複買い目 { get; }

        public 履歴データ(
            DateTime 更新時刻,
            IReadOnlyDictionary<string, データ> 単勝買い目,
            IReadOnlyDictionary<string, データ2> 複勝買い目,
            IReadOnlyDictionary<string, データ> 二連単買い目,
            IReadOnlyDictionary<string, データ> 二連複買い目,
            IReadOnlyDictionary<string, データ2> 拡連複買い目,
            IReadOnlyDictionary<string, データ> 三連単買い目,
            IReadOnlyDictionary<string, データ> 三連複買い目)
        {
            // The dictionaries are stored as given, not copied and not null-checked, so changes
            // made through the underlying collections remain visible here.
            this.更新時刻 = 更新時刻;

            this.単勝買い目 = 単勝買い目;
            this.複勝買い目 = 複勝買い目;
            this.二連単買い目 = 二連単買い目;

            this.二連複買い目 = 二連複買い目;
            this.拡連複買い目 = 拡連複買い目;
            this.三連単買い目 = 三連単買い目;

            this.三連複買い目 = 三連複買い目;
        }
    }
}
