// Stand-in for the race data site: a small HttpListener server on 127.0.0.1 that serves, in the
// shape the program's parsers read, the pages the program downloads while it is unlicensed: the
// day's venues, each venue's race list, the prediction with the racers' figures, the five odds
// pages and the result. Every page is computed from racers.tsv, venues.tsv, the requested date and
// the clock; the same date, venue and race always give the same race.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace StandIns
{
    public class RaceDataSite : IDisposable
    {
        internal class Racer
        {
            public int toban, age;
            public string name, grade, branch, birthplace;
            public bool woman;
            public double weight, rate, st;
        }

        class Venue
        {
            public int jcd;
            public string title, grade, slot;
        }

        public class Race
        {
            public DateTime deadline;
            public int jcd, rno;
            internal Racer[] racers;
            /// <summary>Each lane's chance to win, lane 1 first.</summary>
            public double[] p;
            public int seed;
        }

        readonly List<Racer> racers;
        readonly List<Venue> venues;
        readonly HttpListener listener = new HttpListener();
        static readonly double[] laneFactor = { 2.2, 1.4, 1.2, 1.0, 0.8, 0.7 };
        /// <summary>Minutes after its deadline from which a race has its result.</summary>
        public const int ResultDelay = 3;

        public string Address { get; private set; }

        public RaceDataSite(string dataFolder)
        {
            racers = Rows(Path.Combine(dataFolder, "racers.tsv")).Select(f => new Racer
            {
                toban = int.Parse(f[0]), name = f[1], grade = f[2], woman = f[3] == "1", branch = f[4], birthplace = f[5],
                age = int.Parse(f[6]), weight = double.Parse(f[7]), rate = double.Parse(f[8]), st = double.Parse(f[9]),
            }).ToList();
            venues = Rows(Path.Combine(dataFolder, "venues.tsv")).Select(f => new Venue
            {
                jcd = int.Parse(f[0]), title = f[1], grade = f[2], slot = f[3],
            }).ToList();
        }

        static IEnumerable<string[]> Rows(string path)
        {
            return File.ReadAllLines(path, Encoding.UTF8).Where(l => l.Length > 0 && l[0] != '#').Skip(1).Select(l => l.Split('\t'));
        }

        public void Start(int port)
        {
            Address = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Serve(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(Serve, null);
            }
            catch (Exception)
            {
                return;
            }
            string page = null;
            try
            {
                page = Page(context.Request.Url.AbsolutePath, context.Request.QueryString, DateTime.Now);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            byte[] body = Encoding.UTF8.GetBytes(page ?? "<html><body>Not Found</body></html>");
            context.Response.StatusCode = page == null ? 404 : 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The page at path for the query, as the site shows it at now; null for a page it does not
        /// serve.
        /// </summary>
        public string Page(string path, System.Collections.Specialized.NameValueCollection query, DateTime now)
        {
            DateTime date = DateTime.ParseExact(query["hd"] ?? now.ToString("yyyyMMdd"), "yyyyMMdd", null);
            if (path == "/owpc/pc/race/index") return IndexPage(date, now);
            var meeting = Meetings(date).FirstOrDefault(v => v.Key.jcd == int.Parse(query["jcd"] ?? "0"));
            if (meeting.Key == null) return null;
            if (path == "/owpc/pc/race/raceindex") return RaceIndexPage(date, meeting.Key, meeting.Value);
            int rno = int.Parse(query["rno"] ?? "0");
            if (rno < 1 || 12 < rno) return null;
            var race = GetRace(date, meeting.Key.jcd, rno);
            // Only the index, the race list and these seven pages answer here. Any other path
            // gives 404, including racelist, the race card that RaceIndexPage links to, which the
            // real site serves.
            switch (path)
            {
                case "/owpc/pc/race/pcexpect": return PredictionPage(race, meeting.Key);
                case "/owpc/pc/race/odds3t": return OddsPage(race, now, Trifectas(race).Select(c => Odds(race, c.Key, c.Value, now)));
                case "/owpc/pc/race/odds3f": return OddsPage(race, now, Trios(race).Select(c => Odds(race, c.Key, c.Value, now)));
                case "/owpc/pc/race/odds2tf": return OddsPage(race, now, Exactas(race).Concat(Quinellas(race)).Select(c => Odds(race, c.Key, c.Value, now)));
                case "/owpc/pc/race/oddsk": return OddsPage(race, now, Wides(race).Select(c => Range(race, c.Key, c.Value, now)));
                case "/owpc/pc/race/oddstf": return OddsPage(race, now, Wins(race).Select(c => Odds(race, c.Key, c.Value, now)).Concat(Places(race).Select(c => Range(race, c.Key, c.Value, now))));
                case "/owpc/pc/race/raceresult": return ResultPage(race, now);
            }
            return null;
        }

        static int Hash(string s)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in s) h = (h ^ c) * 16777619;
                return (int)(h & 0x7FFFFFFF);
            }
        }

        /// <summary>
        /// The day's meetings with their first deadline: six of the venues, one after another in
        /// spans of four hours, so that races close at every hour of the day.
        /// </summary>
        List<KeyValuePair<Venue, DateTime>> Meetings(DateTime date)
        {
            var random = new Random(Hash(date.ToString("yyyyMMdd")));
            var chosen = venues.OrderBy(v => random.Next()).Take(6).OrderBy(v => v.jcd).ToList();
            return chosen.Select((v, k) => new KeyValuePair<Venue, DateTime>(v, date.AddHours(4 * k).AddMinutes(2))).ToList();
        }

        public Race GetRace(DateTime date, int jcd, int rno)
        {
            var first = Meetings(date).First(m => m.Key.jcd == jcd).Value;
            // Each race's entries are six racers drawn from racers.tsv with a seed made from the
            // date, venue and race number. The real site shows the racers actually entered.
            var race = new Race { deadline = first.AddMinutes(20 * (rno - 1)), jcd = jcd, rno = rno, seed = Hash($"{date:yyyyMMdd} {jcd} {rno}") };
            var random = new Random(race.seed);
            race.racers = racers.OrderBy(r => random.Next()).Take(6).ToArray();
            var strength = race.racers.Select((r, i) => r.rate * r.rate * laneFactor[i]).ToArray();
            race.p = strength.Select(s => s / strength.Sum()).ToArray();
            return race;
        }

        // Chances of each combination, in the order the odds pages list them (Harville's model).
        double P3(Race r, int a, int b, int c) => r.p[a - 1] * r.p[b - 1] / (1 - r.p[a - 1]) * r.p[c - 1] / (1 - r.p[a - 1] - r.p[b - 1]);
        double P2(Race r, int a, int b) => r.p[a - 1] * r.p[b - 1] / (1 - r.p[a - 1]);

        static IEnumerable<int[]> Pairs()
        {
            for (int i = 1; i <= 6; i++) for (int k = i + 1; k <= 6; k++) yield return new[] { i, k };
        }

        /// <summary>120 trifectas: row j, column i holds the j-th combination that starts with i.</summary>
        IEnumerable<KeyValuePair<string, double>> Trifectas(Race r)
        {
            for (int j = 0; j < 20; j++)
                for (int i = 1; i <= 6; i++)
                {
                    var rest = (from k in Enumerable.Range(1, 6) where k != i from l in Enumerable.Range(1, 6) where l != i && l != k select new[] { k, l }).ElementAt(j);
                    yield return new KeyValuePair<string, double>($"{i}-{rest[0]}-{rest[1]}", P3(r, i, rest[0], rest[1]));
                }
        }

        /// <summary>20 trios, placed on the page in the order Download３連複 reads them back.</summary>
        IEnumerable<KeyValuePair<string, double>> Trios(Race r)
        {
            var xx = new[] { 0, 1, 2, 3, 4, 6, 8, 10, 13, 16, 5, 7, 9, 11, 14, 17, 12, 15, 18, 19 };
            var trios = (from i in Enumerable.Range(1, 6) from k in Enumerable.Range(i + 1, 6 - i) from l in Enumerable.Range(k + 1, 6 - k)
                         select new KeyValuePair<string, double>($"{i}={k}={l}", Permutations(i, k, l).Sum(o => P3(r, o[0], o[1], o[2])))).ToArray();
            return Enumerable.Range(0, 20).Select(position => trios[Array.IndexOf(xx, position)]);
        }

        static IEnumerable<int[]> Permutations(int a, int b, int c)
        {
            return new[] { new[] { a, b, c }, new[] { a, c, b }, new[] { b, a, c }, new[] { b, c, a }, new[] { c, a, b }, new[] { c, b, a } };
        }

        IEnumerable<KeyValuePair<string, double>> Exactas(Race r)
        {
            for (int j = 0; j < 5; j++)
                for (int i = 1; i <= 6; i++)
                {
                    int k = Enumerable.Range(1, 6).Where(x => x != i).ElementAt(j);
                    yield return new KeyValuePair<string, double>($"{i}-{k}", P2(r, i, k));
                }
        }

        IEnumerable<KeyValuePair<string, double>> Quinellas(Race r)
        {
            var xx = new[] { 30, 31, 33, 36, 40, 32, 34, 37, 41, 35, 38, 42, 39, 43, 44 };
            var pairs = Pairs().Select(q => new KeyValuePair<string, double>($"{q[0]}={q[1]}", P2(r, q[0], q[1]) + P2(r, q[1], q[0]))).ToArray();
            return Enumerable.Range(30, 15).Select(position => pairs[Array.IndexOf(xx, position)]);
        }

        IEnumerable<KeyValuePair<string, double>> Wides(Race r)
        {
            var xxs = new[] { 0, 1, 3, 6, 10, 2, 4, 7, 11, 5, 8, 12, 9, 13, 14 };
            var pairs = Pairs().Select(q => new KeyValuePair<string, double>($"{q[0]}={q[1]}",
                Enumerable.Range(1, 6).Where(c => c != q[0] && c != q[1]).Sum(c => Permutations(q[0], q[1], c).Sum(o => P3(r, o[0], o[1], o[2]))))).ToArray();
            return Enumerable.Range(0, 15).Select(position => pairs[Array.IndexOf(xxs, position)]);
        }

        IEnumerable<KeyValuePair<string, double>> Wins(Race r) => Enumerable.Range(1, 6).Select(i => new KeyValuePair<string, double>($"{i}", r.p[i - 1]));

        IEnumerable<KeyValuePair<string, double>> Places(Race r) =>
            Enumerable.Range(1, 6).Select(i => new KeyValuePair<string, double>($"{i}", r.p[i - 1] + Enumerable.Range(1, 6).Where(j => j != i).Sum(j => P2(r, j, i))));

        /// <summary>
        /// 75 % of the stakes paid back, moving in steps of five minutes until the deadline, when
        /// the odds become final.
        /// </summary>
        double OddsValue(Race r, string combination, double chance, DateTime now)
        {
            // The odds here come from the model's chances with a hashed drift. On the real site,
            // betting is pari-mutuel, so the odds follow the money staked in each pool.
            double minutes = Math.Max(0, Math.Ceiling((r.deadline - now).TotalMinutes / 5));
            double drift = 1 + 0.08 * Math.Sin(minutes + Hash(combination + r.seed) % 7) * Math.Min(1, minutes / 6);
            return Math.Max(1.0, Math.Round(0.75 / chance * drift, 1));
        }

        string Odds(Race r, string combination, double chance, DateTime now) => OddsValue(r, combination, chance, now).ToString("0.0");

        string Range(Race r, string combination, double chance, DateTime now)
        {
            double odds = OddsValue(r, combination, chance, now);
            return $"{Math.Max(1.0, Math.Round(odds * 0.8, 1)):0.0}-{Math.Round(odds * 1.3, 1):0.0}";
        }

        StringBuilder Head(string title)
        {
            var page = new StringBuilder();
            page.Append($"<html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>\n");
            return page;
        }

        string IndexPage(DateTime date, DateTime now)
        {
            var page = Head("本日のレース");
            page.Append("<table><tbody>\n");
            foreach (var meeting in Meetings(date))
            {
                var venue = meeting.Key;
                var races = Enumerable.Range(1, 12).Select(n => GetRace(date, venue.jcd, n)).ToList();
                var next = races.FirstOrDefault(r => now < r.deadline) ?? races.Last();
                page.Append($"<tr><td class=\"is-arrow1 is-fBold is-fs15\"><a href=\"/owpc/pc/race/raceindex?jcd={venue.jcd:D2}&amp;hd={date:yyyyMMdd}\"><img src=\"/static_extra/pc/images/text_place1_{venue.jcd:D2}.png\" /></a></td>\n");
                page.Append($"<td>{next.rno}R</td>\n");
                page.Append($"<td class=\"{venue.grade}\"></td>\n");
                page.Append($"<td class=\"{venue.slot}\"></td>\n");
                page.Append($"<td class=\"is-alignL is-fBold is-p10-7\"><a href=\"/owpc/pc/race/raceindex?jcd={venue.jcd:D2}&amp;hd={date:yyyyMMdd}\">{venue.title}</a></td>\n");
                page.Append($"<td>{date.AddDays(-2):M/d}-{date.AddDays(3):M/d}<span>{Day(date)}</span></td></tr>\n");
                page.Append($"<tr class=\"is-fBold is-fs15\"><td>{next.deadline:HH:mm}</td></tr>\n");
            }
            page.Append("</tbody></table></body></html>\n");
            return page.ToString();
        }

        /// <summary>
        /// The meeting day here follows the day of the year, and the index shows every meeting as
        /// running from two days before the date to three days after. The real site shows each
        /// meeting's own days.
        /// </summary>
        static string Day(DateTime date) => $"{date.DayOfYear % 6 + 1}日目";

        void Common(StringBuilder page, Race race, Venue venue)
        {
            page.Append($"<h2 class=\"heading2_titleName\">{venue.title}</h2>\n");
            page.Append($"<ul class=\"tab2\"><li class=\"is-active2\"><span><span>{Day(race.deadline.Date)}</span></span></li></ul>\n");
            page.Append("<table><tbody><tr><th>締切予定時刻</th>");
            for (int n = 1; n <= 12; n++) page.Append($"<td>{GetRace(race.deadline.Date, race.jcd, n).deadline:H:mm}</td>");
            page.Append("</tr></tbody></table>\n");
        }

        string RaceIndexPage(DateTime date, Venue venue, DateTime first)
        {
            var page = Head("レース一覧");
            page.Append($"<ul class=\"tab3\"><li class=\"is-active1\"><a href=\"/owpc/pc/race/raceindex?jcd={venue.jcd:D2}&amp;hd={date:yyyyMMdd}\">{venue.title}</a></li></ul>\n");
            page.Append("<table>\n");
            for (int n = 1; n <= 12; n++)
            {
                var race = GetRace(date, venue.jcd, n);
                string query = $"rno={n}&amp;jcd={venue.jcd:D2}&amp;hd={date:yyyyMMdd}";
                page.Append($"<tbody><tr><td class=\"is-fs14 is-fBold\"><a href=\"/owpc/pc/race/racelist?{query}\">{n}R</a></td>\n");
                page.Append($"<td>{race.deadline:HH:mm}</td>\n<td></td>\n<td>");
                foreach (var racer in race.racers)
                {
                    // Racer profile links lead to a path this server does not serve, so they give
                    // 404.
                    page.Append($"<a href=\"/owpc/pc/data/racersearch/profile?toban={racer.toban}\">{racer.name}</a><div class=\"{(racer.woman ? "is-lady" : "is-man")}\"></div><div>{racer.grade}</div>\n");
                }
                page.Append("</td>\n<td><ul class=\"textLinks3\">");
                page.Append($"<li><a href=\"/owpc/pc/race/racelist?{query}\">出走表</a></li>");
                page.Append($"<li><a href=\"/owpc/pc/race/odds3t?{query}\">オッズ</a></li>");
                page.Append($"<li><a href=\"/owpc/pc/race/pcexpect?{query}\">予想</a></li>");
                page.Append($"<li><a href=\"/owpc/pc/race/raceresult?{query}\">結果</a></li>");
                page.Append("</ul></td></tr></tbody>\n");
            }
            page.Append("</table></body></html>\n");
            return page.ToString();
        }

        string PredictionPage(Race race, Venue venue)
        {
            var page = Head("予想");
            Common(page, race, venue);
            var byChance = Trifectas(race).OrderByDescending(c => c.Value).Select(c => c.Key).ToList();
            int level = Math.Min(5, (int)(race.p.Max() * 10));
            page.Append($"<div class=\"state2_lv is-lv{level}\"></div>\n<ul>");
            foreach (var combination in byChance.Take(5)) page.Append($"<li class=\"numberSet2_row\">{combination}</li>");
            page.Append("</ul>\n<table>\n");
            var random = new Random(race.seed + 7);
            foreach (var racer in race.racers)
            {
                double local = Math.Round(racer.rate + (random.NextDouble() - 0.5), 2);
                page.Append($"<tbody class=\"is-fs12\"><tr><td><div class=\"is-fs11\">{racer.toban} /<span>{racer.grade}</span></div>");
                page.Append($"<div class=\"is-fs18 is-fBold\"><a href=\"/owpc/pc/data/racersearch/profile?toban={racer.toban}\">{racer.name}</a></div>");
                page.Append($"<div class=\"is-fs11\">{racer.branch}/{racer.birthplace}<br />{racer.age}歳/{racer.weight:0.0}kg</div></td>\n");
                // The flying count here is drawn at random and the late count is always 0. The
                // real site shows each racer's recorded counts.
                page.Append($"<td class=\"is-lineH2\">F{random.Next(2)}<br />L0<br />{racer.st:0.00}</td>\n");
                page.Append($"<td class=\"is-lineH2\">{racer.rate:0.00}<br />{Math.Min(99.9, racer.rate * 6.5):0.00}<br />{Math.Min(99.9, racer.rate * 9):0.00}</td>\n");
                page.Append($"<td class=\"is-lineH2\">{local:0.00}<br />{Math.Min(99.9, local * 6.5):0.00}<br />{Math.Min(99.9, local * 9):0.00}</td>\n");
                page.Append($"<td class=\"is-lineH2\">{random.Next(10, 70)}<br />{random.Next(2500, 5000) / 100.0:0.00}<br />{random.Next(4000, 6500) / 100.0:0.00}</td>\n");
                page.Append($"<td class=\"is-lineH2\">{random.Next(10, 70)}<br />{random.Next(2500, 5000) / 100.0:0.00}<br />{random.Next(4000, 6500) / 100.0:0.00}</td>\n");
                // This meeting's earlier races: the race and lane, then rows of course, start
                // timing and finish.
                var earlier = Enumerable.Range(0, 2).Select(n => new { rno = random.Next(1, 13), lane = random.Next(1, 7), st = random.Next(5, 30) / 100.0, finish = random.Next(1, 7) }).ToList();
                page.Append("<td rowspan=\"4\"></td>");
                foreach (var e in earlier) page.Append($"<td class=\"is-boatColor{e.lane}\">{e.rno}</td>");
                page.Append($"<td rowspan=\"4\"><a href=\"/owpc/pc/race/racelist?rno={race.rno}&amp;jcd={race.jcd:D2}\">{race.rno}R</a></td></tr>\n");
                page.Append("<tr>" + string.Concat(earlier.Select(e => $"<td>{e.lane}</td>")) + "</tr>\n");
                page.Append("<tr>" + string.Concat(earlier.Select(e => $"<td>{e.st:.00}</td>")) + "</tr>\n");
                page.Append("<tr>" + string.Concat(earlier.Select(e => $"<td>{e.finish}</td>")) + "</tr></tbody>\n");
            }
            page.Append("</table></body></html>\n");
            return page.ToString();
        }

        string OddsPage(Race race, DateTime now, IEnumerable<string> odds)
        {
            var page = Head("オッズ");
            Common(page, race, venues.First(v => v.jcd == race.jcd));
            // After the deadline the odds are final and the page shows no update time.
            if (now < race.deadline) page.Append($"<p class=\"tab4_refreshText\">オッズ更新時間 {now:H:mm}</p>\n");
            page.Append("<table><tbody><tr>");
            int n = 0;
            foreach (var value in odds)
            {
                page.Append($"<td class=\"oddsPoint\">{value}</td>");
                if (++n % 6 == 0) page.Append("</tr>\n<tr>");
            }
            page.Append("</tr></tbody></table></body></html>\n");
            return page.ToString();
        }

        /// <summary>The finishing order, drawn by the race's chances.</summary>
        public int[] Order(Race race)
        {
            // The finishing order is a weighted draw seeded by the race, not the result of a race
            // that was run.
            var random = new Random(race.seed + 1);
            var left = Enumerable.Range(1, 6).ToList();
            var order = new List<int>();
            while (left.Count > 0)
            {
                double x = random.NextDouble() * left.Sum(l => race.p[l - 1]);
                int pick = left.Last();
                foreach (var l in left)
                {
                    if ((x -= race.p[l - 1]) < 0) { pick = l; break; }
                }
                order.Add(pick);
                left.Remove(pick);
            }
            return order.ToArray();
        }

        string ResultPage(Race race, DateTime now)
        {
            var page = Head("結果");
            Common(page, race, venues.First(v => v.jcd == race.jcd));
            if (now < race.deadline.AddMinutes(ResultDelay))
            {
                page.Append("</body></html>\n");
                return page.ToString();
            }
            var order = Order(race);
            DateTime final = race.deadline;
            page.Append("<table>\n");
            void Payout(string kind, IEnumerable<KeyValuePair<string, double>> all, IEnumerable<string> winners, bool range)
            {
                var ranked = all.OrderBy(c => OddsValue(race, c.Key, c.Value, final)).Select(c => c.Key).ToList();
                bool first = true;
                foreach (var winner in winners)
                {
                    var chance = all.First(c => c.Key == winner).Value;
                    double odds = OddsValue(race, winner, chance, final);
                    if (range) odds = Math.Max(1.0, Math.Round(odds * 0.8, 1));
                    int yen = (int)Math.Round(odds * 10) * 10;
                    string cell = first ? $"<td class=\"is-p3-0\">{kind}</td><td>{winner}</td>" : $"<td class=\"is-p3-0\">{winner}</td>";
                    page.Append($"<tbody><tr>{cell}<td>&yen;{yen:#,0}</td><td>{ranked.IndexOf(winner) + 1}</td></tr></tbody>\n");
                    first = false;
                }
            }
            int a = order[0], b = order[1], c = order[2];
            string Pair(int x, int y) => $"{Math.Min(x, y)}={Math.Max(x, y)}";
            var top3 = new[] { a, b, c }.OrderBy(x => x).ToArray();
            Payout("3連単", Trifectas(race), new[] { $"{a}-{b}-{c}" }, false);
            Payout("3連複", Trios(race), new[] { $"{top3[0]}={top3[1]}={top3[2]}" }, false);
            Payout("2連単", Exactas(race), new[] { $"{a}-{b}" }, false);
            Payout("2連複", Quinellas(race), new[] { Pair(a, b) }, false);
            Payout("拡連複", Wides(race), new[] { Pair(a, b), Pair(a, c), Pair(b, c) }, true);
            Payout("単勝", Wins(race), new[] { $"{a}" }, false);
            Payout("複勝", Places(race), new[] { $"{a}", $"{b}" }, true);
            page.Append("</table>\n");

            var random = new Random(race.seed + 2);
            page.Append("<div class=\"grid_unit\"><table>\n");
            for (int place = 0; place < 6; place++)
            {
                var racer = race.racers[order[place] - 1];
                // Race times here rise by one second per place plus a random tenth, rather than
                // being the times recorded in the race.
                page.Append($"<tbody><tr><td>{"１２３４５６"[place]}</td><td>{order[place]}</td><td>{racer.toban} {racer.name}</td><td>1'{50 + place}\"{random.Next(10)}</td></tr></tbody>\n");
            }
            page.Append("</table></div>\n<div class=\"grid_unit\">\n");
            for (int lane = 1; lane <= 6; lane++)
            {
                double st = Math.Max(0.01, race.racers[lane - 1].st + (random.NextDouble() - 0.5) * 0.1);
                page.Append($"<div class=\"table1_boatImage1\"><span class=\"table1_boatImage1Number\">{lane}</span><span class=\"table1_boatImage1TimeInner\">{st:.00}</span></div>\n");
            }
            page.Append("</div>\n<div class=\"grid_unit\"></div>\n<div class=\"grid_unit\"></div>\n<div class=\"grid_unit\">\n");
            // The weather is always 晴 and the other readings are random, whereas the real site
            // reports the conditions at the venue.
            foreach (var item in new[] { new[] { "晴", null }, new[] { "気温", $"{random.Next(5, 30)}.0℃" }, new[] { "風速", $"{random.Next(0, 8)}m" }, new[] { "水温", $"{random.Next(8, 28)}.0℃" }, new[] { "波高", $"{random.Next(0, 10)}cm" } })
            {
                page.Append($"<div class=\"weather1_bodyUnitLabel\"><span class=\"weather1_bodyUnitLabelTitle\">{item[0]}</span>");
                if (item[1] != null) page.Append($"<span class=\"weather1_bodyUnitLabelData\">{item[1]}</span>");
                page.Append("</div>\n");
            }
            page.Append("</div>\n<div class=\"grid_unit\"><table><tbody><tr><td>&nbsp;</td></tr></tbody></table>");
            // The deciding move is only ever 逃げ when lane 1 wins and まくり otherwise. The real site
            // also reports other moves, such as 差し and 抜き.
            page.Append($"<table><tbody><tr><td>{(a == 1 ? "逃げ" : "まくり")}</td></tr></tbody></table>");
            page.Append("<table><tbody><tr><td>&nbsp;</td></tr></tbody></table></div>\n</body></html>\n");
            return page.ToString();
        }
    }
}
