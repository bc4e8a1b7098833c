/*
 * Downloads the race index for one venue and date and turns each race row into a レース概要 holding
 * venue, race number, deadline, racers and per-race links. Downloadレース一覧 fetches the page and
 * hands the HTML to CheatHtml. It then walks element positions forward, bounding each lookup by
 * the start of the next race row so data never spills across races. The result is keyed by race
 * number, and it is null when the active day tab is missing or marked canceled.
 */
using Custom;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;

namespace boatrace
{
    public class レース概要
    {
        public JyoCode 開催場 { get; }

        public int レース番号 { get; }

        /// <summary>
        /// 締切予定時刻
        /// </summary>
        public DateTime 締切予定時刻 { get; }

        public IReadOnlyList<レース概要レーサー> 出場レーサー { get; }

        public IReadOnlyDictionary<string, string> レース別情報 { get; }

        public レース概要(JyoCode 開催場, int レース番号, DateTime 締切予定時刻, List<レース概要レーサー> 出場レーサー, Dictionary<string, string> レース別情報)
        {
            this.開催場 = 開催場;
            this.レース番号 = レース番号;
            this.締切予定時刻 = 締切予定時刻;
            // Both collections are wrapped rather than copied, so later changes to the passed list
            // or dictionary show through.
            this.出場レーサー = 出場レーサー.AsReadOnly();
            this.レース別情報 = new ReadOnlyDictionary<string, string>(レース別情報);
        }

        public class レース概要レーサー
        {
            public string 氏名 { get; }
            public bool 女性 { get; }
            public string 級別 { get; }
            public string href { get; }
            public レース概要レーサー(string 氏名, bool 女性, string 級別, string href)
            {
                this.氏名 = 氏名;
                this.女性 = 女性;
                this.級別 = 級別;
                this.href = href;
            }
        }

        /// <summary>
        /// 日付 is yyyyMMdd and defaults to today. A row is kept only while the count stays below
        /// tono - 1, so tono 4 keeps three races.
        /// </summary>
        internal static Dictionary<int, レース概要> Downloadレース一覧(JyoCode jyoCode, string 日付 = null, int tono = int.MaxValue)
        {
            string url;
            CheatHtml cheat;
            int n;
            List<int> arr;
            int m, j, k;
            Dictionary<int, レース概要> rst;

            if (日付 == null)
                日付 = DateTime.Now.ToString("yyyyMMdd");

            url = null;
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                url = wc.DownloadString(
                    $"{Config.GetInstance().raceDataSite}/owpc/pc/race/raceindex?jcd={((int)jyoCode):D2}&hd={日付}");
            }
            cheat = new CheatHtml(url);

            n = 0;
            while (true)
            {
                // The page's day tabs are li elements, and the one with class is-active1 is the
                // requested day. If its text contains 中止, the whole day is canceled.
                if ((n = cheat.nextElementByTagName(n + 1, new string[] { "li" })) <= 0)
                    return null;
                if (cheat.getAttrib(n, "class") == "is-active1")
                {
                    if (cheat.getContents(n).Contains("中止"))
                        return null;
                    break;
                }
            }

            n = 0;
            arr = new List<int>();
            while (true)
            {
                // Each element carrying is-fs14 is-fBold marks the start of one race row, and
                // their positions are collected in page order.
                if ((n = cheat.nextElementByAttrib(n + 1, "is-fs14 is-fBold")) < 0)
                    break;
                if (arr.Count + 1 < tono)
                    arr.Add(n);
            }

            // The date is reformatted as yyyy/MM/dd so the row's time text can be appended and
            // parsed.
            日付 = DateTime.ParseExact(日付, "yyyyMMdd", null).ToString("yyyy/MM/dd ");
            rst = new Dictionary<int, レース概要>();
            for (n = 0; n < arr.Count; n++)
            {
                // o is the exclusive bound for this row: the next row's start, or the closing tr
                // for the last row.
                int o = (n == arr.Count - 1) ? cheat.nextElementByTagName(arr[n], new string[] { "/tr" }) : arr[n + 1];
                // A row is skipped unless its first link reads the expected label, such as 3R for
                // the third row. Keys therefore follow row position, and a skipped row leaves a
                // gap.
                if ((k = cheat.nextElementByTagName(arr[n], new string[] { "a" })) < 0 ||
                    o <= k ||
                    cheat.getContent(k) != $"{n + 1}R" || 
                    (k = cheat.nextElementByTagName(k, new string[] { "td" })) < 0 ||
                    o <= k)
                    continue;
                DateTime dateTime = DateTime.Parse(日付 + " " + cheat.getContent(k));

                if ((k = cheat.nextElementByTagName(++k, new string[] { "td", "td" })) < 0 ||
                    o <= k)
                    continue;
                var レーサー = new List<レース概要レーサー>();
                while (true)
                {
                    // Each link is one racer. The first div after it has is-lady in its class for
                    // women, and the next div's text is the 級別. Continuing from j moves past this
                    // racer.
                    if ((k = cheat.nextElementByTagName(k, new string[] { "a" })) < 0 ||
                        o <= k ||
                        (j = cheat.nextElementByTagName(k, new string[] { "div" })) < 0 ||
                        o <= j ||
                        (m = cheat.nextElementByTagName(j + 1, new string[] { "div" })) < 0 ||
                        o <= m)
                        break;
                    レーサー.Add(new レース概要レーサー(
                        cheat.getContent(k),
                        cheat.getAttrib(j, "class").Contains("is-lady"),
                        cheat.getContent(m),
                        cheat.getAttribs(k).Replace("href=", "").Replace("\"", "")));
                    k = j;
                }

                // textLinks3 lists the per-race pages. Each li whose next element is a link
                // becomes label to URL, with the five-character href= prefix, quotes and &amp;
                // escapes stripped.
                if ((k = cheat.nextElementByAttrib(arr[n], "textLinks3")) < 0 ||
                    o <= k)
                    continue;
                var hash = new Dictionary<string, string>();
                while (true)
                {
                    if ((k = cheat.nextElementByTagName(++k, new string[] { "li" })) < 0 ||
                        o <= k)
                        break;
                    if (cheat.getTag(k + 1) == "a")
                        hash.Add(cheat.getContents(k).Trim(), cheat.getAttribs(k + 1).Substring(5).Replace("\"", "").Replace("&amp;", "&"));
                }

                rst.Add(n + 1, new レース概要(jyoCode, n + 1, dateTime, レーサー, hash));
            }

            return rst;
        }
    }
}
