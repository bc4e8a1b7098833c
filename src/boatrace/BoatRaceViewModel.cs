/*
 * Declares five enumerations of codes and two read-only interfaces. One interface exposes a
 * racer's profile and statistics. The other exposes a race, with per-lane lookups, queries by
 * string key or by rank, and result lists.
 */
using System;
using System.Collections.Generic;

namespace boatrace
{
    /// <summary>
    /// Values are explicit: 0 for トップページ, 1 to 24 for the named members in order, and 25 for 不明. An
    /// integer outside 0 to 25 cast to this type names no member.
    /// </summary>
    public enum JyoCode
    {
        トップページ = 0
        , 桐生 = 1, 戸田 = 2, 江戸川 = 3, 平和島 = 4, 多摩川 = 5
        , 浜名湖 = 6, 蒲郡 = 7, 常滑 = 8, 津 = 9, 三国 = 10
        , びわこ = 11, 住之江 = 12, 尼崎 = 13, 鳴門 = 14, 丸亀 = 15
        , 児島 = 16, 宮島 = 17, 徳山 = 18, 下関 = 19, 若松 = 20
        , 芦屋 = 21, 福岡 = 22, 唐津 = 23, 大村 = 24
        , 不明 = 25
    }

    /// <summary>
    /// Only 白 is numbered, and the rest follow in order. That gives 1 to 6 for the six named
    /// members and 7 for 不明, so (Lane)3 is 赤.
    /// </summary>
    public enum Lane
    {
        白 = 1, 黒, 赤, 青, 黄, 緑
        , 不明
    }

    /// <summary>
    /// Numbered from 1, so スクリプト is 10 and 不明 is 11. A default-initialized value of 0 matches no
    /// member.
    /// </summary>
    public enum VoteMethod
    {
        通常投票 = 1
        , ボックス投票
        , フォーメーション投票
        , フォーメーションA投票
        , フォーメーションB投票
        , オッズ通常投票
        , オッズ人気順投票
        , オッズ高配当順投票
        , オッズ選手抽出投票
        , スクリプト
        , 不明
    }

    /// <summary>
    /// 単勝 is 1 through 三連複 at 7, then 不明 is 8, and 0 matches no member.
    /// </summary>
    public enum Kachishiki
    {
        単勝 = 1, 複勝, 二連単, 二連複, 拡連複, 三連単, 三連複
        , 不明
    }

    /// <summary>
    /// No values are given, so ノーマル is 0 and ミッドナイト is 4. Inside namespace boatrace, this name
    /// binds to this enum ahead of System.TimeZone from the using directive.
    /// </summary>
    public enum TimeZone
    {
        ノーマル, モーニング, サマータイム, ナイター, ミッドナイト
    }

    /// <summary>
    /// Every member is a getter, so holders of this view cannot change the racer through it.
    /// </summary>
    public interface レーサービュー
    {
        int 早見 { get; }
        int 枠番 { get; }
        int 登録番号 { get; }
        string 氏名 { get; }
        string 級別 { get; }
        bool 欠場 { get; }
        bool 女性 { get; }
        string 支部 { get; }
        string 出身地 { get; }
        int 年齢 { get; }
        double 体重 { get; }
        int フライング数 { get; }
        int 出遅れ数 { get; }
        double 平均スタートタイミング { get; }
        double 全国勝率 { get; }
        double 全国二連対率 { get; }
        double 全国三連対率 { get; }
        double 当地勝率 { get; }
        double 当地二連対率 { get; }
        double 当地三連対率 { get; }
        int モーター番号 { get; }
        double モーター二連対率 { get; }
        double モーター三連対率 { get; }
        int ボート番号 { get; }
        double ボート二連対率 { get; }
        double ボート三連対率 { get; }
        IReadOnlyList<簡易結果> 今節結果 { get; }
        string 展示タイム { get; }
        string チルト { get; }
        string プロペラ { get; }
        double 調整重量 { get; }
        string[] 部品交換 { get; }
        前走成績要素 前走成績 { get; }
        DateTime 生年月日 { get; }
        int 身長 { get; }
        string 血液型 { get; }
        int 登録期 { get; }
        IReadOnlyList<double> コース別進入率 { get; }
        IReadOnlyList<IReadOnlyList<double>> コース別3連対率 { get; }
        IReadOnlyList<double> コース別平均スタートタイミング { get; }
        IReadOnlyList<double> コース別スタート順 { get; }
        string 集計期間 { get; }
        IReadOnlyDictionary<string, string> 期別成績 { get; }
    }

    /// <summary>
    /// Read-only race view. 枠番 takes either an int slot or a Lane, and Lane's values 1 to 6 match
    /// the int form numerically.
    /// </summary>
    public interface レースビュー
    {
        JyoCode 開催場 { get; }
        int レース番号 { get; }
        string レース名 { get; }
        string レースコード { get; }
        bool 中止 { get; }
        DateTime 締切予定時刻 { get; }
        string タイトル名 { get; }
        string 日次 { get; }
        TimeZone 開催時間帯 { get; }
        string 開催期間 { get; }
        レースグレード グレード { get; }
        bool ルーキーシリーズ { get; }
        bool オールレディース { get; }
        bool ヴィーナスシリーズ { get; }
        レーサービュー 枠番(int 枠);
        レーサービュー 枠番(Lane 枠);
        IReadOnlyList<KeyValuePair<Lane, string>> スタート展示 { get; }
        IReadOnlyDictionary<string, string> 事前気象情報 { get; }
        IReadOnlyList<string> 予想フォーカス { get; }
        string 自信度 { get; }
        レーサービュー 印(string 印);
        DateTime 単複勝更新時刻 { get; }
        データ 単勝買い目(string 買い目);
        データ2 複勝買い目(string 買い目);
        DateTime 二連単複更新時刻 { get; }
        データ 二連単買い目(string 買い目);
        データ 二連複買い目(string 買い目);
        DateTime 拡連複更新時刻 { get; }
        データ2 拡連複買い目(string 買い目);
        DateTime 三連単更新時刻 { get; }
        データ 三連単買い目(string 買い目);
        DateTime 三連複更新時刻 { get; }
        データ 三連複買い目(string 買い目);
        IReadOnlyList<履歴データ> 履歴 { get; }
        bool オッズ選択(int n);
        DateTime 結果取得時刻 { get; }
        IReadOnlyList<着順要素> 着順 { get; }
        IReadOnlyList<払戻金要素> 三連単払戻 { get; }
        IReadOnlyList<払戻金要素> 三連複払戻 { get; }
        IReadOnlyList<払戻金要素> 二連単払戻 { get; }
        IReadOnlyList<払戻金要素> 二連複払戻 { get; }
        IReadOnlyList<払戻金要素> 単勝払戻 { get; }
        IReadOnlyList<払戻金要素> 拡連複払戻 { get; }
        IReadOnlyList<払戻金要素> 複勝払戻 { get; }
        IReadOnlyList<Lane> 返還 { get; }
        string 決まり手 { get; }
        string 備考 { get; }
        IReadOnlyList<KeyValuePair<Lane, string>> スタート情報 { get; }
        IReadOnlyDictionary<string, string> 水面気象情報 { get; }
        bool 注目 { get; }
        /// <summary>
        /// These take a rank n, unlike the lookups above, which take a string key.
        /// </summary>
        データ 単勝人気(int n);
        データ 二連単人気(int n);
        データ 二連複人気(int n);
        データ 三連単人気(int n);
        データ 三連複人気(int n);
        データ 買い目(string 買い目);
    }
}
