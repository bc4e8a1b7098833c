/*
 * Expands compact bet strings into the individual boat-race ticket combinations, such as "1-2-3"
 * for ordered picks and "1=2" for unordered ones, and tracks tickets through translation, lookup
 * and settlement. 買い目 holds a list of 買い目データ entries for one race view and offers static
 * generators; 組合せ splits a string on '-' and '=' and passes the pieces to the matching generator.
 * 舟券 uses those generators once, on first use of the class, to build two read-only sets of valid
 * combinations, and each 舟券 instance then checks its 組番 against them. Translate must run before
 * Evaluate and Judge, because both read the finalForm it sets. 投票属性 is a separate holder of three
 * flags.
 */
using Custom;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Forms;
using System.Web;
namespace boatrace
{
    /// <summary>
    ///	<para>選択レースに対する買い目データを管理する。</para>
    ///	</summary>
    public class 買い目 {
        /// <summary>
        /// <para>選択レース 設定用</para>
        /// </summary>
        public レースビュー 選択レース { get; }
        /// <summary>
        /// <para>
        ///		買い目データ を管理したListです<br />
        ///	</para>
        /// </summary>
        public List<買い目データ> データ { get; }
        /// <summary>
        /// <para>
        ///		買い目データ の総数を返します<br />
        ///	</para>
        /// </summary>
        public int データ数 { get { return this.データ.Count; } }
        /// <summary>
        /// <para>
        ///		コンストラクタです<br />
        ///	</para>
        /// </summary>
        public 買い目(レースビュー 選択レース = null) {
            // 選択レース may be null by default; it is stored as given and handed to every 買い目データ that
            // 追加 creates.
            this.選択レース = 選択レース;
            // データ starts empty, so データ数 is 0 until a 追加 call succeeds.
            this.データ = new List<買い目データ>();
        }
        /// <summary>
        /// <para>指定された組番から、二連複のボックスを構成する投票可能な舟券の集合を作ります</para>
        /// </summary>
        /// <param name="組番"></param>
        /// <returns></returns>
        public static List<string> 二連複ボックス(string 組番) {
            var result = new List<string>();
            // Fewer than two characters gives an empty list, and a null 組番 throws here.
            if (2 <= 組番.Length) {
                var s = 組番.ToCharArray();
                // Sorting, plus i1 starting after i0, visits each unordered pair once and writes
                // the lower character first, e.g. "31" sorts to "13" and yields only "1=3".
                Array.Sort(s);

                for (int i0 = 0; i0 < s.Length; i0++) {
                    var c0 = s[i0];
                    for (int i1 = i0 + 1; i1 < s.Length; i1++) {
                        var c1 = s[i1];
                        if (c0 != c1) {
                            var x = c0.ToString() + "=" + c1.ToString();
                            // Repeated input characters would produce the same pair twice, so
                            // Contains keeps each entry unique; "112" yields "1=2" once, and the
                            // (1,1) pair is dropped by the inequality test.
                            if (!result.Contains(x)) result.Add(x);
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された組番から、二連単のボックスを構成する投票可能な舟券の集合を作ります</para>
        /// </summary>
        /// <param name="組番"></param>
        /// <returns></returns>
        public static List<string> 二連単ボックス(string 組番) {
            var result = new List<string>();
            // Every ordered pair of different characters is produced in input order, e.g. "123"
            // gives 1-2, 1-3, 2-1, 2-3, 3-1, 3-2. A one-character input yields nothing because c0
            // != c1 never holds.
            for (int i0 = 0; i0 < 組番.Length; i0++) {
                char c0 = 組番[i0];
                for (int i1 = 0; i1 < 組番.Length; i1++) {
                    char c1 = 組番[i1];
                    if (c0 != c1) {
                        var x = c0.ToString() + "-" + c1.ToString();
                        if (!result.Contains(x)) result.Add(x);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された２つの買い目の組について、順序を理解した投票可能な舟券の集合を返します</para>
        /// </summary>
        /// <param name="買い目1"></param>
        /// <param name="買い目2"></param>
        /// <returns></returns>
        public static List<string> 二連単組合せ(string 買い目1, string 買い目2) {
            var result = new List<string>();
            // First place comes from 買い目1 and second from 買い目2, skipping a boat paired with
            // itself; ("1", "23") gives "1-2" and "1-3".
            for (int i0 = 0; i0 < 買い目1.Length; i0++) {
                char c0 = 買い目1[i0];
                for (int i1 = 0; i1 < 買い目2.Length; i1++) {
                    char c1 = 買い目2[i1];
                    if (c0 != c1) {
                        var x = c0.ToString() + "-" + c1.ToString();
                        if (!result.Contains(x)) result.Add(x);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された２つの買い目の組について、投票可能な舟券の集合を返します</para>
        /// </summary>
        /// <param name="買い目1"></param>
        /// <param name="買い目2"></param>
        /// <returns></returns>
        public static List<string> 二連複組合せ(string 買い目1, string 買い目2) {
            var result = new List<string>();
            for (int i0 = 0; i0 < 買い目1.Length; i0++) {
                char c0 = 買い目1[i0];
                for (int i1 = 0; i1 < 買い目2.Length; i1++) {
                    char c1 = 買い目2[i1];
                    // The lower character is always written first, whichever argument it came
                    // from, so ("2", "13") gives "1=2" and "2=3"; equal characters match neither
                    // branch and are skipped.
                    if (c0 < c1) {
                        var x = c0.ToString() + "=" + c1.ToString();
                        if (!result.Contains(x)) result.Add(x);
                    } else if (c1 < c0) {
                        var x = c1.ToString() + "=" + c0.ToString();
                        if (!result.Contains(x)) result.Add(x);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された組番から、三連複のボックスを構成する投票可能な舟券の集合を作ります</para>
        /// </summary>
        /// <param name="組番"></param>
        /// <returns></returns>
        public static List<string> 三連複ボックス(string 組番) {
            var result = new List<string>();
            // Fewer than three characters returns an empty list.
            if (3 <= 組番.Length) {
                var s = 組番.ToCharArray();
                Array.Sort(s);
                // After sorting, the increasing indices produce each triple in ascending order
                // once, e.g. "6123" sorts to "1236" and gives 1=2=3, 1=2=6, 1=3=6, 2=3=6.
                for (int i0 = 0; i0 < s.Length; i0++) {
                    var c0 = s[i0];
                    for (int i1 = i0 + 1; i1 < s.Length; i1++) {
                        var c1 = s[i1];
                        if (c0 != c1) {
                            for (int i2 = i1 + 1; i2 < s.Length; i2++) {
                                var c2 = s[i2];
                                if (c0 != c2 && c1 != c2) {
                                    var x = c0.ToString() + "=" + c1.ToString() + "=" + c2.ToString();
                                    if (!result.Contains(x)) result.Add(x);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された組番から、三連単のボックスを構成する投票可能な舟券の集合を作ります</para>
        /// </summary>
        /// <param name="組番"></param>
        /// <returns></returns>
        public static List<string> 三連単ボックス(string 組番) {
            var result = new List<string>();
            // Every ordered triple of three different characters, so four distinct characters give
            // 4×3×2 = 24 entries.
            for (int i0 = 0; i0 < 組番.Length; i0++) {
                char c0 = 組番[i0];
                for (int i1 = 0; i1 < 組番.Length; i1++) {
                    char c1 = 組番[i1];
                    if (c0 != c1) {
                        for (int i2 = 0; i2 < 組番.Length; i2++) {
                            char c2 = 組番[i2];
                            if (c0 != c2 && c1 != c2) {
                                var x = c0.ToString() + "-" + c1.ToString() + "-" + c2.ToString();
                                if (!result.Contains(x)) result.Add(x);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された3つの買い目の組について、流しパターンⅠの舟券の集合を返します</para>
        /// </summary>
        /// <param name="買い目1"></param>
        /// <param name="買い目2"></param>
        /// <param name="買い目3"></param>
        /// <returns></returns>
        public static List<string> 三連単組合せⅠ(string 買い目1, string 買い目2, string 買い目3) {
            var result = new List<string>();
            // Position n is drawn from 買い目n and all three must differ; ("1", "23", "234") gives
            // 1-2-3, 1-2-4, 1-3-2, 1-3-4.
            for (int i0 = 0; i0 < 買い目1.Length; i0++) {
                char c0 = 買い目1[i0];
                for (int i1 = 0; i1 < 買い目2.Length; i1++) {
                    char c1 = 買い目2[i1];
                    if (c0 != c1) {
                        for (int i2 = 0; i2 < 買い目3.Length; i2++) {
                            char c2 = 買い目3[i2];
                            if (c0 != c2 && c1 != c2) {
                                var x = c0.ToString() + "-" + c1.ToString() + "-" + c2.ToString();
                                if (!result.Contains(x)) result.Add(x);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された3つの買い目の組について、流しパターンⅡの舟券の集合を返します</para>
        /// </summary>
        /// <param name="買い目1"></param>
        /// <param name="買い目2"></param>
        /// <param name="買い目3"></param>
        /// <returns></returns>
        public static List<string> 三連単組合せⅡ(string 買い目1, string 買い目2, string 買い目3) {
            var result = new List<string>();
            // First place is fixed from 買い目1, and the boats chosen for second and third are also
            // added in swapped order. ("1", "2", "34") gives 1-2-3, 1-3-2, 1-2-4, 1-4-2, which is
            // the "1-2=3" form accepted by 組合せ.
            for (int i0 = 0; i0 < 買い目1.Length; i0++) {
                char c0 = 買い目1[i0];
                for (int i1 = 0; i1 < 買い目2.Length; i1++) {
                    char c1 = 買い目2[i1];
                    if (c0 != c1) {
                        for (int i2 = 0; i2 < 買い目3.Length; i2++) {
                            char c2 = 買い目3[i2];
                            if (c0 != c2 && c1 != c2) {
                                var x = c0.ToString() + "-" + c1.ToString() + "-" + c2.ToString();
                                if (!result.Contains(x)) result.Add(x);
                                var y = c0.ToString() + "-" + c2.ToString() + "-" + c1.ToString();
                                if (!result.Contains(y)) result.Add(y);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された3つの買い目の組について、流しパターンⅢの舟券の集合を返します</para>
        /// </summary>
        /// <param name="買い目1"></param>
        /// <param name="買い目2"></param>
        /// <param name="買い目3"></param>
        /// <returns></returns>
        public static List<string> 三連単組合せⅢ(string 買い目1, string 買い目2, string 買い目3) {
            var result = new List<string>();
            // Like pattern Ⅰ, but the first two places are also added swapped while third stays
            // from 買い目3; ("1", "2", "3") gives 1-2-3 and 2-1-3, the "1=2-3" form.
            for (int i0 = 0; i0 < 買い目1.Length; i0++) {
                char c0 = 買い目1[i0];
                for (int i1 = 0; i1 < 買い目2.Length; i1++) {
                    char c1 = 買い目2[i1];
                    if (c0 != c1) {
                        for (int i2 = 0; i2 < 買い目3.Length; i2++) {
                            char c2 = 買い目3[i2];
                            if (c0 != c2 && c1 != c2) {
                                var x = c0.ToString() + "-" + c1.ToString() + "-" + c2.ToString();
                                if (!result.Contains(x)) result.Add(x);
                                var y = c1.ToString() + "-" + c0.ToString() + "-" + c2.ToString();
                                if (!result.Contains(y)) result.Add(y);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>指定された買い目同士の組について、投票可能な舟券の集合を返します</para>
        ///	</summary>
        /// <param name="買い目1"></param>
        /// <param name="買い目2"></param>
        /// <param name="買い目3"></param>
        /// <returns></returns>
        public static List<string> 三連複組合せ(string 買い目1, string 買い目2, string 買い目3) {
            var result = new List<string>();
            // One character is taken from each argument; the three must all differ, and they are
            // written in ascending order. The outer branches fix the order of c0 and c1, and the
            // inner ones place c2 below, above or between them. A c2 equal to either matches no
            // branch and is skipped. ("3", "1", "2") takes the c1 < c0 branch with c1 < c2 < c0
            // and gives "1=2=3".
            for (int i0 = 0; i0 < 買い目1.Length; i0++) {
                char c0 = 買い目1[i0];
                for (int i1 = 0; i1 < 買い目2.Length; i1++) {
                    char c1 = 買い目2[i1];
                    if (c0 < c1) {
                        for (int i2 = 0; i2 < 買い目3.Length; i2++) {
                            char c2 = 買い目3[i2];
                            if (c2 < c0) {
                                var x = c2.ToString() + "=" + c0.ToString() + "=" + c1.ToString();
                                if (!result.Contains(x)) result.Add(x);
                            } else if (c1 < c2) {
                                var x = c0.ToString() + "=" + c1.ToString() + "=" + c2.ToString();
                                if (!result.Contains(x)) result.Add(x);
                            } else if (c0 < c2 && c2 < c1) {
                                var x = c0.ToString() + "=" + c2.ToString() + "=" + c1.ToString();
                                if (!result.Contains(x)) result.Add(x);
                            }
                        }
                    } else if (c1 < c0) {
                        for (int i2 = 0; i2 < 買い目3.Length; i2++) {
                            char c2 = 買い目3[i2];
                            if (c2 < c1) {
                                var x = c2.ToString() + "=" + c1.ToString() + "=" + c0.ToString();
                                if (!result.Contains(x)) result.Add(x);
                            } else if (c0 < c2) {
                                var x = c1.ToString() + "=" + c0.ToString() + "=" + c2.ToString();
                                if (!result.Contains(x)) result.Add(x);
                            } else if (c1 < c2 && c2 < c0) {
                                var x = c1.ToString() + "=" + c2.ToString() + "=" + c0.ToString();
                                if (!result.Contains(x)) result.Add(x);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// <para>組番を解析して、買い目の集合を返します</para>
        /// <para>組番の仕様</para>
        /// <para>123     : 単勝 1,2,3</para>
        /// <para>1=23    : 二連複</para>
        /// <para>1=2=3   : 三連複</para>
        /// <para>1-23    : 二連単</para>
        /// <para>1-2=3   : 三連単 流しパターンⅡ</para>
        /// <para>1=2-3   : 三連単 流しパターンⅢ</para>
        /// <para>1-2-3   : 三連単 流しパターンⅠ</para>
        /// <para>解析できない組番ならnullを返します</para>
        /// </summary>
        /// <param name="組番"></param>
        /// <returns></returns>
        public static List<string> 組合せ(string 組番) {
            // Both separator counts pick the generator: no '-' means single, 二連複 or 三連複; one '-'
            // means 二連単 or 三連単 pattern Ⅱ or Ⅲ; two '-' means pattern Ⅰ. Any other shape falls
            // through to null. A null 組番 throws here.
            var s0s = 組番.Split(new char[] { '-' });
            switch (s0s.Length) {
                case 1: {
                    var s1s = s0s[0].Split(new char[] { '=' });
                    switch (s1s.Length) {
                        case 1: {
                            var result = new List<string>();
                            // With no separator found, 組番 equals s1s[0], so each distinct
                            // character becomes one single-boat entry; "1123" gives 1, 2, 3, and
                            // an empty string gives an empty list rather than null.
                            for (int i = 0; i < 組番.Length; i++) {
                                var c0 = 組番[i].ToString();
                                if (!result.Contains(c0)) result.Add(c0);
                            }
                            return result;
                        }
                        case 2: {
                            return boatrace.買い目.二連複組合せ(s1s[0], s1s[1]);
                        }
                        case 3: {
                            return boatrace.買い目.三連複組合せ(s1s[0], s1s[1], s1s[2]);
                        }
                    }
                    // Three or more '=' with no '-', e.g. "1=2=3=4", leaves this switch and
                    // returns null.
                    break;
                }
                case 2: {
                    var s1s = s0s[0].Split(new char[] { '=' });
                    switch (s1s.Length) {
                        case 1: {
                            // The left side had no '=', so the right side decides: "1-23" is 二連単,
                            // "1-2=3" is pattern Ⅱ, and more '=' on the right returns null.
                            s1s = s0s[1].Split(new char[] { '=' });
                            switch (s1s.Length) {
                                case 1: {
                                    return boatrace.買い目.二連単組合せ(s0s[0], s0s[1]);
                                }
                                case 2: {
                                    // 3連単流しパターンⅡ
                                    return boatrace.買い目.三連単組合せⅡ(s0s[0], s1s[0], s1s[1]);
                                }
                            }
                            break;
                        }
                        // "1=2-3" has one '=' left of the dash, so the two left groups can swap
                        // places while the right group stays third.
                        case 2: {
                            // 3連単流しパターンⅢ
                            return boatrace.買い目.三連単組合せⅢ(s1s[0], s1s[1], s0s[1]);
                        }
                    }
                    // A left side with two or more '=' before a single dash returns null.
                    break;
                }
                // "1-2-3" splits into exactly three groups, each fixed to its own place.
                case 3: {
                    // 3連単流しパターンⅠ
                    return boatrace.買い目.三連単組合せⅠ(s0s[0], s0s[1], s0s[2]);
                }
            }
            return null;
        }
        /// <summary>
        /// <para>買い目データを追加します。追加できなければfalseを返します</para>
        /// </summary>
        /// <param name="グループ番号"></param>
        /// <param name="開催場"></param>
        /// <param name="レース"></param>
        /// <param name="勝式"></param>
        /// <param name="買い目"></param>
        /// <param name="金額"></param>
        /// <returns></returns>
        public bool 追加(string グループ番号, string 開催場, string レース, string 勝式, string 買い目, int 金額) {
            try {
                // The entry is only added after the 買い目データ constructor returns, so a throwing
                // constructor leaves データ unchanged and yields false.
                this.データ.Add(new 買い目データ(this, this.選択レース, 金額, 買い目, 勝式));
                return true;
            } catch (Exception) {
                return false;
            }
        }
        /// <summary>
        /// <para>買い目データを追加します。追加できなければfalseを返します</para>
        /// </summary>
        /// <param name="グループ番号"></param>
        /// <param name="開催場"></param>
        /// <param name="レース"></param>
        /// <param name="勝式"></param>
        /// <param name="買い目"></param>
        /// <param name="金額"></param>
        /// <returns></returns>
        public bool 追加(string グループ番号, string 開催場, string レース, string 勝式, string 買い目, string 金額) {
            try {
                // Same as the int overload, except the amount string goes to the string-taking
                // 買い目データ constructor.
                this.データ.Add(new 買い目データ(this, this.選択レース, 金額, 買い目, 勝式));
                return true;
            } catch (Exception) {
                return false;
            }
        }
        /// <summary>
        /// <para>買い目データを追加します。追加できなければfalseを返します</para>
        /// </summary>
        /// <param name="買い目"></param>
        /// <param name="金額"></param>
        /// <returns></returns>
        public bool 追加(string 買い目, int 金額) {
            try {
                // Passes null for 勝式, leaving the constructor to work out the bet type from 買い目.
                this.データ.Add(new 買い目データ(this, this.選択レース, 金額, 買い目, null));
                return true;
            } catch (Exception) {
                return false;
            }
        }
        /// <summary>
        /// <para>文字列のJson形式に改めて返します</para>
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            // Entries are grouped under the integer value of their kachishiki as a string key.
            // Each group holds 7-element rows: bet, amount, two-digit venue code, two-digit race
            // number, odds, and the min and max odds. Venue 4 and race 12 become "04" and "12".
            // The dictionary is then serialized with Custom.JSON.Stringify.
            var 買い目s = new Dictionary<string, object>();
            foreach (var 買い目 in this.データ) {
                var key = ((int)買い目.kachishiki).ToString();
                if (!買い目s.ContainsKey(key)) {
                    買い目s.Add(key, new List<object>());
                }
                ((List<object>)買い目s[key]).Add(new List<object>() { 買い目.買い目, 買い目.金額, string.Format("{0:D2}", (int)買い目.jyoCode), string.Format("{0:D2}", 買い目.raceNo), 買い目.oddsValue, 買い目.minmaxOddsValue[0], 買い目.minmaxOddsValue[1] });
            }
            return Custom.JSON.Stringify(買い目s);
        }
    }
    /// <summary>
    ///	<para>さまざまな型の舟券を文字列表現で管理する。</para>
    ///	</summary>
    public class 舟券 {
        /// <summary>
        /// This field initializer runs the private constructor once, on first use of the class, so
        /// the two static sets are filled before any Translate call reads them.
        /// </summary>
        static 舟券 _舟券 = new boatrace.舟券();
        /// <summary>
        /// <para>
        /// 狭義の舟券集合<br />
        /// 数字のみで構成された組番のみ<br />
        ///	</para>
        /// </summary>
        public static IReadOnlyList<string> 狭義買い目集合 { get; private set; }
        /// <summary>
        /// <para>
        /// 広義の舟券集合<br />
        /// 数字および記号からなる組番<br />
        ///	</para>
        /// </summary>
        public static IReadOnlyList<string> 広義買い目集合 { get; private set; }
        /// <summary>
        /// <para>
        /// 隠蔽コンストラクタ<br />
        ///	</para>
        /// </summary>
        private 舟券() {
            // The narrow set holds digits 1–6 only: 6 singles from 組合せ("123456"), 30 ordered pairs
            // from "123456-123456", 120 ordered triples from the three-group pattern Ⅰ, 15 pairs
            // from the 二連複 box and 20 triples from the 三連複 box, for 191 entries.
            var kumiban = "123456";
            var 広義1二連単 = kumiban + "-" + kumiban;
            // 組合せ returns a fresh List here, so AddRange can grow it before it is wrapped
            // read-only.
            var 狭義組合せ集合 = 買い目.組合せ(kumiban);
            狭義組合せ集合.AddRange(買い目.組合せ(広義1二連単));
            狭義組合せ集合.AddRange(買い目.組合せ(広義1二連単 + "-" + kumiban));
            狭義組合せ集合.AddRange(買い目.二連複ボックス(kumiban));
            狭義組合せ集合.AddRange(買い目.三連複ボックス(kumiban));
            舟券.狭義買い目集合 = 狭義組合せ集合.AsReadOnly();
            // The four mark characters are appended to form a ten-character 組番. The same five
            // steps then give 10 + 90 + 720 + 45 + 120 = 985 broad entries. In the box forms,
            // digits sort before the marks.
            kumiban += "◎◯△✕";
            var 広義2二連単 = kumiban + "-" + kumiban;
            var 広義組合せ集合 = 買い目.組合せ(kumiban);
            広義組合せ集合.AddRange(買い目.組合せ(広義2二連単));
            広義組合せ集合.AddRange(買い目.組合せ(広義2二連単 + "-" + kumiban));
            広義組合せ集合.AddRange(買い目.二連複ボックス(kumiban));
            広義組合せ集合.AddRange(買い目.三連複ボックス(kumiban));
            舟券.広義買い目集合 = 広義組合せ集合.AsReadOnly();
        }
        /// <summary>
        /// <para>空白区切りの 組番 終形 金額 払戻金 状態 から舟券を作る</para>
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        static internal 舟券 FromString(string s) {
            try {
                // Expected fields by position are 組番, final form, amount in yen, refund and
                // status, separated by spaces.
                var vs = Custom.CSV.ReadFields(s, ' ');
                var kumiban = vs[0];
                var kachishiki = boatrace.Kachishiki.単勝;
                // The bet type is inferred from length alone: 3 characters is 二連単 if it contains
                // '-', otherwise 二連複; 5 is 三連単 or 三連複 by the same test; any other length stays 単勝.
                switch (kumiban.Length) {
                    case 3:
                        kachishiki = kumiban.Contains("-") ? boatrace.Kachishiki.二連単 : boatrace.Kachishiki.二連複;
                        break;
                    case 5:
                        kachishiki = kumiban.Contains("-") ? boatrace.Kachishiki.三連単 : boatrace.Kachishiki.三連複;
                        break;
                }
                int.TryParse(vs[2], out var amount);
                // The stored amount is in 100-yen units, so "500" becomes 5; an unparsable field
                // leaves 0.
                amount = amount / 100;
                // An empty final form defaults to 組番 only when something was bet, mirroring the
                // constructor rule.
                var finalForm = string.IsNullOrEmpty(vs[1]) ? (0 < amount ? kumiban : null) : vs[1];
                int.TryParse(vs[3], out var refund);
                var status = string.IsNullOrEmpty(vs[4]) ? null : vs[4];
                return new 舟券(kachishiki, kumiban, amount, refund, finalForm, status);
            } catch (Exception e) {
                AppUtil.Put(AppUtil.caution, string.Format("illegal ticket {0} : {1}", s, e.Message));
                return null;
            }
        }
        /// <summary>
        /// 舟券の勝式
        /// </summary>
        public boatrace.Kachishiki kachishiki { get; private set; }
        /// <summary>
        /// 舟券の組番 - 印を含むこともある買い目
        /// </summary>
        public string kumiban { get; }
        /// <summary>
        /// 舟券の組番 - 枠番を付された終形
        /// </summary>
        public string finalForm { get; private set; }
        /// <summary>
        /// 金額は100円単位で
        /// </summary>
        public int amount { get; set; }
        /// <summary>
        /// 払戻金
        /// </summary>
        public int refund { get; private set; }
        /// <summary>
        /// 返還、不成立などが入る
        /// </summary>
        public string status { get; private set; }
        /// <summary>
        /// 投票可能な組番に翻訳できたらtrue
        /// </summary>
        public bool isAvailable { get; private set; }
        /// <summary>
        /// 翻訳できて取り出せている時だけ情報を持つ
        /// </summary>
        public データ datum { get; private set; }
        /// <summary>
        /// 舟券を構築する
        /// </summary>
        /// <param name="kachishiki">勝式</param>
        /// <param name="kumiban">買い目</param>
        /// <param name="amount"></param>
        /// <param name="refund"></param>
        /// <param name="finalForm"></param>
        /// <param name="status"></param>
        public 舟券(boatrace.Kachishiki kachishiki, string kumiban, int amount, int refund = 0, string finalForm = null, string status = null) {
            this.kachishiki = kachishiki;
            this.kumiban = kumiban;
            // With no final form given, a positive amount makes 組番 the final form; a zero amount
            // keeps the given empty or null value.
            this.finalForm = string.IsNullOrEmpty(finalForm) && 0 < amount ? kumiban : finalForm;
            this.amount = amount;
            this.refund = refund;
            this.status = status;
            // Every new ticket starts available; only a Translate call can clear the flag.
            this.isAvailable = true;
            this.datum = null;
        }
        /// <summary>
        /// <para>空白区切りの 組番 終形 金額 払戻金 状態 を返す</para>
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            // This is the inverse of FromString: the final form is left out when it equals 組番, the
            // amount is written back in yen (5 becomes "500"), and a zero amount or refund becomes
            // an empty field.
            return Custom.CSV.WriteFields(new object[] { kumiban, (finalForm == kumiban) ? null : finalForm, (0 < amount) ? (amount * 100).ToString() : null, (0 < refund) ? refund.ToString() : null, status }, ' ');
        }
        /// <summary>
        /// 組番をそのまま終形とする
        /// </summary>
        /// <returns>組番が投票可能な買い目ならtrue</returns>
        internal bool Translate() {
            // Only digit-only 組番 can pass, because the narrow set has no marks. On success
            // finalForm becomes 組番; otherwise it becomes null. The tuple .Item2 lets each branch
            // assign and yield its result in one expression.
            return (this.isAvailable = boatrace.舟券.狭義買い目集合.Contains(this.kumiban)) ? (this.finalForm = this.kumiban, true).Item2 : (this.finalForm = null, false).Item2;
        }
        /// <summary>
        /// kumibanの印を枠番に置き換えてfinalFormを作る
        /// </summary>
        /// <remarks>検索のキーを自動的に作るのです</remarks>
        /// <returns></returns>
        internal bool Translate(レース race) {
            // Starting from 組番 each time means repeated calls do not build on an earlier
            // translation.
            this.finalForm = this.kumiban;
            try {
                foreach (var 印 in "◎◯△✕") {
                    // Each mark is replaced by the 枠番 that race.印 gives for it, so "◎-2" with ◎ at
                    // frame 5 becomes "5-2".
                    this.finalForm = this.finalForm.Replace(印.ToString(), race.印(印.ToString()).枠番.ToString());
                }
            } catch (Exception) {
                // An exception returns false before the set check, leaving finalForm partly
                // replaced and isAvailable unchanged.
                return false; // raceが不適切な時
            }
            switch (this.kachishiki) {
                case boatrace.Kachishiki.二連複: {
                    // Unordered bets must be rewritten in ascending form to match the set. Sorting
                    // the characters puts '=' after the digits, so "5=3" sorts to 3,5,= and
                    // becomes "3=5". Unchanged 組番 is left as written, and ordered bet types are
                    // never reordered.
                    if (this.finalForm != this.kumiban) {
                        var cs = this.finalForm.ToCharArray();
                        Array.Sort(cs);
                        this.finalForm = cs[0] + "=" + cs[1];
                    }
                    break;
                }
                case boatrace.Kachishiki.三連複: {
                    if (this.finalForm != this.kumiban) {
                        var cs = this.finalForm.ToCharArray();
                        Array.Sort(cs);
                        this.finalForm = cs[0] + "=" + cs[1] + "=" + cs[2];
                    }
                    break;
                }
            }
            // A final form missing from the narrow set, such as a mark landing on the same frame
            // as another boat, is cleared to null and the call returns false.
            return (this.isAvailable = boatrace.舟券.狭義買い目集合.Contains(this.finalForm)) ? true : (this.finalForm = null, false).Item2;
        }
        /// <summary>
        /// Looks up the race's data table for this bet type, keyed by finalForm, stores the result
        /// in datum and returns it. A missing table, a missing key, or a type with no case here
        /// such as 複勝 gives null.
        /// </summary>
        internal データ Evaluate(レース race) {
            switch (this.kachishiki) {
                case boatrace.Kachishiki.三連単: {
                    if (race.三連単買い目s != null && race.三連単買い目s.ContainsKey(this.finalForm)) return this.datum = race.三連単買い目s[this.finalForm];
                    break;
                }
                case boatrace.Kachishiki.三連複: {
                    if (race.三連複買い目s != null && race.三連複買い目s.ContainsKey(this.finalForm)) return this.datum = race.三連複買い目s[this.finalForm];
                    break;
                }
                case boatrace.Kachishiki.二連単: {
                    if (race.二連単買い目s != null && race.二連単買い目s.ContainsKey(this.finalForm)) return this.datum = race.二連単買い目s[this.finalForm];
                    break;
                }
                case boatrace.Kachishiki.二連複: {
                    if (race.二連複買い目s != null && race.二連複買い目s.ContainsKey(this.finalForm)) return this.datum = race.二連複買い目s[this.finalForm];
                    break;
                }
                case boatrace.Kachishiki.単勝: {
                    if (race.単勝買い目s != null && race.単勝買い目s.ContainsKey(this.finalForm)) return this.datum = race.単勝買い目s[this.finalForm];
                    break;
                }
            }
            return this.datum = null;
        }
        /// <summary>
        /// <para>発売中止で舟券を確定させる</para>
        /// </summary>
        internal void SetFailure(string failure) {
            // Refund is the full stake in yen, so an amount of 3 gives 300.
            this.refund = 100 * this.amount;
            this.status = failure;
        }
        /// <summary>
        /// <para>返還レーンを含む舟券は全額返却、それ以外は払戻金を確定させる</para>
        /// </summary>
        /// <param name="race"></param>
        internal void Judge(レース race) {
            // A ticket that already has a status is treated as settled; the call only logs and
            // leaves it unchanged.
            if (this.status != null) {
                AppUtil.Put(AppUtil.information, $"Already : {race.レースコード} {this.kachishiki} {this.kumiban} : <{this.status}>");
                return;
            }
            if (race.返還 != null) { // 返還レーンが発生して、かつ、買い目に含んでいたら返還
                foreach (var lane in race.返還) {
                    // A match is a substring test on the lane number, so returned lane 4 refunds
                    // "1-4-2" in full and marks it 返還 before any payout is checked.
                    if (this.finalForm != null) if (this.finalForm.Contains(((int)lane).ToString())) {
                            this.refund = 100 * this.amount;
                            this.status = "返還";
                            return;
                        }
                }
            }
            IReadOnlyList<払戻金要素> payout = null;
            switch (this.kachishiki) {
                case Kachishiki.単勝: {
                    payout = race.単勝払戻;
                    break;
                }
                case Kachishiki.複勝: {
                    payout = race.複勝払戻;
                    break;
                }
                case Kachishiki.二連単: {
                    payout = race.二連単払戻;
                    break;
                }
                case Kachishiki.二連複: {
                    payout = race.二連複払戻;
                    break;
                }
                case Kachishiki.拡連複: {
                    payout = race.拡連複払戻;
                    break;
                }
                case Kachishiki.三連単: {
                    payout = race.三連単払戻;
                    break;
                }
                case Kachishiki.三連複: {
                    payout = race.三連複払戻;
                    break;
                }
            }
            // The first matching entry wins. A 不成立 entry anywhere before a win settles the ticket
            // as failed at that entry's 払戻金 times amount. A matching 勝ち目 sets the refund with the
            // status left null, so 払戻金 1230 and amount 2 give 2460. No match leaves refund
            // unchanged.
            if (payout != null) {
                foreach (var e in payout) {
                    if (e.勝ち目 == "不成立") {
                        this.refund = e.払戻金 * this.amount;
                        this.status = "不成立";
                        return;
                    }
                    if (this.finalForm == e.勝ち目) {
                        this.refund = e.払戻金 * this.amount;
                        return;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Three read-only flags fixed at construction. The constructor arguments map to them by
    /// position: isテスト, then is購入不可舟券, then is組合不可舟券.
    /// </summary>
    public class 投票属性
    { 
        public bool isテスト { get; }
        public bool is購入不可舟券 { get; }
        public bool is組合不可舟券 { get; }
        /// <summary>
        /// Only isテスト is required; is購入不能舟券 defaults to true and is組合不能舟券 defaults to false.
        /// </summary>
        public 投票属性(bool isテスト
            , bool is購入不能舟券 = true
            , bool is組合不能舟券 = false
            ) {
            this.isテスト = isテスト;
            this.is購入不可舟券 = is購入不能舟券;
            this.is組合不可舟券 = is組合不能舟券;
        }
    }
}
