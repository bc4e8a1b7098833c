/*
 * Scrapes the daily race index into one 本日のレース per venue. Download本日のレース records each venue's
 * current race number, cancellation, time band, title, grade, series flags and links, and fills
 * its deadline from the row that follows. With deep set, CreateDownloadThreadレース一覧 starts one
 * worker per venue, and each worker calls レース概要.Downloadレース一覧 and stores the result in its venue's
 * レース一覧. A shared bit mask and a reset event let the caller block until every worker has finished.
 * The returned dictionary is the same one the workers update.
 */
using Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace boatrace
{
    public enum レースグレード
    {
        SG=0,
        G1=1,
        G2=2,
        G3=3,
        一般=4,
        不明=-1,
    }
    public class 本日のレース
    {
        /// <summary>
        /// Series are bit flags, so シリーズ 6 sets both オールレディース and ヴィーナスシリーズ.
        /// </summary>
        const int _ルーキーシリーズ = 1;
        const int _オールレディース = 2;
        const int _ヴィーナスシリーズ = 4;
        public JyoCode 開催場 { get; }

        public int レース番号 { get; }

        public bool 中止 { get; }

        public TimeZone 開催時間帯 { get; }

        public string タイトル { get; }

        public string 開催期間 { get; }

        public string 日次 { get; }

        public DateTime 締切予定時刻 { get; private set; }

        public レースグレード グレード { get; }

        public bool ルーキーシリーズ { get; }

        public bool オールレディース { get; }

        public bool ヴィーナスシリーズ { get; }

        public Dictionary<string, string> レース別情報 { get; }

        public Dictionary<int, レース概要> レース一覧 { get; internal set; }

        public 本日のレース(
            JyoCode 開催場, int レース番号, bool 中止, TimeZone 開催時間帯, 
            string タイトル, 
            string 開催期間, string 日次, 
            レースグレード グレード, int シリーズ, Dictionary<string,string>レース別情報)
        {
            this.開催場 = 開催場;
            this.レース番号 = レース番号;
            this.中止 = 中止;
            this.開催時間帯 = 開催時間帯;
            this.タイトル = タイトル;
            this.開催期間 = 開催期間;
            this.日次 = 日次;
            this.グレード = グレード;
            ルーキーシリーズ = (シリーズ & _ルーキーシリーズ) != 0;
            オールレディース = (シリーズ & _オールレディース) != 0;
            ヴィーナスシリーズ = (シリーズ & _ヴィーナスシリーズ) != 0;
            this.レース別情報 = レース別情報;
            // DateTime(0) marks a deadline not yet read; the parser sets it from the row after the
            // venue cell. レース一覧 stays null until a worker fills it.
            締切予定時刻 = new DateTime(0);
            レース一覧 = null;

        }

        /// <summary>
        /// Shared by all workers of one call: the venues as an indexable array, the event the
        /// caller waits on, and a mask with one bit per worker still running. Three venues start at
        /// 0b111.
        /// </summary>
        class ResultOfDownloadThreadレース一覧
        {
            public KeyValuePair<JyoCode, 本日のレース>[] table { get; }
            public ManualResetEventSlim slim { get; }
            public int flag { get; internal set; }
            public ResultOfDownloadThreadレース一覧(Dictionary<JyoCode, 本日のレース> dic)
            {
                table = dic.ToArray();
                slim = new ManualResetEventSlim();
                // Each table entry needs its own bit of the int, which covers up to 31 entries.
                flag = (1 << table.Length) - 1;
            }
        }


        class DownloadThreadレース一覧 : WorkerThread
        {
            ResultOfDownloadThreadレース一覧 result;
            int index;
            string dt;

            /// <summary>
            /// The worker starts as soon as it is constructed, so result must already be complete.
            /// </summary>
            public DownloadThreadレース一覧(ResultOfDownloadThreadレース一覧 result, int index, string dt = null)
            {
                this.result = result;
                this.index = index;
                this.dt = dt;
                Start();
            }

            protected override void DoSomething()
            {
                var kvp = result.table[index];
                var cli = kvp.Value;
                // A venue marked canceled is still fetched when its race number is above 1. Venues
                // without a レース一覧 link are skipped.
                if (!cli.中止 || 1 < cli.レース番号)
                {
                    if (cli.レース別情報.ContainsKey("レース一覧"))
                    {
                        // The download gets up to three attempts; each failure is logged with
                        // venue code and date, followed by a 500 ms pause. A null result for a
                        // canceled day counts as success.
                        for (int r = 0; r < 3; r++)
                        {
                            try { cli.レース一覧 = レース概要.Downloadレース一覧(kvp.Key, dt, int.MaxValue); }
                            catch(Exception e) 
                            {
                                AppUtil.caution.Put($"{(int)kvp.Key} {dt} {e.Message}");
                                System.Threading.Thread.Sleep(500);
                                continue;
                            }
                            break;
                        }
                    }
                }
            }

            protected override void Terminate()
            {
                lock (result)
                {
                    // The lock makes clear-and-test atomic, so exactly one worker, the one
                    // clearing the last bit, sets the event.
                    if ((result.flag &= ~(1 << index)) == 0)  // 最後のスレッドが使用した場合の処理
                    {
                        result.slim.Set();
                    }
                }
            }
        }
        /// <summary>
        /// When no dictionary is given, the venue list is downloaded first without the deep pass.
        /// An empty list returns at once, since no worker would ever set the event.
        /// </summary>
        internal static Dictionary<JyoCode, 本日のレース> CreateDownloadThreadレース一覧(Dictionary<JyoCode, 本日のレース> dic, string dt = null)
        {
            if (dic == null)
                dic = Download本日のレース(false, dt == null ? DateTime.Now.ToString("yyyyMMdd") : dt);
            if (dic.Count == 0)
                return dic;
            var rst = new ResultOfDownloadThreadレース一覧(dic);
            var arr = new DownloadThreadレース一覧[dic.Count];
            for (int i = 0; i < dic.Count; i++)
            {
                arr[i] = new DownloadThreadレース一覧(rst, i, dt);
            }
            // Blocks until every worker has cleared its bit, then returns the same dictionary with
            // レース一覧 filled in place.
            rst.slim.Wait();
            return dic;
        }
        /// <summary>
        /// 日付 is yyyyMMdd, or null for today. deep additionally downloads each venue's race list.
        /// </summary>
        internal static Dictionary<JyoCode, 本日のレース> Download本日のレース(bool deep, string 日付 = null)
        {
            DateTime start = DateTime.Now;

            string url;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                url = wc.DownloadString(string.Format(Config.GetInstance().raceDataSite + "/owpc/pc/race/index?hd={0}", 日付 == null ? DateTime.Now.ToString("yyyyMMdd") : 日付));
            }

            var cheat = new Custom.CheatHtml(url);
            int n, m, t;
            JyoCode jyoCode = JyoCode.トップページ;
            // studyMonth is the date prefix for deadlines. When 日付 is null it stays null, so the
            // deadline string is just the time, which DateTime.TryParse puts on the current date.
            string studyMonth= 日付 == null ? null : DateTime.ParseExact(日付, "yyyyMMdd", null).ToString("yyyy/MM/dd ");
            var hash = new Dictionary<JyoCode, 本日のレース>();
            n = 0;
            // A cell with is-fBold is-fs15 is either a venue's td, which starts a record, or a tr,
            // which holds its deadline. jyoCode carries the venue from the td to the tr.
            while (0 <= (n = cheat.nextElementByAttrib(n + 1, "is-fBold is-fs15")))
            {
                switch (cheat.getTag(n))
                {
                    case "td":
                        if (0 > (t = cheat.nextElementByTagName(n, new string[] { "img/" })))
                            break;
                        int num = 1;
                        bool notRace = false;
                        string title;
                        string 開催期間 = null;
                        string 日次 = null;
                        Dictionary<string, string> その他 = new Dictionary<string, string>();
                        if ((url = cheat.getAttribs(t)) != null)
                        {
                            int mark;
                            // The two digits after text_place1_ in the logo path are parsed as the
                            // JyoCode. The next td's text before R is the current race number, so
                            // 5R gives 5, and 中止 marks the venue canceled.
                            if (0 <= (mark = url.IndexOf(@"/static_extra/pc/images/text_place1_")))
                            {
                                jyoCode = (JyoCode)int.Parse(
                                    url.Substring(mark + @"/static_extra/pc/images/text_place1_".Length, 2));

                                if (0 <= (t = cheat.nextElementByTagName(t, new string[]{"td"}))) 
                                {
                                    var buf = cheat.getContents(t);
                                    if (0 <= (mark = buf.IndexOf("R")))
                                        num = int.Parse(buf.Substring(0, mark));
                                    if (buf.Contains("中止"))
                                        notRace = true;
                                }
                            }
                        }
                        // The title cell anchors the rest: the second td before it holds the grade
                        // and series classes, and the td just before it holds the time band. url
                        // is reused as scratch for these strings.
                        if (0 > (t = cheat.nextElementByAttrib(t, "is-alignL is-fBold is-p10-7")))
                            break;

                        url = cheat.getAttrib(cheat.prevElementByTagName(t - 1, new string[] { "td", "td" }), "class").Trim();
                        レースグレード g = レースグレード.不明;
                        // The first class found in the order SG, G1, G2, G3, ippan decides the
                        // grade; if none matches, the grade is 不明.
                        if (0 <= url.IndexOf("is-SG"))
                            g = レースグレード.SG;
                        else if (0 <= url.IndexOf("is-G1"))
                            g = レースグレード.G1;
                        else if (0 <= url.IndexOf("is-G2"))
                            g = レースグレード.G2;
                        else if (0 <= url.IndexOf("is-G3"))
                            g = レースグレード.G3;
                        else if (0 <= url.IndexOf("is-ippan"))
                            g = レースグレード.一般;
                        int シリーズ = 0;
                        if (0 <= url.IndexOf("is-lady"))
                            シリーズ |= _オールレディース;
                        if (0 <= url.IndexOf("is-venus"))
                            シリーズ |= _ヴィーナスシリーズ;
                        if (0 <= url.IndexOf("is-rookie"))
                            シリーズ |= _ルーキーシリーズ;

                        // Any class other than the four listed keeps ノーマル.
                        TimeZone timeZone = TimeZone.ノーマル;
                        if ((url = cheat.getAttrib(cheat.prevElementByTagName(t - 1, new string[] { "td" }), "class")) != null)
                        {
                            string 開催時間帯 = url.Trim();
                            switch (開催時間帯)
                            {
                                case "is-morning":
                                    timeZone = TimeZone.モーニング;
                                    break;
                                case "is-summer":
                                    timeZone = TimeZone.サマータイム;
                                    break;
                                case "is-nighter":
                                    timeZone = TimeZone.ナイター;
                                    break;
                                case "is-midnight":
                                    timeZone = TimeZone.ミッドナイト;
                                    break;

                            }
                        }

                        // The element after the title cell is taken as the race-list link when it
                        // is an a tag carrying href. Substring(5) drops the href= prefix.
                        url = cheat.getAttribs(++t);
                        if (cheat.getTag(t) == "a" && url.Contains("href"))
                            その他["レース一覧"] = url.Substring(5).Replace("\"", "").Replace("&amp;", "&");
                        title = cheat.getContent(t);
                        if (0 <= (t = cheat.nextElementByTagName(t, new string[] { "td" })))
                        {
                            // The text of the next td, minus its child's text (the 日次), becomes
                            // 開催期間.
                            日次 = cheat.getContent(t + 1);
                            開催期間 = cheat.getContents(t).Replace(日次, "");
                        }

                        // Each li up to the closing ul whose next element has attributes adds
                        // label to URL in その他. The scan stops at the first li without one.
                        if (0 <= (t = cheat.nextElementByAttrib(t, "textLinks3")))
                        {
                            m = cheat.nextElementByTagName(t, new string[] { "/ul" });
                            if (0 <= m)
                                while (0 <= (t = cheat.nextElementByTagName(++t, new string[] { "li" })) && t < m)
                                {
                                    if ((url = cheat.getAttribs(t + 1)) == null)
                                        break;
                                    その他[cheat.getContents(t)] = url.Substring(5).Replace("\"", "").Replace("&amp;", "&");
                                }
                        }

                        // A record is stored only while jyoCode holds a venue, and a repeated code
                        // overwrites the earlier record.
                        if (JyoCode.トップページ != jyoCode)
                            hash[jyoCode] = new 本日のレース(
                            jyoCode, num, notRace, timeZone,
                            title, 開催期間, 日次, g, シリーズ,
                            その他);

                        break;
                    case "tr":
                        if (0 <= (t = cheat.nextElementByTagName(n, new string[] { "td" })) &&
                            JyoCode.トップページ != jyoCode)
                        {
                            // An unparsable time leaves DateTime(0). Resetting jyoCode afterwards
                            // keeps later rows from being tied to this venue.
                            if (DateTime.TryParse(studyMonth + cheat.getContent(t), out DateTime dt))
                                hash[jyoCode].締切予定時刻 = dt;
                            jyoCode = JyoCode.トップページ;
                        }
                        break;
                }
            }

            if (deep && 0 < hash.Count)
            {
                CreateDownloadThreadレース一覧(hash, 日付);
                // Logs the date, venue count and elapsed seconds of the deep download.
                Custom.AppUtil.information.Put($"{日付 ?? DateTime.Now.ToString("yyyyMMdd")} Count - {hash.Count} - {(DateTime.Now - start).TotalSeconds}");
            }

            return hash;
        }
    }
}
