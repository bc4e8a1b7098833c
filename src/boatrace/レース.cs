/*
 * Holds one boat race's schedule, entrants, forecast, pre-race information, odds for seven bet
 * types with their timed history, and results, and mirrors all of it in a per-race JSON cache
 * file. The constructors fill the state from that cache when it exists, otherwise from the day's
 * race list, and FromObject and ToObject convert between the properties and the nested
 * dictionaries and lists that JSON parses and stringifies. DownloadImmediately decides which
 * worker threads to start; each thread runs a Download method that fetches a page, scrapes it with
 * CheatHtml, stores the parsed values, posts a message to the open form and in some cases rewrites
 * the cache. ReflectRaceInfo fills every odds table at once from a RaceInfo feed and appends a
 * snapshot to 履歴s, and 締切オッズ推定 uses the snapshots from the last six minutes to estimate 三連単 odds
 * at the deadline. The sync lock orders odds and history changes against ToObject so that a cache
 * write sees one consistent set.
 */
using Custom;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace boatrace
{
    public class レース : レースビュー
    {
        /// <summary>
        /// Lock object shared by the scraping methods, ReflectRaceInfo and ToObject; each takes it
        /// around odds and history changes so that a cache write serializes one matching set of
        /// update times and odds tables.
        /// </summary>
        protected object sync;
        public JyoCode 開催場 { get; }
        public int レース番号 { get; }
        /// <summary>
        /// Other races handed to the first constructor. When a scraped deadline row differs, 共通情報
        /// and Download結果 rewrite 締切予定時刻 on each race in it, and each racer's ReflectTheOtherNo
        /// reads it. It is null for races built with the three-argument constructor, and then only
        /// this race's own deadline is corrected.
        /// </summary>
        internal Dictionary<int, レース> レース一覧 { get; private set; }
        public string レース名 => $"{レース番号}R";
        /// <summary>
        /// Venue code as an integer, a space, then the race number, for example "12 5" for race 5
        /// at venue 12; it prefixes every log line this class writes.
        /// </summary>
        public string レースコード => $"{(int)開催場} {レース番号}";
        public bool 中止 { get; internal set; }
        public DateTime 締切予定時刻 { get; internal set; }
        public override string ToString() => $"{締切予定時刻:yyyyMMdd} {開催場} {レース名}";
        internal int _testCount { get; set; }
        internal int _testBalance { get; set; }
        internal int _voteCount { get; set; }
        internal int _voteBalance { get; set; }
        internal int testCount { get; set; }
        internal int testBalance { get; set; }
        internal int voteCount { get; set; }
        internal int voteBalance { get; set; }
        internal Cache cache;
        /// <summary>
        /// The cache file name is the deadline date as yyyyMMdd, the venue code and the race
        /// number, for example "&lt;yyyyMMdd&gt; 12 5.json", so each race on each day gets its own
        /// file.
        /// </summary>
        internal string CacheName => $"{締切予定時刻:yyyyMMdd} {(int)開催場} {レース番号}.json";
        internal string cachepath => cache.cachepath;
        /// <summary>
        /// Serializes the whole race through ToObject, which takes the sync lock itself, so callers
        /// may hold sync or not, as the lock is reentrant on the same thread.
        /// </summary>
        internal void CacheWrite() => cache.Write(JSON.Stringify(ToObject()));
        /// <summary>
        /// Reloads state from the cache file. When there is no file, the race is marked not
        /// cancelled and every odds and result time is reset.
        /// </summary>
        internal void CacheRead()
        {
            var s = cache.Read();
            if (s == null)
            {
                中止 = false;
                // new DateTime(0) equals DateTime.MinValue, so ToObject writes null odds slots for
                // these types and DownloadImmediately sees every odds type as stale and schedules
                // it.
                結果取得時刻 = 単複勝更新時刻 = 二連単複更新時刻 = 三連複更新時刻 = 拡連複更新時刻 = 三連単更新時刻 = new DateTime(0);
                return;
            }
            // FromObject catches errors after its first cast; this catch mainly handles a parse
            // failure or a root that is not a dictionary, and resets the cache.
            try { FromObject(new JSON().Parse(s)); }
            catch (Exception e)
            {
                cache.Reset();
                AppUtil.Put(AppUtil.caution, $"{cachepath} {e.Message}");
            }
        }
        /// <summary>
        /// Turns a single-odds table into a map from bet string to its odds number; a null table
        /// becomes null, which ToObject writes as a JSON null.
        /// </summary>
        internal static object 買い目2Object(IReadOnlyDictionary<string, データ> 買い目)
        {
            if (買い目 == null) return null;
            var map = new Dictionary<string, object>();
            foreach (var key in 買い目.Keys) map.Add(key, 買い目[key].オッズ);
            return map;
        }
        /// <summary>
        /// Two-value tables (複勝, 拡連複) serialize each bet as a two-element list [最小オッズ, 最大オッズ], the
        /// shape Object2買い目2 reads back.
        /// </summary>
        internal static object 買い目2Object(IReadOnlyDictionary<string, データ2> 買い目)
        {
            if (買い目 == null) return null;
            var map = new Dictionary<string, object>();
            foreach (var key in 買い目.Keys) map.Add(key, new List<object>() { 買い目[key].最小オッズ, 買い目[key].最大オッズ });
            return map;
        }
        /// <summary>
        /// Rebuilds a single-odds table from a parsed JSON map. The value may come back as a double
        /// or as a long, for example 12 rather than 12.0, so both are accepted; anything else
        /// throws an invalid cast.
        /// </summary>
        protected static Dictionary<string, データ> Object2買い目(object obj)
        {
            var result = new Dictionary<string, データ>();
            foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)obj)
                result.Add(pair.Key, new データ(pair.Key, pair.Value.GetType() == typeof(double) ? (double)pair.Value : (long)pair.Value));
            return result;
        }
        /// <summary>
        /// Reads the [min, max] lists written by the データ2 overload of 買い目2Object, again accepting
        /// double or long for each element.
        /// </summary>
        protected static Dictionary<string, データ2> Object2買い目2(object obj)
        {
            var result = new Dictionary<string, データ2>();
            foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)obj)
            {
                var map = (List<object>)pair.Value;
                result.Add(pair.Key, new データ2(pair.Key, map[0].GetType() == typeof(double) ? (double)map[0] : (long)map[0], map[1].GetType() == typeof(double) ? (double)map[1] : (long)map[1]));
            }
            return result;
        }
        /// <summary>
        /// Each payout becomes [勝ち目, 払戻金, 人気] in that order; Object2払戻 depends on this position
        /// order.
        /// </summary>
        protected static object 払戻2Object(IReadOnlyList<払戻金要素> 払戻)
        {
            if (払戻 == null) return null;
            var list = new List<object>();
            foreach (var x in 払戻) list.Add(new List<object>() { x.勝ち目, x.払戻金, x.人気 });
            return list;
        }
        /// <summary>
        /// Payout and popularity come back from JSON as longs and are narrowed to int; the result
        /// is read-only.
        /// </summary>
        protected static IReadOnlyList<払戻金要素> Object2払戻(object obj)
        {
            var result = new List<払戻金要素>();
            foreach (List<object> list in (List<object>)obj) result.Add(new 払戻金要素((string)list[0], (int)(long)list[1], (int)(long)list[2]));
            return result.AsReadOnly();
        }
        /// <summary>
        /// Null becomes an empty string; any non-string value throws an invalid cast.
        /// </summary>
        protected string TrimNullOrString(object str) => str == null ? "" : ((string)str).Trim();
        /// <summary>
        /// Applies a parsed cache object to this race. Keys that may be absent are checked with
        /// ContainsKey, while deadLineTime, cancel, raceTitle, raceDays and odds are required. Any
        /// failure inside the try is logged, the cache file is deleted, and this is returned with
        /// whatever fields were already set.
        /// </summary>
        internal レース FromObject(object json)
        {
            // This cast sits outside the try, so a root that is not a dictionary throws to the
            // caller instead of deleting the file.
            var root = (Dictionary<string, object>)json;
            try
            {
                履歴データ オッズ共通;
                // Only HH:mm is stored, so the date comes from the current 締切予定時刻; the constructor
                // sets that date before it calls this method.
                締切予定時刻 = DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + (string)root["deadLineTime"]);
                中止 = (bool)root["cancel"];
                タイトル名 = (string)root["raceTitle"];
                日次 = (string)root["raceDays"];
                // The timeZone key acts as the marker for the whole block of event fields. The
                // three series flags are true exactly when their keys exist, matching ToObject,
                // which writes them only when true.
                if (root.ContainsKey("timeZone"))
                {
                    開催時間帯 = (TimeZone)(int)(long)root["timeZone"];
                    開催期間 = (string)root["eventPeriod"];
                    グレード = (レースグレード)(int)(long)root["grade"];
                    ルーキーシリーズ = root.ContainsKey("isRookie");
                    オールレディース = root.ContainsKey("isLady");
                    ヴィーナスシリーズ = root.ContainsKey("isVenus");
                }
                if (root.ContainsKey("注目")) 注目 = (bool)root["注目"];
                // Missing means the default of six set bits, one per racer still needing course
                // records.
                if (root.ContainsKey("gradesForEachCourse")) goalコース別成績 = (int)(long)root["gradesForEachCourse"];
                // Racers are numbered 1..n in list order, and each is built before its own
                // FromObject reads the rest of its entry.
                if (root.ContainsKey("racer"))
                {
                    var racers = new List<レーサー>();
                    foreach (Dictionary<string, object> info in (List<object>)root["racer"])
                    {
                        var racer = new レーサー(this, racers.Count + 1, (int)(long)info["id"], TrimNullOrString(info["classification"]), TrimNullOrString(info["name"]), (bool)info["woman"]);
                        racers.Add(racer);
                        racer.FromObject(info);
                    }
                    選手s = racers.ToArray();
                }
                if (root.ContainsKey("prospects"))
                {
                    // A prospects key with a null value keeps 予想フォーカス unchanged, so 印s is rebuilt
                    // only when there is a list.
                    if (root.ContainsKey("confidence")) 自信度 = (string)root["confidence"];
                    if (root["prospects"] != null)
                    {
                        var prospects = new List<string>();
                        foreach (string str in (List<object>)root["prospects"]) prospects.Add(str);
                        予想フォーカス = prospects.AsReadOnly();
                        印s = 4 <= 予想フォーカス.Count ? new ReadOnlyDictionary<string, レーサービュー>(new Dictionary<string, レーサービュー>()
                        {
                            { "◎", 選手s[予想フォーカス[0][0] - 0x31] },
                            { "◯", 選手s[予想フォーカス[3][0] - 0x31] },
                            { "△", 選手s[予想フォーカス[3][2] - 0x31] },
                            { "✕", 選手s[予想フォーカス[2][2] - 0x31] },
                        }) : null;
                    }
                }
                // lastInformation and preWeatherInformation are read only when 直前情報確定 is true,
                // matching ToObject, which writes them under the same condition.
                直前情報確定 = root.ContainsKey("lastInformationConfirmed") ? (bool)root["lastInformationConfirmed"] : false;
                if (直前情報確定)
                {
                    var infos = new List<KeyValuePair<Lane, string>>();
                    foreach (Dictionary<string, object> info in (List<object>)root["lastInformation"]) infos.Add(new KeyValuePair<Lane, string>(BoatDef.ToLane((string)info["lane"]), (string)info["startExhibition"]));
                    スタート展示 = infos.AsReadOnly();
                    if (root.ContainsKey("preWeatherInformation"))
                    {
                        var weather = new Dictionary<string, string>();
                        foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)root["preWeatherInformation"]) weather.Add(pair.Key, (string)pair.Value);
                        事前気象情報 = new ReadOnlyDictionary<string, string>(weather);
                    }
                }
                // オッズ共通 becomes the first history snapshot and fills any odds table the odds array
                // leaves empty below.
                オッズ共通 = null;
                if (root.ContainsKey("history"))
                {
                    履歴s = new List<履歴データ>();
                    // Each history entry is [HH:mm, 単勝, 複勝, 二連単, 二連複, 拡連複, 三連単, 三連複], with 複勝 and
                    // 拡連複 holding the [min, max] form.
                    foreach (List<object> list in (List<object>)root["history"]) 履歴s.Add(new 履歴データ(DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd " + (string)list[0])), Object2買い目(list[1]), Object2買い目2(list[2]), Object2買い目(list[3]), Object2買い目(list[4]), Object2買い目2(list[5]), Object2買い目(list[6]), Object2買い目(list[7])));
                    if (0 < 履歴s.Count) オッズ共通 = 履歴s.First();
                }
                // The odds array has 12 slots: time, 単勝, 複勝; time, 二連単, 二連複; time, 拡連複; time, 三連単;
                // time, 三連複. A null time slot keeps that group's current update time.
                var odds = (List<object>)root["odds"];
                単勝買い目s = 二連単買い目s = 二連複買い目s = 三連単買い目s = 三連複買い目s = null;
                複勝買い目s = 拡連複買い目s = null;
                switch ((string)odds[0])
                {
                    case null: break;
                    default:
                        // ToObject writes DateTime.MaxValue as "23:59", so that text maps back to
                        // MaxValue; the download threads compare against that value to decide a
                        // cache write.
                        単複勝更新時刻 = (string)odds[0] != "23:59" ? DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + (string)odds[0]) : DateTime.MaxValue;
                        if (odds[1] != null) 単勝買い目s = Object2買い目(odds[1]);
                        if (odds[2] != null) 複勝買い目s = Object2買い目2(odds[2]);
                        break;
                }
                // If either table of the pair is missing, both tables and their time are taken
                // from the first snapshot together, so the pair keeps one update time.
                if (オッズ共通 != null)
                {
                    if (単勝買い目s == null || 複勝買い目s == null)
                    {
                        単勝買い目s = オッズ共通.単勝買い目;
                        複勝買い目s = オッズ共通.複勝買い目;
                        単複勝更新時刻 = オッズ共通.更新時刻;
                    }
                }
                // Popularity lists are derived only after the fallback, so they rank the tables
                // actually kept; 複勝 and 拡連複 get no ranking.
                単勝人気s = 単勝買い目s == null ? null : OddsSort(単勝買い目s);
                switch ((string)odds[3])
                {
                    case null: break;
                    default:
                        二連単複更新時刻 = (string)odds[3] != "23:59" ? DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + (string)odds[3]) : DateTime.MaxValue;
                        if (odds[4] != null) 二連単買い目s = Object2買い目(odds[4]);
                        if (odds[5] != null) 二連複買い目s = Object2買い目(odds[5]);
                        break;
                }
                if (オッズ共通 != null)
                {
                    if (二連単買い目s == null || 二連複買い目s == null)
                    {
                        二連単買い目s = オッズ共通.二連単買い目;
                        二連複買い目s = オッズ共通.二連複買い目;
                        二連単複更新時刻 = オッズ共通.更新時刻;
                    }
                }
                二連単人気s = 二連単買い目s == null ? null : OddsSort(二連単買い目s);
                二連複人気s = 二連複買い目s == null ? null : OddsSort(二連複買い目s);
                switch ((string)odds[6])
                {
                    case null: break;
                    default:
                        拡連複更新時刻 = (string)odds[6] != "23:59" ? DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + (string)odds[6]) : DateTime.MaxValue;
                        if (odds[7] != null) 拡連複買い目s = Object2買い目2(odds[7]);
                        break;
                }
                // 拡連複 and the three-boat types stand alone, so each falls back on its own.
                if (オッズ共通 != null && 拡連複買い目s == null)
                {
                    拡連複買い目s = オッズ共通.拡連複買い目;
                    拡連複更新時刻 = オッズ共通.更新時刻;
                }
                switch ((string)odds[8])
                {
                    case null: break;
                    default:
                        三連単更新時刻 = (string)odds[8] != "23:59" ? DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + (string)odds[8]) : DateTime.MaxValue;
                        if (odds[9] != null) 三連単買い目s = Object2買い目(odds[9]);
                        break;
                }
                if (オッズ共通 != null && 三連単買い目s == null)
                {
                    三連単買い目s = オッズ共通.三連単買い目;
                    三連単更新時刻 = オッズ共通.更新時刻;
                }
                三連単人気s = 三連単買い目s == null ? null : OddsSort(三連単買い目s);
                switch ((string)odds[10])
                {
                    case null: break;
                    default:
                        三連複更新時刻 = (string)odds[10] != "23:59" ? DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + (string)odds[10]) : DateTime.MaxValue;
                        if (odds[11] != null) 三連複買い目s = Object2買い目(odds[11]);
                        break;
                }
                if (オッズ共通 != null && 三連複買い目s == null)
                {
                    三連複買い目s = オッズ共通.三連複買い目;
                    三連複更新時刻 = オッズ共通.更新時刻;
                }
                三連複人気s = 三連複買い目s == null ? null : OddsSort(三連複買い目s);

                // The refund list is [HH:mm, 単勝, 複勝, 二連単, 二連複, 拡連複, 三連単, 三連複], in the order
                // 結果2Object writes it.
                if (root.ContainsKey("refund"))
                {
                    var refund = (List<object>)root["refund"];
                    結果取得時刻 = DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + (string)refund[0]);
                    単勝払戻 = Object2払戻(refund[1]);
                    複勝払戻 = Object2払戻(refund[2]);
                    二連単払戻 = Object2払戻(refund[3]);
                    二連複払戻 = Object2払戻(refund[4]);
                    拡連複払戻 = Object2払戻(refund[5]);
                    三連単払戻 = Object2払戻(refund[6]);
                    三連複払戻 = Object2払戻(refund[7]);
                }
                // startInformation, rejection and winningTrick are read only inside the result
                // branch; 結果2Object writes them only when 着順 is set.
                if (root.ContainsKey("result"))
                {
                    var result = new List<着順要素>();
                    foreach (List<object> list in (List<object>)root["result"]) result.Add(new 着順要素((string)list[0], (string)list[1], (string)list[2]));
                    着順 = result.AsReadOnly();
                    if (root.ContainsKey("startInformation"))
                    {
                        var info = new List<KeyValuePair<Lane, string>>();
                        foreach (Dictionary<string, object> dic in (List<object>)root["startInformation"]) info.Add(new KeyValuePair<Lane, string>(BoatDef.ToLane((string)dic["lane"]), (string)dic["startExhibition"]));
                        スタート情報 = info.AsReadOnly();
                    }
                    if (root.ContainsKey("rejection"))
                    {
                        var lanes = new List<Lane>();
                        foreach (object str in (List<object>)root["rejection"]) lanes.Add(BoatDef.ToLane((string)str));
                        返還 = lanes.AsReadOnly();
                    }
                    決まり手 = (string)root["winningTrick"];
                }
                if (root.ContainsKey("weatherInformation"))
                {
                    var weather = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)root["weatherInformation"]) weather.Add(pair.Key, (string)pair.Value);
                    水面気象情報 = new ReadOnlyDictionary<string, string>(weather);
                }
                if (root.ContainsKey("note")) 備考 = (string)root["note"];
            }
            catch (Exception e)
            {
                AppUtil.Put(AppUtil.caution, $"{cache.cachepath} {e.Message} Trace {e.StackTrace}");
                // The broken cache file is removed so that the next CacheWrite rebuilds it from
                // the state that survived.
                System.IO.File.Delete(cache.cachepath);
            }
            return this;
        }
        /// <summary>
        /// Appends result data to a root being built. Refunds are written only when 三連単払戻 exists,
        /// and start information, refunds-of-lane (返還) and 決まり手 only when 着順 exists.
        /// </summary>
        internal void 結果2Object(Dictionary<string, object> root)
        {
            if (三連単払戻 != null)
            {
                var refund = new List<object>();
                root.Add("refund", refund);
                refund.Add(結果取得時刻.ToString("HH:mm"));
                refund.Add(払戻2Object(単勝払戻));
                refund.Add(払戻2Object(複勝払戻));
                refund.Add(払戻2Object(二連単払戻));
                refund.Add(払戻2Object(二連複払戻));
                refund.Add(払戻2Object(拡連複払戻));
                refund.Add(払戻2Object(三連単払戻));
                refund.Add(払戻2Object(三連複払戻));
            }
            if (着順 != null)
            {
                var result = new List<object>();
                root.Add("result", result);
                // Each finish row is [枠, レースタイム, 着], the order FromObject passes back to the 着順要素
                // constructor.
                foreach (var obj in 着順) result.Add(new List<object>() { obj.枠.ToString(), obj.レースタイム, obj.着 });
                if (スタート情報 != null)
                {
                    result = new List<object>();
                    root.Add("startInformation", result);
                    foreach (var pair in スタート情報)
                    {
                        var dic = new Dictionary<string, object>();
                        result.Add(dic);
                        dic.Add("lane", pair.Key.ToString());
                        dic.Add("startExhibition", pair.Value);
                    }
                }
                if (返還 != null)
                {
                    result = new List<object>();
                    root.Add("rejection", result);
                    foreach (var lane in 返還) result.Add(lane.ToString());
                }
                root.Add("winningTrick", 決まり手);
            }
            if (水面気象情報 != null)
            {
                var weather = new Dictionary<string, object>();
                root.Add("weatherInformation", weather);
                foreach (KeyValuePair<string, string> pair in 水面気象情報) weather.Add(pair.Key, pair.Value);
            }
            // ToObject never adds "note" before this call, so the replace branch only matters when
            // a caller passes a root that already has one.
            if (root.ContainsKey("note"))
            {
                if ((string)root["note"] != 備考) root["note"] = 備考;
            }
            else root.Add("note", 備考);
        }
        /// <summary>
        /// Builds the dictionary that CacheWrite stringifies, the exact shape FromObject reads
        /// back. Plain fields go first, racers are wrapped so a racer failure only logs, and
        /// history and odds are read under sync so that a concurrent download cannot change them
        /// between slots.
        /// </summary>
        internal object ToObject()
        {
            var root = new Dictionary<string, object>();
            root.Add("deadLineTime", 締切予定時刻.ToString("HH:mm"));
            root.Add("cancel", 中止);
            root.Add("raceTitle", タイトル名);
            root.Add("raceDays", 日次);
            root.Add("timeZone", (int)開催時間帯);
            root.Add("eventPeriod", 開催期間);
            root.Add("grade", (int)グレード);
            if (ルーキーシリーズ) root.Add("isRookie", true);
            if (オールレディース) root.Add("isLady", true);
            if (ヴィーナスシリーズ) root.Add("isVenus", true);
            root.Add("注目", 注目);
            root.Add("gradesForEachCourse", goalコース別成績);
            // A racer's own ToObject failure is logged and leaves "racer" partly filled or
            // missing, while the rest of the race still serializes.
            try
            {
                if (選手s != null)
                {
                    var racers = new List<object>();
                    root.Add("racer", racers);
                    foreach (var racer in 選手s) racers.Add(racer.ToObject());
                }
                else root.Add("racer", null);
            }
            catch (Exception e) { AppUtil.Put(AppUtil.caution, e.Message); }
            // confidence is written only with the forecast, so FromObject reads it only when
            // prospects exists.
            if (予想フォーカス != null)
            {
                root.Add("confidence", 自信度);
                var prospects = new List<object>();
                root.Add("prospects", prospects);
                foreach (string line in 予想フォーカス) prospects.Add(line);
            }

            root.Add("lastInformationConfirmed", 直前情報確定);
            if (直前情報確定)
            {
                var list = new List<object>();
                root.Add("lastInformation", list);
                foreach (var pair in スタート展示)
                {
                    var dic = new Dictionary<string, object>();
                    list.Add(dic);
                    dic.Add("lane", pair.Key.ToString());
                    dic.Add("startExhibition", pair.Value);
                }
                if (事前気象情報 != null && 0 < 事前気象情報.Count)
                {
                    var dic = new Dictionary<string, object>();
                    root.Add("preWeatherInformation", dic);
                    foreach (KeyValuePair<string, string> pair in 事前気象情報) dic.Add(pair.Key, pair.Value);
                }
            }
            // Download methods and ReflectRaceInfo change update times and tables under the same
            // lock, so the odds slots match the history copied here.
            lock (sync)
            {
                if (履歴s != null)
                {
                    var history = new List<object>();
                    root.Add("history", history);
                    foreach (var x in 履歴s)
                    {
                        var list = new List<object>();
                        history.Add(list);
                        list.Add(x.更新時刻.ToString("HH:mm"));
                        list.Add(買い目2Object(x.単勝買い目));
                        list.Add(買い目2Object(x.複勝買い目));
                        list.Add(買い目2Object(x.二連単買い目));
                        list.Add(買い目2Object(x.二連複買い目));
                        list.Add(買い目2Object(x.拡連複買い目));
                        list.Add(買い目2Object(x.三連単買い目));
                        list.Add(買い目2Object(x.三連複買い目));
                    }
                }

                var odds = new List<object>();
                root.Add("odds", odds);
                // MinValue marks a type never fetched; its slots become nulls so that FromObject
                // leaves that type's fields untouched.
                if (単複勝更新時刻 != DateTime.MinValue)
                {
                    odds.Add(単複勝更新時刻.ToString("HH:mm"));
                    odds.Add(買い目2Object(単勝買い目s));
                    odds.Add(買い目2Object(複勝買い目s));
                }
                else { odds.Add(null); odds.Add(null); odds.Add(null); }
                if (二連単複更新時刻 != DateTime.MinValue)
                {
                    odds.Add(二連単複更新時刻.ToString("HH:mm"));
                    odds.Add(買い目2Object(二連単買い目s));
                    odds.Add(買い目2Object(二連複買い目s));
                }
                else { odds.Add(null); odds.Add(null); odds.Add(null); }
                if (拡連複更新時刻 != DateTime.MinValue)
                {
                    odds.Add(拡連複更新時刻.ToString("HH:mm"));
                    odds.Add(買い目2Object(拡連複買い目s));
                }
                else { odds.Add(null); odds.Add(null); }
                if (三連単更新時刻 != DateTime.MinValue)
                {
                    odds.Add(三連単更新時刻.ToString("HH:mm"));
                    odds.Add(買い目2Object(三連単買い目s));
                }
                else { odds.Add(null); odds.Add(null); }
                if (三連複更新時刻 != DateTime.MinValue)
                {
                    odds.Add(三連複更新時刻.ToString("HH:mm"));
                    odds.Add(買い目2Object(三連複買い目s));
                }
                else { odds.Add(null); odds.Add(null); }
            }
            // Results are added last and are not covered by the sync lock.
            結果2Object(root);
            return root;
        }
        public string タイトル名 { get; private set; }
        public string 日次 { get; private set; }
        public TimeZone 開催時間帯 { get; private set; }
        public string 開催期間 { get; private set; }
        public レースグレード グレード { get; private set; }
        public bool ルーキーシリーズ { get; private set; }
        public bool オールレディース { get; private set; }
        public bool ヴィーナスシリーズ { get; private set; }
        /// <summary>
        /// One bit per racer slot, six set at the start; CreateDownloadThreadコース別成績 clears a bit
        /// when that racer no longer needs course records.
        /// </summary>
        internal int goalコース別成績 = 0b111111;
        /// <summary>
        /// Time of the last 直前情報 thread creation; CreateDownloadThread直前情報 uses it to allow at most
        /// one start per minute.
        /// </summary>
        private DateTime lastDl_直前情報 = DateTime.MinValue;
        /// <summary>
        /// Deadlines of every race at this venue, index 0 for race 1, taken from the last scraped
        /// or reported schedule.
        /// </summary>
        internal DateTime[] 締切予定時刻テーブル { get; private set; } = null;
        public レーサー[] 選手s { get; private set; }
        /// <summary>
        /// 枠 is 1-based; null comes back when racers are unknown or 枠 exceeds the count, and values
        /// below 1 are expected not to be passed.
        /// </summary>
        public レーサービュー 枠番(int 枠)
        {
            if (選手s == null || 選手s.Length < 枠) return null;
            return 選手s[枠 - 1];
        }
        public レーサービュー 枠番(Lane 枠) => 枠番((int)枠);
        public IReadOnlyList<KeyValuePair<Lane, string>> スタート展示 { get; private set; }
        public IReadOnlyDictionary<string, string> 事前気象情報 { get; private set; }
        public bool 直前情報確定 { get; private set; } = false;
        public IReadOnlyList<string> 予想フォーカス { get; private set; }
        public string 自信度 { get; private set; }
        internal IReadOnlyDictionary<string, レーサービュー> 印s { get; private set; } = null;
        /// <summary>
        /// 印s stays null until at least four forecast lines were read, so this call expects it to
        /// be set.
        /// </summary>
        public レーサービュー 印(string 印)
        {
            if (!印s.TryGetValue(印, out var result)) return null;
            return result;
        }

        public DateTime 単複勝更新時刻 { get; private set; }
        public IReadOnlyDictionary<string, データ> 単勝買い目s { get; private set; }
        /// <summary>
        /// Returns null for an unknown bet; the table itself must already be loaded, as must the
        /// tables of the similar lookups below.
        /// </summary>
        public データ 単勝買い目(string 買い目)
        {
            if (!単勝買い目s.TryGetValue(買い目, out var result)) return null;
            return result;
        }
        public IReadOnlyDictionary<string, データ2> 複勝買い目s { get; private set; }
        public データ2 複勝買い目(string 買い目)
        {
            if (!複勝買い目s.TryGetValue(買い目, out var result)) return null;
            return result;
        }

        public DateTime 二連単複更新時刻 { get; private set; }
        public IReadOnlyDictionary<string, データ> 二連単買い目s { get; private set; }
        public データ 二連単買い目(string 買い目)
        {
            if (!二連単買い目s.TryGetValue(買い目, out var result)) return null;
            return result;
        }
        public IReadOnlyDictionary<string, データ> 二連複買い目s { get; private set; }
        public データ 二連複買い目(string 買い目)
        {
            if (!二連複買い目s.TryGetValue(買い目, out var result)) return null;
            return result;
        }

        public DateTime 拡連複更新時刻 { get; private set; }
        public IReadOnlyDictionary<string, データ2> 拡連複買い目s { get; private set; }
        public データ2 拡連複買い目(string 買い目)
        {
            if (!拡連複買い目s.TryGetValue(買い目, out var result)) return null;
            return result;
        }

        public DateTime 三連単更新時刻 { get; private set; }
        public IReadOnlyDictionary<string, データ> 三連単買い目s { get; private set; }
        public データ 三連単買い目(string 買い目)
        {
            if (!三連単買い目s.TryGetValue(買い目, out var result)) return null;
            return result;
        }
        public DateTime 三連複更新時刻 { get; private set; }
        public IReadOnlyDictionary<string, データ> 三連複買い目s { get; private set; }
        public データ 三連複買い目(string 買い目)
        {
            if (!三連複買い目s.TryGetValue(買い目, out var result)) return null;
            return result;
        }

        /// <summary>
        /// A read-only wrapper over the current list; ReflectRaceInfo replaces the list rather than
        /// appending to it, so a wrapper obtained earlier keeps showing the older snapshots.
        /// </summary>
        public IReadOnlyList<履歴データ> 履歴 => 履歴s?.AsReadOnly();

        List<履歴データ> 履歴s = null;
        /// <summary>
        /// Switches every current odds table and update time to one snapshot and re-ranks the
        /// single-odds types; OddsSort writes the new ranks into that snapshot's データ objects.
        /// </summary>
        internal void オッズ選択(履歴データ 履歴)
        {
            単複勝更新時刻 = 二連単複更新時刻 = 拡連複更新時刻 = 三連複更新時刻 = 三連単更新時刻 = 履歴.更新時刻;
            単勝人気s = OddsSort(単勝買い目s = 履歴.単勝買い目);
            複勝買い目s = 履歴.複勝買い目;
            二連単人気s = OddsSort(二連単買い目s = 履歴.二連単買い目);
            二連複人気s = OddsSort(二連複買い目s = 履歴.二連複買い目);
            拡連複買い目s = 履歴.拡連複買い目;
            三連単人気s = OddsSort(三連単買い目s = 履歴.三連単買い目);
            三連複人気s = OddsSort(三連複買い目s = 履歴.三連複買い目);
        }
        /// <summary>
        /// Selects the snapshot taken n minutes before the deadline; with a 15:00 deadline, n = 2
        /// looks for 14:58. n = 0 selects the newest snapshot. It returns false only when history
        /// exists and no snapshot has that time.
        /// </summary>
        public bool オッズ選択(int n)
        {
            if (履歴s == null) return true;

            if (n == 0)
            {
                // Matching on 三連単更新時刻 detects that the newest snapshot is already shown and avoids
                // a pointless re-rank.
                if (0 < 履歴s.Count && (履歴s.Last().更新時刻 != 三連単更新時刻)) オッズ選択(履歴s.Last());
                return true;
            }
            var dt = 締切予定時刻.AddMinutes(-n);
            if (dt == 三連単更新時刻) return true;
            foreach (var x in 履歴s) if (x.更新時刻 == dt) { オッズ選択(x); return true; }
            return false;
        }

        public DateTime 結果取得時刻 { get; private set; }
        public IReadOnlyList<着順要素> 着順 { get; private set; }
        public IReadOnlyList<払戻金要素> 三連単払戻 { get; private set; }
        public IReadOnlyList<払戻金要素> 三連複払戻 { get; private set; }
        public IReadOnlyList<払戻金要素> 二連単払戻 { get; private set; }
        public IReadOnlyList<払戻金要素> 二連複払戻 { get; private set; }
        public IReadOnlyList<払戻金要素> 単勝払戻 { get; private set; }
        public IReadOnlyList<払戻金要素> 拡連複払戻 { get; private set; }
        public IReadOnlyList<払戻金要素> 複勝払戻 { get; private set; }
        public IReadOnlyList<Lane> 返還 { get; internal set; }
        public string 決まり手 { get; private set; }
        public string 備考 { get; private set; }

        public IReadOnlyList<KeyValuePair<Lane, string>> スタート情報 { get; internal set; }
        public IReadOnlyDictionary<string, string> 水面気象情報 { get; private set; }

        public bool 注目 { get; set; }

        public IReadOnlyList<データ> 単勝人気s { get; private set; }
        /// <summary>
        /// n is 1-based: n = 1 gives the favourite and a value past the end gives null. The list
        /// must be set, and n must be at least 1.
        /// </summary>
        public データ 単勝人気(int n)
        {
            if (単勝人気s.Count >= n) return 単勝人気s[n - 1];
            return null;
        }

        public IReadOnlyList<データ> 二連単人気s { get; private set; }
        public データ 二連単人気(int n)
        {
            if (二連単人気s.Count >= n) return 二連単人気s[n - 1];
            return null;
        }
        public IReadOnlyList<データ> 二連複人気s { get; private set; }
        public データ 二連複人気(int n)
        {
            if (二連複人気s.Count >= n) return 二連複人気s[n - 1];
            return null;
        }

        public IReadOnlyList<データ> 三連単人気s { get; private set; }
        public データ 三連単人気(int n)
        {
            if (三連単人気s.Count >= n) return 三連単人気s[n - 1];
            return null;
        }
        public IReadOnlyList<データ> 三連複人気s { get; private set; }
        public データ 三連複人気(int n)
        {
            if (三連複人気s.Count >= n) return 三連複人気s[n - 1];
            return null;
        }

        /// <summary>
        /// Resolves a bet string, replacing any mark ◎◯△✕ with that racer's 枠番. Length picks the
        /// table: 1 is 単勝, 3 is 二連単 when the middle char is '-' and 二連複 otherwise, and 5 does the
        /// same for three boats. With ◎ on 枠1 and ◯ on 枠3, "◎-◯" becomes "1-3" in 二連単.
        /// </summary>
        public データ 買い目(string 買い目)
        {
            var 目 = 買い目;
            foreach (char c in "◎◯△✕")
            {
                var s = c.ToString();
                if (印s != null && 印s.ContainsKey(s)) 目 = 目.Replace(s, 印s[s].枠番.ToString());
            }
            IReadOnlyDictionary<string, データ> dic = null;
            // 複勝 and 拡連複 hold データ2 and cannot be reached here; any other length returns null.
            switch (目.Length)
            {
                case 1:
                    dic = 単勝買い目s;
                    break;
                case 3:
                    dic = 目[1] == '-' ? 二連単買い目s : 二連複買い目s;
                    break;
                case 5:
                    dic = 目[1] == '-' ? 三連単買い目s : 三連複買い目s;
                    break;
            }
            if (dic != null && dic.ContainsKey(目)) return dic[目];
            return null;
        }

        public delegate void noArgDelegate();
        /// <summary>
        /// Static hook invoked when a scraped schedule moved any deadline; left null, nothing is
        /// notified.
        /// </summary>
        internal static noArgDelegate SendRescheduled { get; set; } = null;

        /// <summary>
        /// Index into Coefficients chosen by the last 締切オッズ推定 call, 0 to 4, naming which pair of
        /// snapshot minutes it used.
        /// </summary>
        public int 締切オッズ推定ケース { get; private set; }
        /// <summary>
        /// Spread of the per-minute log change of one 三連単 bet across snapshots at the given minutes
        /// before the deadline. For {6,4,3,2} it takes ln(o4/o6)/2, ln(o3/o4)/1 and ln(o2/o3)/1 and
        /// returns their population standard deviation. Fewer than two minutes, a non-positive odds
        /// value or a non-decreasing minute list gives double.MaxValue, which fails every
        /// threshold.
        /// </summary>
        private double 変動度(Dictionary<int, int> dic, int[] minutes, string 買い目)
        {
            if (minutes == null || minutes.Length < 2) return double.MaxValue;
            var odds = new double[minutes.Length];
            // dic must hold every minute listed; 締切オッズ推定 only calls this for a pattern it has
            // checked through the bits of tested.
            for (int i = 0; i < odds.Length; i++) odds[i] = 履歴s[dic[minutes[i]]].三連単買い目[買い目].オッズ;
            var list = new List<double>();
            for (int i = 0; i < odds.Length - 1; i++)
            {
                if (odds[i] <= 0 || odds[i + 1] <= 0) return double.MaxValue;
                var span = minutes[i] - minutes[i + 1];
                if (span <= 0) return double.MaxValue;
                var log = Math.Log(odds[i + 1] / odds[i]) / span;
                list.Add(log);
            }
            var avg = list.Average();
            return Math.Sqrt(list.Sum(x => Math.Pow(x - avg, 2)) / list.Count);
        }
        public enum 推定信頼度 { 判定不能, 信頼度高, 信頼度低, 推定非推奨 };
        /// <summary>
        /// Rates one bet's trend from its odds at 5, 4, 3 and 2 minutes before the deadline: the
        /// population spread of the three one-minute log ratios sets the level, and a reversal
        /// raises it. Any non-positive input gives 判定不能.
        /// </summary>
        private 推定信頼度 締切オッズ推定信頼度(double odds5, double odds4, double odds3, double odds2)
        {
            if (odds5 <= 0 || odds4 <= 0 || odds3 <= 0 || odds2 <= 0) return 推定信頼度.判定不能;
            var v5_4 = Math.Log(odds4 / odds5);
            var v4_3 = Math.Log(odds3 / odds4);
            var v3_2 = Math.Log(odds2 / odds3);
            var avg = (v5_4 + v4_3 + v3_2) / 3;
            var sd = Math.Sqrt((Math.Pow(v5_4 - avg, 2) + Math.Pow(v4_3 - avg, 2) + Math.Pow(v3_2 - avg, 2)) / 3);
            var d5_3 = Math.Log(odds3 / odds5);
            // anomaly means the 5-to-3-minute change and the last 3-to-2-minute change point in
            // opposite directions, for example odds rising 10 to 11 and then falling to 10.5.
            var anomaly = d5_3 != 0 && v3_2 != 0 && d5_3 * v3_2 < 0;
            // A spread at or above the upper threshold is always 推定非推奨; between the two thresholds
            // it is 推定非推奨 with a reversal and 信頼度低 without; below both it is 信頼度高.
            if (0.06844576 <= sd) return 推定信頼度.推定非推奨;
            if (0.03469058 <= sd && anomaly) return 推定信頼度.推定非推奨;
            if (0.03469058 <= sd) return 推定信頼度.信頼度低;
            return 推定信頼度.信頼度高;
        }
        /// <summary>
        /// Indexed first by 締切オッズ推定ケース and then by popularity bucket iRank; each pair is
        /// [multiplier, exponent on the ratio of the two snapshot odds] in the estimate formula.
        /// </summary>
        static readonly double[][][] Coefficients = {
            new double[][] { new double[] { 0.966433, 0.295889 }, new double[] { 0.987739, 0.410993 }, new double[] { 0.999862, 0.40498 }, new double[] { 1.015659, 0.438033 }, new double[] { 1.027803, 0.473746 } },
            new double[][] { new double[] { 0.968253, 0.266753 }, new double[] { 0.989681, 0.352507 }, new double[] { 1.002633, 0.337892 }, new double[] { 1.019357, 0.369014 }, new double[] { 1.028477, 0.360037 } },
            new double[][] { new double[] { 0.967663, 0.516222 }, new double[] { 0.979697, 0.747783 }, new double[] { 0.997562, 0.625990 }, new double[] { 1.013521, 0.663569 }, new double[] { 1.027438, 0.717948 } },
            new double[][] { new double[] { 0.970653, 0.413582 }, new double[] { 0.983959, 0.589798 }, new double[] { 1.001693, 0.534695 }, new double[] { 1.016756, 0.547984 }, new double[] { 1.027661, 0.531196 } },
            new double[][] { new double[] { 0.959632, 0.655948 }, new double[] { 0.975757, 0.971178 }, new double[] { 0.996439, 0.885519 }, new double[] { 1.013875, 0.903171 }, new double[] { 1.030800, 0.846287 } },
        };

        /// <summary>
        /// Additive log term per popularity bucket, using the same iRank index as Coefficients.
        /// </summary>
        static readonly double[] PopularityCorrections = { 0.0017, -0.00151, -0.00199, -0.00435, -0.00667 };

        /// <summary>
        /// Estimates deadline 三連単 odds for the 20 most popular bets of a snapshot near the
        /// deadline, each with a reliability tag. It returns false with a null result when there is
        /// no history or no usable pair of snapshots; otherwise true, with bets whose values are
        /// invalid left out. When 誤差 is given, it also adds error sums against the current 三連単買い目s.
        /// </summary>
        public bool 締切オッズ推定(out Dictionary<string, 締切オッズ推定値> result, double[,] 誤差 = null)
        {
            result = null;
            if (履歴s == null) return false;

            //締切オッズに近い時間帯
            double[][] coefficients = null;
            int n5 = 0, n4 = 0, n3 = 0;
            // Bits 1 to 6 stand for minutes before the deadline; a bit is cleared below when a
            // snapshot exists at that minute, so the later masks test which minutes are present.
            int tested = 0b1111110;
            var dic = new Dictionary<int, int>();
            // Walks from the newest snapshot backwards and stops at the first one more than six
            // minutes before the deadline. When two snapshots share a minute, the older index is
            // stored last and wins.
            for (int i = 履歴s.Count - 1; 0 <= i; i--)
            {
                // Minutes are truncated, so a snapshot taken 2 min 40 s before the deadline counts
                // as minute 2.
                var span = (int)(締切予定時刻 - 履歴s[i].更新時刻).TotalMinutes;
                if (6 < span) break;
                tested &= ~(1 << span);
                dic[span] = i;
            }
            // The first pair present wins, in the order (1,3), (1,4), (2,3), (2,4), (3,4). n5 is
            // the index of the nearer snapshot, n4 that of the farther one, and n3 the farther
            // one's minute count.
            if (dic.ContainsKey(1) && dic.ContainsKey(3))
            {
                coefficients = Coefficients[締切オッズ推定ケース = 0]; n5 = dic[1]; n4 = dic[3]; n3 = 3;
            }
            else if (dic.ContainsKey(1) && dic.ContainsKey(4))
            {
                coefficients = Coefficients[締切オッズ推定ケース = 1]; n5 = dic[1]; n4 = dic[4]; n3 = 4;
            }
            else if (dic.ContainsKey(2) && dic.ContainsKey(3))
            {
                coefficients = Coefficients[締切オッズ推定ケース = 2]; n5 = dic[2]; n4 = dic[3]; n3 = 3;
            }
            else if (dic.ContainsKey(2) && dic.ContainsKey(4))
            {
                coefficients = Coefficients[締切オッズ推定ケース = 3]; n5 = dic[2]; n4 = dic[4]; n3 = 4;
            }
            else if (dic.ContainsKey(3) && dic.ContainsKey(4))
            {
                coefficients = Coefficients[締切オッズ推定ケース = 4]; n5 = dic[3]; n4 = dic[4]; n3 = 4;
            }
            if (coefficients == null) return false;

            // answer is the first snapshot beyond minute n3, up to minute 6, that adds a
            // longer-range trend; it stays -1 when none exists.
            var answer = -1;
            var ans_n = 0;
            for (int i = n3 + 1; i <= 6; i++)
            {
                if (dic.TryGetValue(i, out var n)) { answer = n; ans_n = i; break; }
            }
            // Picks the first four-minute set whose bits are all cleared: 0 is {2,3,4,5}, 1 is
            // {2,3,4,6}, 2 is {2,3,5,6}, 3 is {1,2,4,5}, 4 is {2,4,5,6}, 5 is {1,3,4,5}, 6 is
            // {3,4,5,6}, and -1 means none is complete. The switch below reads exactly these
            // minutes.
            if ((tested & 0b0111100) == 0) tested = 0;
            else if ((tested & 0b1011100) == 0) tested = 1;
            else if ((tested & 0b1101100) == 0) tested = 2;
            else if ((tested & 0b0110110) == 0) tested = 3;
            else if ((tested & 0b1110100) == 0) tested = 4;
            else if ((tested & 0b0111010) == 0) tested = 5;
            else if ((tested & 0b1111000) == 0) tested = 6;
            else tested = -1;

            result = new Dictionary<string, 締切オッズ推定値>();
            // Bets are ranked by the nearer snapshot's odds, and that snapshot's odds are the base
            // of each estimate.
            var sort = OddsSort(履歴s[n5].三連単買い目);
            for (int s = 0; s != 20; s++)
            {
                var d = sort[s];
                var light = 推定信頼度.判定不能;
                // Set 0 uses the full rating; every other set only grants 信頼度高 when 変動度 is at or
                // below that set's limit, leaving 判定不能 otherwise.
                switch (tested)
                {
                    case 0:
                        light = 締切オッズ推定信頼度(履歴s[dic[5]].三連単買い目[d.買い目].オッズ, 履歴s[dic[4]].三連単買い目[d.買い目].オッズ, 履歴s[dic[3]].三連単買い目[d.買い目].オッズ, 履歴s[dic[2]].三連単買い目[d.買い目].オッズ);
                        break;
                    case 1:
                        if (変動度(dic, new int[] { 6, 4, 3, 2 }, d.買い目) <= 0.0277621) light = 推定信頼度.信頼度高;
                        break;
                    case 2:
                        if (変動度(dic, new int[] { 6, 5, 3, 2 }, d.買い目) <= 0.00944564) light = 推定信頼度.信頼度高;
                        break;
                    case 3:
                        if (変動度(dic, new int[] { 5, 4, 2, 1 }, d.買い目) <= 0.01472606) light = 推定信頼度.信頼度高;
                        break;
                    case 4:
                        if (変動度(dic, new int[] { 6, 5, 4, 2 }, d.買い目) <= 0.00885558) light = 推定信頼度.信頼度高;
                        break;
                    case 5:
                        if (変動度(dic, new int[] { 5, 4, 3, 1 }, d.買い目) <= 0.02853047) light = 推定信頼度.信頼度高;
                        break;
                    case 6:
                        if (変動度(dic, new int[] { 6, 5, 4, 3 }, d.買い目) <= 0.00394505) light = 推定信頼度.信頼度高;
                        break;
                }

                // out値 is the same bet's odds in the farther snapshot; a bet whose base or out値 is
                // not a positive finite number is skipped.
                var out値 = 履歴s[n4].三連単買い目[d.買い目].オッズ;
                if (double.IsNaN(d.オッズ) || double.IsInfinity(d.オッズ) || d.オッズ <= 0
                    || double.IsNaN(out値) || double.IsInfinity(out値) || out値 <= 0) continue;

                // r4_3 is near odds over far odds; odds falling from 11 to 10 gives 0.909 and a
                // log of about -0.095.
                var r4_3 = d.オッズ / out値;
                var logr4_3 = Math.Log(r4_3);

                double logR = 0;
                // logR is the older per-minute log change from answer to the farther snapshot;
                // with answer at minute 6 and n3 = 4 it is ln(out値/ans)/2, clamped to about ±0.064
                // so that one jump cannot dominate.
                if (0 <= answer)
                {
                    var ans = 履歴s[answer].三連単買い目[d.買い目].オッズ;
                    if (double.IsNaN(ans) || double.IsInfinity(ans) || ans <= 0) continue;
                    logR = Math.Log(out値 / ans) / (ans_n - n3);
                    logR = Math.Max(-0.06421959273429359, Math.Min(0.06421959273429359, logR));
                }
                // Rank positions 0-2, 3-5, 6-9, 10-14 and 15-19 map to buckets 0 to 4; position 7
                // uses bucket 2.
                int iRank;
                if (s < 3) iRank = 0;
                else if (s < 6) iRank = 1;
                else if (s < 10) iRank = 2;
                else if (s < 15) iRank = 3;
                else iRank = 4;
                var coeff = coefficients[iRank];
                // Falling and rising odds get different weights: with logr4_3 = -0.095 the second
                // term adds about 0.015 and the third adds nothing.
                var log人気 = PopularityCorrections[iRank] + -0.1574 * Math.Min(logr4_3, 0) + 0.2666 * Math.Max(logr4_3, 0) + 0.426 * logR;
                // The estimate is near odds × multiplier × ratio^exponent × exp(log人気); a result
                // that is not a positive finite number is dropped.
                var retn = d.オッズ * coeff[0] * Math.Pow(r4_3, coeff[1]) * Math.Exp(log人気);
                if (double.IsNaN(retn) || double.IsInfinity(retn) || retn <= 0) continue;
                result[d.買い目] = new 締切オッズ推定値(light, retn);
            }
            // Per rank position: columns 0 and 1 add the absolute and squared relative error of
            // the estimate, columns 2 and 3 the same for the newest snapshot, and column 4 counts
            // the samples.
            if (誤差 != null)
            {
                for (int s = 0; s != 20; s++)
                {
                    var key = sort[s].買い目;
                    if (result.ContainsKey(key))
                    {
                        var 誤差比 = (result[key].オッズ - 三連単買い目s[key].オッズ) / 三連単買い目s[key].オッズ;
                        誤差[s, 0] += Math.Abs(誤差比);
                        誤差[s, 1] += 誤差比 * 誤差比;
                        誤差比 = (履歴s.Last().三連単買い目[key].オッズ - 三連単買い目s[key].オッズ) / 三連単買い目s[key].オッズ;
                        誤差[s, 2] += Math.Abs(誤差比);
                        誤差[s, 3] += 誤差比 * 誤差比;
                        誤差[s, 4] += 1;
                    }
                }
            }
            return true;
        }

        public class 締切オッズ推定値
        {
            public 推定信頼度 信頼度 { get; }
            public double オッズ { get; }
            public 締切オッズ推定値(推定信頼度 信頼度, double オッズ) { this.信頼度 = 信頼度; this.オッズ = オッズ; }
        }

        /// <summary>
        /// Builds a race from the day's list. The cache wins when it exists; otherwise event fields
        /// come from レース情報 and all times reset. Racers are built from 概要 if neither source supplied
        /// them, and that case ends with a cache write.
        /// </summary>
        public レース(本日のレース レース情報, レース概要 概要, Dictionary<int, レース> レース一覧)
        {
            締切予定時刻 = 概要.締切予定時刻;
            開催場 = 概要.開催場;
            レース番号 = 概要.レース番号;
            this.レース一覧 = レース一覧;
            注目 = false;
            sync = new object();
            cache = new Cache(CacheName);
            string s = cache.Read();
            if (s == null)
            {
                // A cancellation in レース情報 applies only when its race number is not above this one;
                // if race 5 is reported cancelled, race 3 stays open and race 7 is cancelled.
                中止 = レース情報.中止 && !(レース情報.レース番号 > レース番号);
                タイトル名 = レース情報.タイトル;
                日次 = レース情報.日次;
                開催時間帯 = レース情報.開催時間帯;
                開催期間 = レース情報.開催期間;
                グレード = レース情報.グレード;
                ルーキーシリーズ = レース情報.ルーキーシリーズ;
                オールレディース = レース情報.オールレディース;
                ヴィーナスシリーズ = レース情報.ヴィーナスシリーズ;
                結果取得時刻 = 単複勝更新時刻 = 二連単複更新時刻 = 三連複更新時刻 = 拡連複更新時刻 = 三連単更新時刻 = new DateTime(0);
            }
            else
            {
                try { FromObject(new JSON().Parse(s)); }
                catch (Exception e)
                {
                    cache.Reset();
                    AppUtil.Put(AppUtil.caution, $"{cachepath} {e.Message}");
                }
            }
            if (選手s == null)
            {
                var racers = new List<レーサー>();
                foreach (var r in 概要.出場レーサー)
                {
                    レーサー racer = null;
                    string find = "toban=";
                    // The racer id is the four characters after "toban=" in the link; if they are
                    // not a number, a null entry is kept so later racers keep their 枠 positions.
                    if (int.TryParse(r.href.Substring(r.href.IndexOf(find) + find.Length, 4), out var id))
                    {
                        racer = new レーサー(this, racers.Count + 1, id, r.級別, r.氏名, r.女性);
                    }
                    racers.Add(racer);
                }
                // The cache is written even if building the array throws, so the fresh race is
                // persisted at least once.
                try { 選手s = racers.ToArray(); }
                finally { CacheWrite(); }
            }
        }

        /// <summary>
        /// Builds an empty race for a given deadline, venue and number without reading the cache;
        /// CacheRead or FromObject fills it later, and レース一覧 stays null.
        /// </summary>
        public レース(DateTime 締切予定時刻, JyoCode 開催場, int レース番号)
        {
            this.締切予定時刻 = 締切予定時刻;
            this.開催場 = 開催場;
            this.レース番号 = レース番号;
            注目 = false;
            sync = new object();
            cache = new Cache(CacheName);
            中止 = false;
            結果取得時刻 = 単複勝更新時刻 = 二連単複更新時刻 = 三連複更新時刻 = 拡連複更新時刻 = 三連単更新時刻 = new DateTime(0);
        }

        /// <summary>
        /// Bit i of goalコース別成績 means 選手s[i] still needs its course records. When ReflectTheOtherNo
        /// returns false, that racer's bit is cleared for good. lock(racer) keeps two callers from
        /// both starting a thread. Returns true when any thread was started.
        /// </summary>
        public bool CreateDownloadThreadコース別成績()
        {
            bool f = false;
            for (int i = 0; i < 選手s.Length; i++)
            {
                if ((goalコース別成績 & (1 << i)) == 0) continue;
                var racer = 選手s[i];
                if (racer == null || !racer.ReflectTheOtherNo(レース一覧)) { lock (選手s) goalコース別成績 &= ~(1 << i); continue; }
                lock (racer)
                {
                    if (racer.threadコース別成績 == null)
                    {
                        racer.threadコース別成績 = racer.CreateDownloadThreadコース別成績(this, i);
                        f = true;
                    }
                }
            }
            return f;
        }

        /// <summary>
        /// The form showing this race, or null; the download threads post their completion messages
        /// to it when set.
        /// </summary>
        internal Form_レース form = null;

        /// <summary>
        /// The running forecast thread, or null. Each thread field is cleared by its thread's
        /// Terminate, so DownloadImmediately can start it again.
        /// </summary>
        public WorkerThread thread予想 = null;
        /// <summary>
        /// Downloads the forecast. When it parses and yields lines, the thread posts to the form,
        /// then fires the "Prediction" handler and writes the cache in a finally so both run even
        /// if posting throws, and finally applies the marks.
        /// </summary>
        private class DownloadThread予想 : WorkerThread
        {
            レース race;
            public DownloadThread予想(レース race)
            {
                this.race = race;
                Start();
            }
            protected override sealed void DoSomething()
            {
                if (race.Download予想() != null && race.予想フォーカス != null)
                {
                    try { race.form?.PostMessage(8000, 1, 0); }
                    finally { レース情報.GetInstance().userhandler.Do("Prediction", new object[] { race }); race.CacheWrite(); }
                    レース情報.GetInstance().印反映(race);
                }
            }
            protected override sealed void Terminate() => race.thread予想 = null;
        }

        public WorkerThread thread直前情報 = null;
        private class DownloadThread直前情報 : WorkerThread
        {
            レース race;
            public DownloadThread直前情報(レース race) { this.race = race; Start(); }
            protected override sealed void DoSomething()
            {
                // Runs only from 15 minutes before the deadline, judged by the clock corrected by
                // clockDelay, and only while 直前情報確定 is still false.
                if (race.締切予定時刻.AddMinutes(-15) < DateTime.Now.AddMilliseconds(レース情報.GetInstance().clockDelay) && !race.直前情報確定 && race.Download直前情報() != null)
                {
                    try { race.form?.PostMessage(8000, 2, 0); }
                    finally { レース情報.GetInstance().userhandler.Do("LastInformation", new object[] { race }); race.CacheWrite(); }
                }
            }
            protected override sealed void Terminate() => race.thread直前情報 = null;
        }

        public WorkerThread thread３連単 = null;
        private class DownloadThread３連単 : WorkerThread
        {
            レース race;
            public DownloadThread３連単(レース race) { this.race = race; Start(); }
            protected override sealed void DoSomething()
            {
                if (race.Download３連単() != null)
                {
                    try { race.form?.PostMessage(8000, 8, 0); }
                    finally { if (race.三連単更新時刻 == DateTime.MaxValue) race.CacheWrite(); }
                }
            }
            protected override sealed void Terminate() => race.thread３連単 = null;
        }

        public WorkerThread thread３連複 = null;
        private class DownloadThread３連複 : WorkerThread
        {
            レース race;
            public DownloadThread３連複(レース race) { this.race = race; Start(); }
            protected override sealed void DoSomething()
            {
                if (race.Download３連複() != null)
                {
                    try { race.form?.PostMessage(8000, 16, 0); }
                    finally { if (race.三連複更新時刻 == DateTime.MaxValue) race.CacheWrite(); }
                }
            }
            protected override sealed void Terminate() => race.thread３連複 = null;
        }

        public WorkerThread thread２連単複 = null;
        private class DownloadThread２連単複 : WorkerThread
        {
            レース race;
            public DownloadThread２連単複(レース race) { this.race = race; Start(); }
            protected override sealed void DoSomething()
            {
                if (race.Download２連単複() != null)
                {
                    try { race.form?.PostMessage(8000, 32, 0); }
                    finally { if (race.二連単複更新時刻 == DateTime.MaxValue) race.CacheWrite(); }
                }
            }
            protected override sealed void Terminate() => race.thread２連単複 = null;
        }

        public WorkerThread thread拡連複 = null;
        private class DownloadThread拡連複 : WorkerThread
        {
            レース race;
            public DownloadThread拡連複(レース race) { this.race = race; Start(); }
            protected override sealed void DoSomething()
            {
                if (race.Download拡連複() != null)
                {
                    try { race.form?.PostMessage(8000, 128, 0); }
                    finally { if (race.拡連複更新時刻 == DateTime.MaxValue) race.CacheWrite(); }
                }
            }
            protected override sealed void Terminate() => race.thread拡連複 = null;
        }

        public WorkerThread thread単連勝 = null;
        private class DownloadThread単連勝 : WorkerThread
        {
            レース race;
            public DownloadThread単連勝(レース race) { this.race = race; Start(); }
            protected override sealed void DoSomething()
            {
                if (race.Download単連勝() != null)
                {
                    try { race.form?.PostMessage(8000, 64, 0); }
                    finally { if (race.単複勝更新時刻 == DateTime.MaxValue) race.CacheWrite(); }
                }
            }
            protected override sealed void Terminate() => race.thread単連勝 = null;
        }

        public WorkerThread thread結果 = null;
        /// <summary>
        /// Fetches results unless the race is cancelled. If the race is cancelled, a finish order
        /// exists, or 三連単 payouts appeared for the first time on this pass, it fires the user
        /// handler, writes the cache and records the payout; if 払戻確定 reports something new, the
        /// main form is told.
        /// </summary>
        private class DownloadThread結果 : WorkerThread
        {
            レース race;
            public DownloadThread結果(レース race) { this.race = race; Start(); }
            protected override sealed void DoSomething()
            {
                var isnew = false;
                // Taken before the download, so refunds that were already known do not fire
                // "RefundConfirmed" again.
                var isnull = race.三連単払戻 == null;
                if (!race.中止)
                {
                    if (race.Download結果() == null) return;
                    try { race.form?.PostMessage(8000, 4, 0); } catch { }
                }
                if (race.中止 || race.着順 != null || ((isnull && race.三連単払戻 != null)))
                {
                    // The empty try places the work in a finally block, which on the .NET
                    // Framework a Thread.Abort does not interrupt part way.
                    try { }
                    finally { レース情報.GetInstance().userhandler.Do(race.中止 || race.着順 != null ? "RaceResult" : "RefundConfirmed", new object[] { race }); race.CacheWrite(); isnew = レース情報.GetInstance().払戻確定(race); }
                }
                var frm = Form_メイン.Instance; if (isnew && frm != null) frm.PostMessage(9002, 0, 0);
                if (BrivoNia.options.Contains("ODDH") && race.着順 != null) レース情報.GetInstance().TodoUpload(race.CacheName, null);
            }
            protected override sealed void Terminate() => race.thread結果 = null;
        }
        public WorkerThread CreateDownloadThread予想() => new DownloadThread予想(this);
        /// <summary>
        /// Returns null when the previous creation was under a minute ago, so the caller's thread
        /// field stays null and a later pass retries.
        /// </summary>
        public WorkerThread CreateDownloadThread直前情報()
        {
            var now = DateTime.Now;
            if ((now - lastDl_直前情報).TotalMinutes < 1) return null;
            lastDl_直前情報 = now;
            return new DownloadThread直前情報(this);
        }
        public WorkerThread CreateDownloadThread３連単() => new DownloadThread３連単(this);
        public WorkerThread CreateDownloadThread３連複() => new DownloadThread３連複(this);
        public WorkerThread CreateDownloadThread２連単複() => new DownloadThread２連単複(this);
        public WorkerThread CreateDownloadThread拡連複() => new DownloadThread拡連複(this);
        public WorkerThread CreateDownloadThread単連勝() => new DownloadThread単連勝(this);
        public WorkerThread CreateDownloadThread結果() => new DownloadThread結果(this);

        /// <summary>
        /// Starts whichever download threads are due; it does nothing for a cancelled race.
        /// lock(this) keeps two callers from both seeing a null thread field and starting
        /// duplicates.
        /// </summary>
        internal void DownloadImmediately()
        {
            if (中止) return;
            lock (this)
            {
                if (thread予想 == null)
                {
                    // The forecast is fetched once; after 予想フォーカス is set it is not scheduled
                    // again.
                    if (予想フォーカス == null) thread予想 = CreateDownloadThread予想();
                }
                if (BrivoNia.isAuthOK) CreateDownloadThreadコース別成績();
                var now = DateTime.Now.AddMilliseconds(レース情報.GetInstance().clockDelay);
                // Nothing time-dependent starts until 30 minutes before the venue's first
                // deadline, measured on the clock shifted by clockDelay milliseconds.
                if (レース情報.GetInstance().初レース締切時刻(締切予定時刻).AddMinutes(-30) < now)
                {
                    if (BrivoNia.isAuthOK)
                    {
                        if (thread直前情報 == null)
                        {
                            // Pre-race information is requested from 14 minutes before the
                            // deadline until it is confirmed.
                            if (締切予定時刻.AddMinutes(-14) < now && !直前情報確定) thread直前情報 = CreateDownloadThread直前情報();
                        }
                    }
                    if (thread結果 == null) { if (レース情報.GetInstance().結果必要(this, null)) thread結果 = CreateDownloadThread結果(); }
                    // An odds type is refetched when its last update is older than 3 minutes
                    // within 10 minutes of the deadline, and older than 5 minutes before that.
                    // With a 15:00 deadline at 14:52 the limit is 14:49, so an update at 14:48
                    // triggers a fetch. MaxValue is never older, and 拡連複 is not scheduled here.
                    now = now.AddMinutes(締切予定時刻.AddMinutes(-10) < now ? -3 : -5);
                    if (thread３連単 == null) { if (三連単更新時刻 < now) thread３連単 = CreateDownloadThread３連単(); }
                    if (thread３連複 == null) { if (三連複更新時刻 < now) thread３連複 = CreateDownloadThread３連複(); }
                    if (thread２連単複 == null) { if (二連単複更新時刻 < now) thread２連単複 = CreateDownloadThread２連単複(); }
                    if (thread単連勝 == null) { if (単複勝更新時刻 < now) thread単連勝 = CreateDownloadThread単連勝(); }
                }
            }
        }

        /// <summary>
        /// Applies a RaceInfo feed: the deadline table for the venue, cancellation, racer absences
        /// and a full odds snapshot. It returns true when any deadline moved or the race became
        /// cancelled. The cache is written at the end whenever raceinfo is not null, even when the
        /// odds time repeats.
        /// </summary>
        internal bool ReflectRaceInfo(RaceInfo raceinfo)
        {
            bool resch = false;
            if (raceinfo != null)
            {
                var dt = new DateTime[raceinfo.raceMap.Length];
                // raceMap holds one entry per race at the venue, so index i is race i + 1, and
                // each HH:mm deadline is joined to this race's date.
                for (int i = 0; i < raceinfo.raceMap.Length; i++) dt[i] = DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + raceinfo.raceMap[i].deadlineTime);
                var cr = レース情報.GetInstance().今日のレース;
                if (cr != null && cr.ContainsKey(開催場))
                {
                    foreach (var race in cr[開催場])
                    {
                        // Each of today's races at the venue whose deadline differs from the table
                        // is moved to it and logged, which makes the result true.
                        if (race.Value.レース番号 <= dt.Length && race.Value.締切予定時刻 != dt[race.Value.レース番号 - 1])
                        {
                            AppUtil.Put(AppUtil.information, $"{race.Value.レースコード} {race.Value.締切予定時刻:HH:mm} => {dt[race.Value.レース番号 - 1]:HH:mm}"); race.Value.締切予定時刻 = dt[race.Value.レース番号 - 1]; resch = true;
                        }
                    }
                }
                締切予定時刻テーブル = dt;

                var rcmp = raceinfo.raceMap[raceinfo.raceNo - 1];
                // A race already cancelled stays so; otherwise a no-race or cancelled flag in the
                // feed cancels it and reports a change.
                if (!中止) { if (rcmp.isNoRace || rcmp.isCanceled) 中止 = resch = true; }
                var racers = 選手s;
                if (racers != null)
                {
                    for (int i = 0; i < rcmp.boatMap.Length; i++)
                    {
                        // Only 選手s slots that exist and are not null are updated; a true return
                        // means that racer turned absent.
                        if (i < racers.Length && racers[i] != null && racers[i].ReflectRaceInfo(rcmp.boatMap[i], raceinfo.racerMap[i]))
                        {
                            AppUtil.Put(AppUtil.information, $"{レースコード} {i + 1}:{racers[i].氏名} => 欠場");
                        }
                    }
                }
                try
                {
                    lock (sync)
                    {
                        var last = DateTime.Parse(締切予定時刻.ToString("yyyy/MM/dd ") + raceinfo.oddsCalculatedTime);
                        // The same oddsCalculatedTime as the newest snapshot means nothing new:
                        // the code logs and returns before replacing any table.
                        if (履歴s != null && 0 < 履歴s.Count && 履歴s.Last().更新時刻 == last)
                        {
                            Server.Put(AppUtil.information, $"{レースコード} {締切予定時刻:HHmm} {raceinfo.oddsCalculatedTime.Replace(":", "")} {rcmp.isNoRace} {rcmp.isCanceled}");
                            return resch;
                        }

                        // Keys of oddsDetail are 1 単勝, 3 二連単, 4 二連複, 6 三連単 and 7 三連複; oddsDetail2
                        // holds the [low, high] types 2 複勝 and 5 拡連複. Values that do not parse as
                        // numbers are left out of the table.
                        var three = new Dictionary<string, データ>();
                        if (raceinfo.oddsDetail.ContainsKey(1))
                        {
                            foreach (var pair in raceinfo.oddsDetail[1])
                                if (double.TryParse(pair.Value, out var odds)) three.Add(pair.Key, new データ(pair.Key, odds));
                        }
                        var win = new ReadOnlyDictionary<string, データ>(three);
                        単勝買い目s = win;
                        単勝人気s = OddsSort(win);
                        var couple = new Dictionary<string, データ2>();
                        if (raceinfo.oddsDetail2.ContainsKey(2))
                        {
                            foreach (var pair in raceinfo.oddsDetail2[2])
                                if (double.TryParse(pair.Value[0], out var lodds) && double.TryParse(pair.Value[1], out var hodds)) couple.Add(pair.Key, new データ2(pair.Key, lodds, hodds));
                        }
                        複勝買い目s = new ReadOnlyDictionary<string, データ2>(couple);
                        three = new Dictionary<string, データ>();
                        if (raceinfo.oddsDetail.ContainsKey(3))
                        {
                            foreach (var pair in raceinfo.oddsDetail[3])
                                if (double.TryParse(pair.Value, out var odds)) three.Add(pair.Key, new データ(pair.Key, odds));
                        }
                        var 二連単オッズ = new ReadOnlyDictionary<string, データ>(three);
                        二連単買い目s = 二連単オッズ;
                        二連単人気s = OddsSort(二連単オッズ);
                        three = new Dictionary<string, データ>();
                        if (raceinfo.oddsDetail.ContainsKey(4))
                        {
                            foreach (var pair in raceinfo.oddsDetail[4])
                                if (double.TryParse(pair.Value, out var odds)) three.Add(pair.Key, new データ(pair.Key, odds));
                        }
                        var 二連複オッズ = new ReadOnlyDictionary<string, データ>(three);
                        二連複買い目s = 二連複オッズ;
                        二連複人気s = OddsSort(二連複オッズ);
                        couple = new Dictionary<string, データ2>();
                        if (raceinfo.oddsDetail2.ContainsKey(5))
                        {
                            foreach (var pair in raceinfo.oddsDetail2[5])
                                if (double.TryParse(pair.Value[0], out var lodds) && double.TryParse(pair.Value[1], out var hodds)) couple.Add(pair.Key, new データ2(pair.Key, lodds, hodds));
                        }
                        拡連複買い目s = new ReadOnlyDictionary<string, データ2>(couple);
                        three = new Dictionary<string, データ>();
                        if (raceinfo.oddsDetail.ContainsKey(6))
                        {
                            foreach (var pair in raceinfo.oddsDetail[6])
                                if (double.TryParse(pair.Value, out var odds)) three.Add(pair.Key, new データ(pair.Key, odds));
                        }
                        var 三連単オッズ = new ReadOnlyDictionary<string, データ>(three);
                        三連単買い目s = 三連単オッズ;
                        三連単人気s = OddsSort(三連単オッズ);
                        three = new Dictionary<string, データ>();
                        if (raceinfo.oddsDetail.ContainsKey(7))
                        {
                            foreach (var pair in raceinfo.oddsDetail[7])
                                if (double.TryParse(pair.Value, out var odds)) three.Add(pair.Key, new データ(pair.Key, odds));
                        }
                        var 三連複オッズ = new ReadOnlyDictionary<string, データ>(three);
                        三連複買い目s = 三連複オッズ;
                        三連複人気s = OddsSort(三連複オッズ);

                        // History is copied into a new list before the append, so readers holding
                        // the previous list or a wrapper of it never see it change.
                        var history = new List<履歴データ>();
                        if (履歴s != null) foreach (var x in 履歴s) history.Add(x);
                        history.Add(new 履歴データ(last, 単勝買い目s, 複勝買い目s, 二連単買い目s, 二連複買い目s, 拡連複買い目s, 三連単買い目s, 三連複買い目s));
                        履歴s = history;

                        // Every type gets the snapshot time; オッズ選択(int) later matches snapshots
                        // against 三連単更新時刻.
                        二連単複更新時刻 = 単複勝更新時刻 = 拡連複更新時刻 = 三連複更新時刻 = 三連単更新時刻 = last;

                        var race = form;
                        if (race != null)
                        {
                            try { race.PostMessage(8000, 120, 0); } catch { }
                        }
                        Server.Put(AppUtil.information, $"{レースコード} {締切予定時刻:HHmm} {raceinfo.oddsCalculatedTime.Replace(":", "")} {rcmp.isNoRace} {rcmp.isCanceled}");

                    }
                }
                finally { CacheWrite(); }
            }
            return resch;
        }

        #region スクレイピング
        /// <summary>
        /// Fetches or re-parses the forecast page. 自信度 is the single character after "is-lv" in the
        /// state2_lv element's attributes, and each numberSet2_row becomes one forecast line with
        /// CR, LF and tabs removed. Shared page data and racers are then updated and the marks
        /// rebuilt; any exception returns null.
        /// </summary>
        internal string Download予想(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/pcexpect?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                var lines = new List<string>();
                var open = 0;
                if (0 <= (open = cheat.nextElementByAttrib(0, "state2_lv")))
                {
                    string find = "is-lv";
                    string attribs = cheat.getAttribs(open);
                    if (attribs.Contains(find)) 自信度 = attribs.Substring(attribs.IndexOf(find) + find.Length, 1);
                }
                open = 0;
                // open++ moves past the found element so that the search resumes after it.
                while (0 <= (open = cheat.nextElementByAttrib(open, "numberSet2_row")))
                {
                    lines.Add(cheat.getContents(open).Replace("\r", "").Replace("\n", "").Replace("\t", ""));
                    open++;
                }
                予想フォーカス = lines.AsReadOnly();
                出走表と予想の共通情報(cheat);
                // Same mapping as in FromObject, built after racers were refreshed so that 選手s
                // covers the indices used.
                印s = 4 <= 予想フォーカス.Count ? new ReadOnlyDictionary<string, レーサービュー>(new Dictionary<string, レーサービュー>()
                {
                    { "◎", 選手s[予想フォーカス[0][0] - 0x31] },
                    { "◯", 選手s[予想フォーカス[3][0] - 0x31] },
                    { "△", 選手s[予想フォーカス[3][2] - 0x31] },
                    { "✕", 選手s[予想フォーカス[2][2] - 0x31] },
                }) : null;
                AppUtil.Put(AppUtil.information, $"{"P"} {レースコード}");
                return html;
            }
            catch { return null; }
        }
        /// <summary>
        /// Fetches or re-parses the entry list page only to refresh the shared race data and the
        /// racers; null on any exception.
        /// </summary>
        internal string Download出走表(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/racelist?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                出走表と予想の共通情報(cheat);
                return html;
            }
            catch { return null; }
        }
        /// <summary>
        /// Reads page parts shared by every race page. Title and day text are filled only while
        /// still empty. The 締切予定時刻 row becomes the venue's deadline table, and for today's races
        /// any changed deadline is applied, logged and announced through SendRescheduled.
        /// </summary>
        void 共通情報(CheatHtml cheat)
        {
            if (string.IsNullOrEmpty(タイトル名))
            {
                int open = 0;
                while (0 <= (open = cheat.nextElementByAttrib(open, $"class")))
                {
                    if (cheat.getAttrib(open, "class").Contains("heading2_titleName"))
                    {
                        var title = cheat.getContent(open);
                        if (string.IsNullOrEmpty(title)) break;
                        else { タイトル名 = title; break; }
                    }
                    open++;
                }
            }
            if (string.IsNullOrEmpty(日次))
            {
                int open;
                if (0 <= (open = cheat.nextElementByAttrib(0, "is-active2")))
                {
                    if (0 <= (open = cheat.nextElementByTagName(open, new string[] { "span", "span" })))
                    {
                        var days = cheat.getContent(open);
                        if (!string.IsNullOrEmpty(days)) 日次 = days;
                    }
                }
            }
            bool resch = false;
            var date = 締切予定時刻.ToString("yyyy/MM/dd ");
            // The deadline row is the run of td cells after the element whose content matches
            // "締切予定時刻", up to the closing tr; cells that do not parse as times are skipped, so
            // missing cells shift later races' indices.
            int opentime = cheat.nextElementByContent(0, "締切予定時刻");
            if (0 <= opentime)
            {
                var list = new List<DateTime>();
                int closetr = cheat.nextElementByTagName(opentime, new string[] { "/tr" });
                while ((0 <= (opentime = cheat.nextElementByTagName(opentime, new string[] { "td" })) && opentime < closetr))
                {
                    if (DateTime.TryParse(date + cheat.getContent(opentime), out var time)) list.Add(time);
                    opentime++;
                }
                if (0 < list.Count)
                {
                    var dts = list.ToArray();
                    // Deadlines are only moved for races dated today; for other days the table is
                    // stored but no race changes.
                    if (締切予定時刻.Date == DateTime.Now.Date)
                    {
                        // With レース一覧 every listed race is checked against its own entry, otherwise
                        // only this race.
                        if (レース一覧 != null) { foreach (var race in レース一覧) { if (race.Value.レース番号 <= dts.Length && race.Value.締切予定時刻 != dts[race.Value.レース番号 - 1]) { AppUtil.Put(AppUtil.information, $"{race.Value.レースコード} {race.Value.締切予定時刻:HH:mm} => {dts[race.Value.レース番号 - 1]:HH:mm}"); race.Value.締切予定時刻 = dts[race.Value.レース番号 - 1]; resch = true; } } }
                        else { if (レース番号 <= dts.Length && 締切予定時刻 != dts[レース番号 - 1]) { AppUtil.Put(AppUtil.information, $"{レースコード} {締切予定時刻:HH:mm} => {dts[レース番号 - 1]:HH:mm}"); 締切予定時刻 = dts[レース番号 - 1]; resch = true; } }
                    }
                    締切予定時刻テーブル = dts;
                }
            }
            if (resch && レース.SendRescheduled != null) レース.SendRescheduled?.Invoke();
        }
        /// <summary>
        /// Updates the race-level data first, then lets レーサー.共通情報 build or refresh the racer array
        /// from the same page.
        /// </summary>
        private void 出走表と予想の共通情報(CheatHtml cheat)
        {
            共通情報(cheat);
            選手s = レーサー.共通情報(cheat, this, 選手s);
        }
        /// <summary>
        /// Ranks a table by ascending odds, writing 人気 into each データ. Positive odds share a rank
        /// when equal: 1.5, 2.0, 2.0, 3.1 get 1, 2, 2, 3. Entries with zero or negative odds sort
        /// first, get one rank past the last and are appended at the end.
        /// </summary>
        internal static IReadOnlyList<データ> OddsSort(IReadOnlyDictionary<string, データ> 買い目)
        {
            var list = 買い目.ToList();
            list.Sort((pair1, pair2) => pair1.Value.オッズ.CompareTo(pair2.Value.オッズ));
            var result = new List<データ>();
            var rank = 0;
            var 近い = 0.0;
            foreach (var pair in list)
            {
                if (0 < pair.Value.オッズ)
                {
                    if (近い < pair.Value.オッズ) { 近い = pair.Value.オッズ; pair.Value.人気 = ++rank; }
                    else pair.Value.人気 = rank;
                    result.Add(pair.Value);
                }
            }
            // The second loop stops at the first positive value, which works because the sort put
            // every non-positive entry at the front.
            rank++;
            foreach (var pair in list)
            {
                if (0 < pair.Value.オッズ) break;
                pair.Value.人気 = rank;
                result.Add(pair.Value);
            }
            return result.AsReadOnly();
        }
        /// <summary>
        /// Fetches or parses the 三連単 page under sync. It returns null, leaving the table unchanged,
        /// when fewer than 120 odds cells appear, one per ordered triple of six boats; on that path
        /// the race may be marked cancelled from the page.
        /// </summary>
        internal string Download３連単(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/odds3t?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                共通情報(cheat);
                lock (sync)
                {
                    var open = cheat.nextElementByAttrib(0, "tab4_refreshText");
                    // The refresh label minus its prefix is parsed as H:mm and takes today's date;
                    // without the label the time becomes DateTime.MaxValue, which
                    // DownloadImmediately never treats as stale.
                    if (0 <= open) 三連単更新時刻 = DateTime.ParseExact(cheat.getContent(open).Replace("オッズ更新時間", "").Trim(), "H:mm", null);
                    else 三連単更新時刻 = DateTime.MaxValue;

                    var three = new List<string>();
                    open = 0;
                    while (0 <= (open = cheat.nextElementByAttrib(open, "oddsPoint"))) { three.Add(cheat.getContent(open)); open++; }
                    // An empty odds page within 10 minutes of the deadline is taken as a
                    // cancellation.
                    if (three.Count == 0 && 締切予定時刻.AddMinutes(-10) < DateTime.Now) { 中止 = true; return null; }
                    // Otherwise a short page is cancelled only if an h3 with class title12_title
                    // mentions 中止; null is returned either way.
                    if (three.Count < 120)
                    {
                        open = 0; while (0 <= (open = cheat.nextElementByTagName(open, new string[] { "h3" }))) { if (cheat.getAttrib(open, "class").Contains("title12_title") && cheat.getContent(open).Contains("中止")) { 中止 = true; break; } open++; } return null;
                    }
                    var x = new Dictionary<string, データ>();
                    for (int i = 1; i <= 6; i++)
                    {
                        var j = 0;
                        for (int k = 1; k <= 6; k++)
                        {
                            if (i != k)
                            {
                                for (int l = 1; l <= 6; l++)
                                {
                                    if (i != l && k != l)
                                    {
                                        string s = i.ToString() + "-" + k.ToString() + "-" + l.ToString();
                                        // Cells run in rows of six, one column per first boat. For
                                        // boat i the j-th ordered pair of the rest is at j*6 + i -
                                        // 1; for i = 2, "2-1-3" is cell 1 and "2-1-4" cell 7.
                                        // Unparseable cells leave that bet out.
                                        if (double.TryParse(three[j++ * 6 + i - 1], out var odds)) x[s] = new データ(s, odds);
                                    }
                                }
                            }
                        }
                    }
                    三連単買い目s = new ReadOnlyDictionary<string, データ>(x);
                    三連単人気s = OddsSort(三連単買い目s);
                    AppUtil.Put(AppUtil.information, $"O {6} {レースコード} {三連単更新時刻:HHmm}");
                }
                return html;
            }
            catch (Exception e) { AppUtil.Put(AppUtil.caution, $"{cache.cachepath} {e.Message} Trace {e.StackTrace}"); return null; }
        }
        /// <summary>
        /// Same flow as Download３連単 for the 20 unordered triples, keyed like "1=2=3".
        /// </summary>
        internal string Download３連複(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/odds3f?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                共通情報(cheat);
                lock (sync)
                {
                    var open = cheat.nextElementByAttrib(0, "tab4_refreshText");
                    if (0 <= open) 三連複更新時刻 = DateTime.ParseExact(cheat.getContent(open).Replace("オッズ更新時間", "").Trim(), "H:mm", null);
                    else 三連複更新時刻 = DateTime.MaxValue;

                    var three = new List<string>();
                    open = 0;
                    while (0 <= (open = cheat.nextElementByAttrib(open, "oddsPoint"))) { three.Add(cheat.getContent(open)); open++; }
                    if (three.Count == 0 && 締切予定時刻.AddMinutes(-10) < DateTime.Now) { 中止 = true; return null; }
                    if (three.Count < 20)
                    {
                        open = 0; while (0 <= (open = cheat.nextElementByTagName(open, new string[] { "h3" }))) { if (cheat.getAttrib(open, "class").Contains("title12_title") && cheat.getContent(open).Contains("中止")) { 中止 = true; break; } open++; } return null;
                    }
                    var x = new Dictionary<string, データ>();
                    // xx maps the n-th triple in i<k<l order to its cell position on the page.
                    var xx = new int[] { 0, 1, 2, 3, 4, 6, 8, 10, 13, 16, 5, 7, 9, 11, 14, 17, 12, 15, 18, 19 };
                    int j = 0;
                    for (int i = 1; i <= 6; i++)
                    {
                        for (int k = i + 1; k <= 6; k++)
                        {
                            for (int l = k + 1; l <= 6; l++)
                            {
                                string s = i.ToString() + "=" + k.ToString() + "=" + l.ToString();
                                if (double.TryParse(three[xx[j++]], out var odds)) x[s] = new データ(s, odds);
                            }
                        }
                    }
                    三連複買い目s = new ReadOnlyDictionary<string, データ>(x);
                    三連複人気s = OddsSort(三連複買い目s);
                    AppUtil.Put(AppUtil.information, $"O {7} {レースコード} {三連複更新時刻:HHmm}");
                }
                return html;
            }
            catch (Exception e) { AppUtil.Put(AppUtil.caution, $"{cache.cachepath} {e.Message} Trace {e.StackTrace}"); return null; }
        }
        /// <summary>
        /// One page fills both two-boat types: the first 30 cells are 二連単 and cells 30 to 44 are
        /// 二連複, so fewer than 45 aborts.
        /// </summary>
        internal string Download２連単複(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/odds2tf?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                共通情報(cheat);
                lock (sync)
                {
                    var open = cheat.nextElementByAttrib(0, "tab4_refreshText");
                    if (0 <= open) 二連単複更新時刻 = DateTime.ParseExact(cheat.getContent(open).Replace("オッズ更新時間", "").Trim(), "H:mm", null);
                    else 二連単複更新時刻 = DateTime.MaxValue;

                    var three = new List<string>();
                    open = 0;
                    while (0 <= (open = cheat.nextElementByAttrib(open, "oddsPoint"))) { three.Add(cheat.getContent(open)); open++; }
                    if (three.Count == 0 && 締切予定時刻.AddMinutes(-10) < DateTime.Now) { 中止 = true; return null; }
                    if (three.Count < 45)
                    {
                        open = 0; while (0 <= (open = cheat.nextElementByTagName(open, new string[] { "h3" }))) { if (cheat.getAttrib(open, "class").Contains("title12_title") && cheat.getContent(open).Contains("中止")) { 中止 = true; break; } open++; } return null;
                    }
                    var x = new Dictionary<string, データ>();
                    for (int i = 1; i <= 6; i++)
                    {
                        var j = 0;
                        for (int k = 1; k <= 6; k++)
                        {
                            if (i != k)
                            {
                                string s = i.ToString() + "-" + k.ToString();
                                // Same column layout as 三連単: for first boat i the j-th partner is
                                // at j*6 + i - 1, so "1-2" is cell 0 and "1-3" cell 6.
                                if (double.TryParse(three[j++ * 6 + i - 1], out var odds)) x[s] = new データ(s, odds);
                            }
                        }
                    }
                    二連単買い目s = new ReadOnlyDictionary<string, データ>(x);
                    二連単人気s = OddsSort(二連単買い目s);
                    x = new Dictionary<string, データ>();
                    // xx maps the n-th pair in i<k order to its cell among the 二連複 block.
                    var xx = new int[] { 30, 31, 33, 36, 40, 32, 34, 37, 41, 35, 38, 42, 39, 43, 44 };
                    int n = 0;
                    for (int i = 1; i <= 6; i++)
                    {
                        for (int k = i + 1; k <= 6; k++)
                        {
                            string s = i.ToString() + "=" + k.ToString();
                            if (double.TryParse(three[xx[n++]], out var odds)) x[s] = new データ(s, odds);
                        }
                    }
                    二連複買い目s = new ReadOnlyDictionary<string, データ>(x);
                    二連複人気s = OddsSort(二連複買い目s);
                    AppUtil.Put(AppUtil.information, $"O {3} {レースコード} {二連単複更新時刻:HHmm}");
                }
                return html;
            }
            catch (Exception e) { AppUtil.Put(AppUtil.caution, $"{cache.cachepath} {e.Message} Trace {e.StackTrace}"); return null; }
        }
        /// <summary>
        /// Fetches the 拡連複 page; its 15 cells hold "low-high" text that becomes one データ2 per
        /// unordered pair.
        /// </summary>
        internal string Download拡連複(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/oddsk?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                共通情報(cheat);
                lock (sync)
                {
                    var open = cheat.nextElementByAttrib(0, "tab4_refreshText");
                    if (0 <= open) 拡連複更新時刻 = DateTime.ParseExact(cheat.getContent(open).Replace("オッズ更新時間", "").Trim(), "H:mm", null);
                    else 拡連複更新時刻 = DateTime.MaxValue;

                    var three = new List<string>();
                    open = 0;
                    while (0 <= (open = cheat.nextElementByAttrib(open, "oddsPoint"))) { three.Add(cheat.getContent(open)); open++; }
                    if (three.Count == 0 && 締切予定時刻.AddMinutes(-10) < DateTime.Now) { 中止 = true; return null; }
                    if (three.Count < 15)
                    {
                        open = 0; while (0 <= (open = cheat.nextElementByTagName(open, new string[] { "h3" }))) { if (cheat.getAttrib(open, "class").Contains("title12_title") && cheat.getContent(open).Contains("中止")) { 中止 = true; break; } open++; } return null;
                    }
                    var x = new Dictionary<string, データ2>();
                    var xxs = new int[] { 0, 1, 3, 6, 10, 2, 4, 7, 11, 5, 8, 12, 9, 13, 14 };
                    int j = 0;
                    for (int i = 1; i <= 6; i++)
                    {
                        for (int k = i + 1; k <= 6; k++)
                        {
                            string s = i.ToString() + "=" + k.ToString();
                            // A cell that does not split into exactly two numbers leaves that pair
                            // out.
                            string[] oddss = three[xxs[j++]].Split('-');
                            if (oddss.Length == 2 && double.TryParse(oddss[0], out var lodds) && double.TryParse(oddss[1], out var hodds)) x[s] = new データ2(s, lodds, hodds);
                        }
                    }
                    拡連複買い目s = new ReadOnlyDictionary<string, データ2>(x);
                    AppUtil.Put(AppUtil.information, $"O {5} {レースコード} {拡連複更新時刻:HHmm}");
                }
                return html;
            }
            catch (Exception e) { AppUtil.Put(AppUtil.caution, $"{cache.cachepath} {e.Message} Trace {e.StackTrace}"); return null; }
        }
        /// <summary>
        /// The first six cells are 単勝 for boats 1 to 6 and the next six are 複勝 "low-high" ranges
        /// for the same boats.
        /// </summary>
        internal string Download単連勝(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/oddstf?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                共通情報(cheat);
                lock (sync)
                {
                    var open = cheat.nextElementByAttrib(0, "tab4_refreshText");
                    if (0 <= open) 単複勝更新時刻 = DateTime.ParseExact(cheat.getContent(open).Replace("オッズ更新時間", "").Trim(), "H:mm", null);
                    else 単複勝更新時刻 = DateTime.MaxValue;

                    var three = new List<string>();
                    open = 0;
                    while (0 <= (open = cheat.nextElementByAttrib(open, "oddsPoint"))) { three.Add(cheat.getContent(open)); open++; }
                    if (three.Count == 0 && 締切予定時刻.AddMinutes(-10) < DateTime.Now) { 中止 = true; return null; }
                    if (three.Count < 12)
                    {
                        open = 0; while (0 <= (open = cheat.nextElementByTagName(open, new string[] { "h3" }))) { if (cheat.getAttrib(open, "class").Contains("title12_title") && cheat.getContent(open).Contains("中止")) { 中止 = true; break; } open++; } return null;
                    }
                    var x = new Dictionary<string, データ>();
                    for (int i = 1; i <= 6; i++) { string s = i.ToString() + ""; if (double.TryParse(three[i - 1], out var odds)) x[s] = new データ(s, odds); }
                    単勝買い目s = new ReadOnlyDictionary<string, データ>(x);
                    単勝人気s = OddsSort(単勝買い目s);
                    var y = new Dictionary<string, データ2>();
                    for (int i = 7; i <= 12; i++)
                    {
                        string s = (i - 6).ToString(); string[] oddss = three[i - 1].Split('-');
                        if (oddss.Length == 2 && double.TryParse(oddss[0], out var lodds) && double.TryParse(oddss[1], out var hodds))
                            y[s] = new データ2(s, lodds, hodds);
                    }
                    複勝買い目s = new ReadOnlyDictionary<string, データ2>(y);
                    AppUtil.Put(AppUtil.information, $"O {1} {レースコード} {単複勝更新時刻:HHmm}");
                }
                return html;
            }
            catch (Exception e) { AppUtil.Put(AppUtil.caution, $"{cache.cachepath} {e.Message} Trace {e.StackTrace}"); return null; }
        }
        /// <summary>
        /// Fetches pre-race information: per-racer data from the first grid_unit section, start
        /// exhibition timings and the pre-race weather. 直前情報確定 is set when the weather is current
        /// and timings exist, or once the deadline has passed; exceptions are logged and give null.
        /// </summary>
        internal string Download直前情報(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/beforeinfo?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                共通情報(cheat);
                // A cancelled or already confirmed race returns the page without re-parsing, and
                // the thread still treats it as a success.
                if (中止 || 直前情報確定) return html;
                var sp = new List<int>(); var tag = 0;
                while (0 <= (tag = cheat.nextElementByAttrib(tag, "grid_unit"))) { sp.Add(tag); tag++; }
                // At least two grid_unit sections are required, the racers' block and the start
                // exhibition block.
                if (sp.Count < 2) return null;

                var racers = 選手s;
                if (racers != null)
                {
                    // Each tbody before the second section belongs to the racer at the same
                    // position; the counter keeps going past null racers.
                    int body = sp[0], no = 0;
                    while (0 <= (body = cheat.nextElementByTagName(body, new string[] { "tbody" })) && body < sp[1])
                    {
                        if (no < racers.Length && racers[no] != null) racers[no].直前情報(cheat, sp[1], body);
                        body++;
                        no++;
                    }
                }

                var open = cheat.nextElementByTagName(sp[1], new string[] { "tbody" });
                var close = cheat.nextElementByTagName(sp[1], new string[] { "/tbody" });
                var start = new List<KeyValuePair<Lane, string>>();
                if (0 <= open && (open < close))//スタート展示
                {
                    int trtag = open;
                    while (0 <= (trtag = cheat.nextElementByTagName(trtag, new string[] { "tr" })) && trtag < close)
                    {
                        int tdtag;
                        // A row lacking the lane or the time tag before the table's end stops the
                        // scan, keeping the rows already read.
                        if ((tdtag = cheat.nextElementByTagName(trtag, new string[] { "td", "div", "span" })) < 0 || close < tdtag) break;
                        Lane lane = BoatDef.ToLane(cheat.getContent(tdtag));
                        if ((tdtag = cheat.nextElementByTagName(tdtag + 1, new string[] { "span", "span", "span" })) < 0 || close < tdtag) break;
                        start.Add(new KeyValuePair<Lane, string>(lane, cheat.getContent(tdtag)));
                        trtag++;
                    }
                }
                スタート展示 = start.AsReadOnly();

                var resch = false;
                var weather = new Dictionary<string, string>();
                var タグ = cheat.nextElementByAttrib(0, "weather1_title");
                if (0 < タグ)
                {
                    string s = cheat.getContent(タグ).Trim();
                    // Only a title starting with "dic" is considered. For race 1 the rest, without
                    // "現在", must parse as a time; for later races the number before "R時点" must be
                    // the previous race's number, so race 5 needs "4R時点". resch carries this
                    // "weather is current" result.
                    if (s.StartsWith("dic"))
                    {
                        s = s.Replace("dic", "").Trim();
                        if (レース番号 == 1) { if (resch = DateTime.TryParse(s.Replace("現在", ""), out _)) weather.Add("_", s); }
                        else { if (resch = int.TryParse(s.Replace("R時点", ""), out var nn)) { weather.Add("_", s); resch = nn == レース番号 - 1; } }
                    }
                }
                open = 0;
                // A label with a data element before its closing div gives a key and value; a
                // label without one is stored under "天気". A repeated key throws, and the method
                // then returns null.
                while (0 <= (open = cheat.nextElementByAttrib(open, "weather1_bodyUnitLabelTitle")))//気象情報
                {
                    var close2 = cheat.nextElementByTagName(open + 1, new string[] { "/div" });
                    if (0 <= close2)
                    {
                        string key = cheat.getContent(open).Trim(), value = null;
                        var data = cheat.nextElementByAttrib(open, "weather1_bodyUnitLabelData");
                        if (0 <= data && data <= close2) value = cheat.getContent(data).Trim();
                        if (value == null) { value = key; key = "天気"; }
                        weather.Add(key, value);
                    }
                    open++;
                }
                事前気象情報 = new ReadOnlyDictionary<string, string>(weather);
                // && binds tighter than ||: a current weather plus at least one timing confirms,
                // and a passed deadline confirms regardless.
                直前情報確定 = resch && (0 < start.Count) || (締切予定時刻 < DateTime.Now);
                AppUtil.Put(AppUtil.information, $"{"L"} {レースコード} {(直前情報確定 ? (締切予定時刻 - DateTime.Now).TotalMinutes.ToString("F2") : null)}");

                return html;
            }
            catch (Exception e) { AppUtil.Put(AppUtil.caution, $"{cache.cachepath} {e.Message} Trace {e.StackTrace}"); }
            return null;
        }
        /// <summary>
        /// Fetches or parses the result page under sync: deadline table, payouts per bet type,
        /// finish order, start timings, weather, 返還, 決まり手 and 備考. Each section is read only when
        /// the page has enough grid_unit blocks. Exceptions are logged and give null.
        /// </summary>
        internal string Download結果(string html = null)
        {
            try
            {
                if (html == null)
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString($"{Config.GetInstance().raceDataSite}/owpc/pc/race/raceresult?rno={レース番号}&jcd={(int)開催場:D2}&hd={締切予定時刻:yyyyMMdd}");
                    }
                }
                var cheat = new CheatHtml(html);
                lock (sync)
                {
                    // Stamped before parsing, so a page with no results still updates it.
                    結果取得時刻 = DateTime.Now;

                    var resch = false;
                    var date = 締切予定時刻.ToString("yyyy/MM/dd ");
                    // Same deadline-row parse as 共通情報, but changes are applied without checking
                    // that the race is today.
                    int opentime = cheat.nextElementByContent(0, "締切予定時刻");
                    if (0 <= opentime)
                    {
                        var list = new List<DateTime>();
                        int closetr = cheat.nextElementByTagName(opentime, new string[] { "/tr" });
                        while ((0 <= (opentime = cheat.nextElementByTagName(opentime, new string[] { "td" })) && opentime < closetr))
                        {
                            if (DateTime.TryParse(date + cheat.getContent(opentime), out var time)) list.Add(time);
                            opentime++;
                        }
                        if (0 < list.Count) 締切予定時刻テーブル = list.ToArray();
                        if (締切予定時刻テーブル != null && レース一覧 != null)
                        {
                            foreach (var race in レース一覧)
                            {
                                if (race.Value.レース番号 <= 締切予定時刻テーブル.Length && race.Value.締切予定時刻 != 締切予定時刻テーブル[race.Value.レース番号 - 1])
                                {
                                    AppUtil.Put(AppUtil.information, $"{race.Value.レースコード} {race.Value.締切予定時刻:HH:mm} => {締切予定時刻テーブル[race.Value.レース番号 - 1]:HH:mm}");
                                    race.Value.締切予定時刻 = 締切予定時刻テーブル[race.Value.レース番号 - 1];
                                    resch = true;
                                }
                            }
                        }
                        else if (締切予定時刻テーブル != null && レース番号 <= 締切予定時刻テーブル.Length && 締切予定時刻 != 締切予定時刻テーブル[レース番号 - 1])
                        {
                            AppUtil.Put(AppUtil.information, $"{レースコード} {締切予定時刻:HH:mm} => {締切予定時刻テーブル[レース番号 - 1]:HH:mm}");
                            締切予定時刻 = 締切予定時刻テーブル[レース番号 - 1];
                            resch = true;
                        }
                    }

                    if (resch && レース.SendRescheduled != null) レース.SendRescheduled?.Invoke();

                    var 単勝払戻 = new List<払戻金要素>();
                    var 複勝払戻 = new List<払戻金要素>();
                    var 二連単払戻 = new List<払戻金要素>();
                    var 二連複払戻 = new List<払戻金要素>();
                    var 拡連複払戻 = new List<払戻金要素>();
                    var 三連単払戻 = new List<払戻金要素>();
                    var 三連複払戻 = new List<払戻金要素>();
                    List<払戻金要素> 対象 = null;
                    //当たり
                    int element = 0;
                    while (0 <= (element = cheat.nextElementByAttrib(element, "class")))
                    {
                        // Each payout row has class exactly "is-p3-0". Its first td names the bet
                        // type; when that text is not a type, 対象 keeps the previous row's list and
                        // the first td is read as the winning combination, so continuation rows
                        // join the earlier type.
                        if (cheat.getAttrib(element, "class") == "is-p3-0")
                        {
                            int target = cheat.nextElementByTagName(element, new string[] { "td" });
                            var known = true;
                            switch (BoatDef.ToKachishiki(cheat.getContent(target)))
                            {
                                case Kachishiki.単勝: 対象 = 単勝払戻; break;
                                case Kachishiki.複勝: 対象 = 複勝払戻; break;
                                case Kachishiki.二連単: 対象 = 二連単払戻; break;
                                case Kachishiki.二連複: 対象 = 二連複払戻; break;
                                case Kachishiki.拡連複: 対象 = 拡連複払戻; break;
                                case Kachishiki.三連単: 対象 = 三連単払戻; break;
                                case Kachishiki.三連複: 対象 = 三連複払戻; break;
                                default: known = false; break;
                            }
                            if (known) target = cheat.nextElementByTagName(target + 1, new string[] { "td" });
                            if (対象 != null)
                            {
                                string buf;
                                if (!string.IsNullOrEmpty(buf = cheat.getContents(target).Replace("&nbsp;", "").Trim()))
                                {
                                    string 勝ち目 = buf.Trim();
                                    buf = cheat.getContents(target = cheat.nextElementByTagName(target + 1, new string[] { "td" })).Replace("&nbsp;", "").Trim();
                                    // The payout text loses &yen; and its commas, and empty text
                                    // counts as 0. Any other non-numeric text throws, and the
                                    // whole result download returns null.
                                    int 払戻金 = string.IsNullOrEmpty(buf) ? 0 : int.Parse(buf.Replace("&yen;", "").Replace(",", ""));
                                    buf = cheat.getContents(cheat.nextElementByTagName(target + 1, new string[] { "td" })).Replace("&nbsp;", "").Trim();
                                    // Popularity that does not parse is recorded as 0.
                                    int 人気 = int.TryParse(buf, out var ninki) ? ninki : 0;
                                    対象.Add(new 払戻金要素(勝ち目, 払戻金, 人気));
                                }
                            }
                        }
                        element++;
                    }
                    // Only types with at least one payout replace the stored list, so a page
                    // lacking a type keeps earlier data.
                    if (0 < 単勝払戻.Count) this.単勝払戻 = 単勝払戻.AsReadOnly();
                    if (0 < 複勝払戻.Count) this.複勝払戻 = 複勝払戻.AsReadOnly();
                    if (0 < 二連単払戻.Count) this.二連単払戻 = 二連単払戻.AsReadOnly();
                    if (0 < 二連複払戻.Count) this.二連複払戻 = 二連複払戻.AsReadOnly();
                    if (0 < 拡連複払戻.Count) this.拡連複払戻 = 拡連複払戻.AsReadOnly();
                    if (0 < 三連単払戻.Count) this.三連単払戻 = 三連単払戻.AsReadOnly();
                    if (0 < 三連複払戻.Count) this.三連複払戻 = 三連複払戻.AsReadOnly();

                    var sp = new List<int>(); int open = 0;
                    while (0 <= (open = cheat.nextElementByAttrib(open, "grid_unit"))) { sp.Add(open); open++; }//着順＆スタート情報＆天候
                    // Without grid_unit blocks, a title12_title mentioning 中止 marks the race
                    // cancelled and the page is returned.
                    if (sp.Count == 0)
                    {
                        int targetタグ = cheat.nextElementByAttrib(0, "title12_title");
                        if (0 < targetタグ && cheat.getContents(targetタグ).Contains("中止")) 中止 = true;
                        return html;
                    }

                    // count is the number of blocks after the first; 5 or more yields finish
                    // order, start timings and weather (block 4), and 4 or more yields 返還, 決まり手
                    // and 備考.
                    int count = sp.Count - 1;
                    if (5 <= count)//着順
                    {
                        var result = new List<着順要素>();
                        int タグ = sp[0], close;
                        while ((0 < (タグ = cheat.nextElementByTagName(タグ, new string[] { "tbody" })) && タグ < sp[1]))
                        {
                            int td;
                            if ((td = cheat.nextElementByTagName(タグ, new string[] { "td" })) < 0 || sp[1] < td) break;
                            // The position text is converted to narrow characters. When it equals
                            // the expected place, result.Count + 1, it is stored as null, so only
                            // other text such as a disqualification label is kept.
                            string 着順 = Microsoft.VisualBasic.Strings.StrConv(cheat.getContent(td).Trim(), Microsoft.VisualBasic.VbStrConv.Narrow, 0);
                            if ((td = cheat.nextElementByTagName(td + 1, new string[] { "td" })) < 0 || sp[1] < td) break;
                            string 枠 = cheat.getContent(td);
                            if ((td = cheat.nextElementByTagName(td + 1, new string[] { "td", "td" })) < 0 || sp[1] < td) break;
                            var レースタイム = cheat.getContent(td).Trim();
                            // An empty race time is stored as null.
                            result.Add(new 着順要素(枠, string.IsNullOrEmpty(レースタイム) ? null : レースタイム, 着順 == $"{result.Count + 1}" ? null : 着順));
                            タグ++;
                        }
                        this.着順 = result.AsReadOnly();
                        var start = new List<KeyValuePair<Lane, string>>();
                        タグ = sp[1];
                        int tdtag;
                        // Each boat number found after block 1 is paired with the first line of
                        // its timing element; a number without a timing before its closing div is
                        // skipped.
                        while (0 <= (タグ = cheat.nextElementByAttrib(タグ, "table1_boatImage1Number")))
                        {
                            if ((close = cheat.nextElementByTagName(タグ + 1, new string[] { "/div" })) < 0) { タグ++; continue; }
                            Lane lane = BoatDef.ToLane(cheat.getContent(タグ));
                            if ((tdtag = cheat.nextElementByAttrib(タグ, "table1_boatImage1TimeInner")) < 0 || close <= tdtag) { タグ++; continue; }
                            start.Add(new KeyValuePair<Lane, string>(lane, cheat.getContent(tdtag).Split('\n')[0].Trim()));
                            タグ++;
                        }
                        スタート情報 = start.AsReadOnly();
                        var weather = new Dictionary<string, string>();
                        タグ = sp[4];
                        while (0 <= (タグ = cheat.nextElementByAttrib(タグ, "weather1_bodyUnitLabelTitle")))//気象情報
                        {
                            var close2 = cheat.nextElementByTagName(タグ + 1, new string[] { "/div" });
                            if (0 <= close2)
                            {
                                string key = cheat.getContent(タグ).Trim(), value = null;
                                var data = cheat.nextElementByAttrib(タグ, "weather1_bodyUnitLabelData");
                                if (0 <= data && data <= close2) value = cheat.getContent(data).Trim();
                                if (value == null) { value = key; key = "天気"; }
                                weather.Add(key, value);
                            }
                            タグ++;
                        }
                        水面気象情報 = new ReadOnlyDictionary<string, string>(weather);
                    }
                    if (4 <= count)
                    {
                        // The block holding 返還 and the extra tables is 5 when count is at least 5
                        // and 3 otherwise; 7 blocks give block 5, 5 blocks give block 3.
                        count = 5 <= count ? 5 : 3;
                        var 返還 = new List<Lane>();
                        int タグ = sp[count];
                        // Each line of a numberSet1_row is read as a lane, and lines that map to
                        // Lane.不明 are dropped.
                        while (0 <= (タグ = cheat.nextElementByAttrib(タグ, "numberSet1_row"))) { foreach (string x in cheat.getContents(タグ).Trim().Split('\n')) { Lane lane = BoatDef.ToLane(x.Trim()); if (lane != Lane.不明) 返還.Add(lane); } タグ++; }
                        this.返還 = 返還.AsReadOnly();

                        int opentd = cheat.nextElementByTagName(sp[count], new string[] { "tbody", "tbody" });
                        if (0 <= opentd)
                        {
                            int closetd = cheat.nextElementByTagName(opentd, new string[] { "/tbody" });
                            // Every td of the second tbody overwrites 決まり手, so the last cell's
                            // text is kept.
                            if (0 <= closetd) { while ((0 <= (opentd = cheat.nextElementByTagName(opentd, new string[] { "td" }))) && opentd < closetd) { 決まり手 = cheat.getContent(opentd).Trim(); opentd++; } }
                        }
                        int closetd2 = cheat.nextElementByTagName(sp[count], new string[] { "tbody", "tbody", "tbody" });
                        if (0 <= closetd2)
                        {
                            int opentd2 = cheat.nextElementByTagName(closetd2, new string[] { "/tbody" });
                            // 備考 is taken the same way from the third tbody, with &nbsp; removed,
                            // so the last cell wins.
                            if (0 <= opentd2) { while ((0 <= (closetd2 = cheat.nextElementByTagName(closetd2, new string[] { "td" }))) && closetd2 < opentd2) { 備考 = cheat.getContent(closetd2).Replace("&nbsp;", "").Trim(); closetd2++; } }
                        }
                    }
                }
                // The log line ends with whether a finish order is known after this parse.
                AppUtil.Put(AppUtil.information, $"{"R"} {レースコード} {着順 != null}");
                return html;
            }
            catch (Exception e) { AppUtil.Put(AppUtil.caution, $"{cache.cachepath} {e.Message} Trace {e.StackTrace}"); return null; }
        }
        #endregion
    }
}
