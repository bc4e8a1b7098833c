/*
 * Drives the quinella (unordered pair) page on the two-boat odds grid. The pair a<b lives only in
 * the column pair of the lower boat a, at row b-2. Every cell whose row boat is not above its
 * column boat is disabled and emptied. _Init lays out the grid, Update loads "a=b" forecasts and
 * odds by WParam bit, Recalculation and clicks swap shared style instances to mark selection, and
 * Candidate moves selected cells into the candidate grid. Keys always put the lower boat first,
 * e.g. "2=5".
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace boatrace
{
    public class Page_２連複_組番投票 : Page_組番投票
    {
        public Page_２連複_組番投票(Form_レース parent) : base(parent) { }
        protected override void _Init()
        {
            // Same racer-grid layout as the exacta page: two 75-pixel columns at 7 and 8 when
            // column 10 is visible.
            if(racerGridView.Columns[10].Visible)
            {
                racerGridView.Columns[7].Width = 75;
                racerGridView.Columns[8].Visible = true;
                racerGridView.Columns[8].Width = 75;
                racerGridView.Columns[9].Visible = false;
            }

            int w = 3;
            for(int i = 0 ; i < racerGridView.ColumnCount ; ++i)
            {
                if(racerGridView.Columns[i].Visible) w += racerGridView.Columns[i].Width;
            }
            racerGridView.Size = new Size(w, 2 + racerGridView.ColumnHeadersHeight + racerGridView.RowTemplate.Height * (racerGridView.RowCount - (racerGridView.Columns[10].Visible ? 0 : 1)));
            oddsDataGrid_2.Location = new Point(12, racerGridView.Bottom + 6);

            oddsDataGrid_2.Visible = true;
            oddsDataGrid_3.Visible = false;
            oddsDataGrid_2.Size = new Size(oddsDataGrid_2.Width, 2 + oddsDataGrid_2.ColumnHeadersHeight + oddsDataGrid_2.RowTemplate.Height * oddsDataGrid_2.RowCount);
            // Row t stands for boat t+2. Boat 1 (i=0) uses rows 0 to 4 for boats 2 to 6, while
            // boat 4 (i=3) uses only rows 3 and 4 for boats 5 and 6.
            for (int i = 0; i < 6; ++i)
            {
                for (int j = 1, t = 0; j < 6; ++j, ++t)
                {
                    if(i < j)
                    {
                        oddsDataGrid_2[2 * i, t].Value = j + 1;
                        oddsDataGrid_2[2 * i, t].Style.ForeColor = BoatDef.ColorSets[j, 0];
                        oddsDataGrid_2[2 * i, t].Style.BackColor = BoatDef.ColorSets[j, 1];
                        oddsDataGrid_2[2 * i, t].Style.SelectionForeColor = oddsDataGrid_2[2 * i, t].Style.SelectionBackColor = Color.Transparent;
                        oddsDataGrid_2[2 * i + 1, t].Style = this.defaultCellStyle;
                    }
                    else
                    {
                        // Pairs already shown under the lower boat are disabled and cleared here,
                        // and clicks recognise them by this style.
                        oddsDataGrid_2[2 * i, t].Style = oddsDataGrid_2[2 * i + 1, t].Style = this.disableCellStyle;
                        oddsDataGrid_2[2 * i, t].Value = oddsDataGrid_2[2 * i + 1, t].Value = null;
                    }
                }
            }

            for (int i = 0; i < oddsDataGrid_2.ColumnCount; ++i)
            {
                // Column 2i+1 is headed with the name in 選手s[i].
                if(i % 2 == 1) oddsDataGrid_2.Columns[i].HeaderText = parent.race.選手s[i / 2].氏名;
            }
        }
        public override void Update(int WParam = 255)
        {
            base.Update(WParam);

            if (0 != (WParam & 1) && null != parent.race.予想フォーカス)
            {
                List<string> ls = new List<string>();
                foreach (var v in parent.race.予想フォーカス)
                {
                    var items = v.Split(new char[] { '=' });
                    // Keeps only two-part "a=b" forecasts without hyphens. Ordered "a-b" forms and
                    // three-boat forms are ignored on this page.
                    if (items.Length == 2 && !items[0].Contains('-') && !items[1].Contains('-'))
                    {
                        ls.Add(v);
                    }
                }
                parent.COM予想(ls);
            }

            if (0 != (WParam & 32))
            {
                for (int i = 0; i < 6; ++i)
                {
                    for (int j = 1, t = 0; j < 6; ++j, ++t)
                    {
                        if (i < j)
                        {
                            int k = i + 1, l = j + 1;
                            // The key is written lower boat first, since k<l here, and odds are
                            // looked up under that form only.
                            string key = string.Format("{0}={1}", k, l);
                            parent.RedOrDefault(oddsDataGrid_2[2 * i + 1, t], parent.race.二連複買い目s != null && parent.race.二連複買い目s.ContainsKey(key) ? parent.race.二連複買い目s[key].オッズ : null);
                        }
                    }
                }
            }
        }

        public override void Candidate(DataGridView candidateGridView, int amount)
        {
            for (int i = 0; i < 6; ++i)
            {
                // Both t and j advance on every step, so disabled rows still use up their row
                // index.
                for (int j = 1, t = 0; j < 6;++t, ++j)
                {
                    if (i < j)
                    {
                        DataGridViewCell c = oddsDataGrid_2[2 * i + 1, t];
                        if (ReferenceEquals(c.Style, selectCellStyle)) c.Style = defaultCellStyle;
                        else if (ReferenceEquals(c.Style, redSelectCellStyle)) c.Style = redCellStyle;
                        else continue;
                        // Same payout rounding as the exacta page: odds 2.5 with amount 3 give
                        // (int)(75.5) × 10 = 750.
                        candidateGridView.Rows.Add(c.Value == null ? new object[] { Kachishiki.二連複, string.Format("{0}={1}", i + 1, j + 1), c.Value, amount, null, "削除" }
                                                          : new object[] { Kachishiki.二連複, string.Format("{0}={1}", i + 1, j + 1), c.Value, amount, (int)((double)c.Value * amount * 10d + 0.5) * 10, "削除" });
                    }
                }
            }
            parent.投票許可(false, 0);
            base.Candidate(candidateGridView, amount);
        }

        /// <summary>
        /// Orders the two boats so that a is the lower boat's column index and b is the higher
        /// boat. Counting k from 1 to b-2 gives row t = b-2. For "4=2", a=1, b=4 and t=2, the row
        /// for boat 4 under boat 2. Forms without exactly one '=' return false.
        /// </summary>
        public override bool COM予想_ON(string item)
        {
            var items = item.Split(new char[] { '=' });
            if (items.Length == 2)
            {
                if(!int.TryParse(items[0], out int i)) return false;
                if(!int.TryParse(items[1], out int j)) return false;
                int a, b;
                if(i < j)
                {
                    a = i - 1;
                    b = j;
                }
                else
                {
                    a = j - 1;
                    b = i;
                }
                int t = 0;
                for (int k = 1; k < b - 1; ++k) ++t;
                DataGridViewCell c = oddsDataGrid_2[2 * a + 1, t];
                c.Style = defaultCellStyle;
                parent.RedOrDefault(c);
                return true;
            }
            return false;
        }

        public override void Recalculation(HashSet<string>[] sets)
        {
            // Each pair of different boats is sorted as strings and joined with "=". So "3" and
            // "1" give "1=3", and 1=3 and 3=1 collapse into one key.
            var sel = new HashSet<string>();
            foreach(var a in sets[0])
            {
                foreach(var b in sets[1])
                {
                    if(b == a) continue;
                    var nums = new List<string>() { a, b };
                    nums.Sort();
                    string k = string.Join("=", nums);
                    if(!sel.Contains(k)) sel.Add(k);
                }
            }

            for (int i = 0; i < 6; ++i)
            {
                for (int j = 1, t = 0; j < 6; ++j, ++t)
                {
                    if (i < j)
                    {
                        int a = i + 1, b = j + 1;
                        string key = string.Format("{0}={1}", a, b);
                        DataGridViewCell e = oddsDataGrid_2[2 * i + 1, t];
                        if(sel.Contains(key))
                        {
                            // With the difference checkbox on, keys already in the previous 候補 are
                            // not restyled. Reserved voting selects cells regardless of odds, and
                            // otherwise odds of 1000 or more take the red variant.
                            if(!checkBox_差分.Checked || 候補 == null || !候補.Contains(key))
                            {
                                if (parent.予約投票) e.Style = selectCellStyle;
                                else if (null != e.Value) e.Style = (double)e.Value < 1000d ? selectCellStyle : redSelectCellStyle;
                            }
                        }
                        else if (!checkBox_差分.Checked || (null != 候補 && 候補.Contains(key)))
                        {
                            // Deselection follows the same rule: it happens when the checkbox is
                            // off, or when the key was in the previous 候補.
                            if (parent.予約投票) e.Style = defaultCellStyle;
                            else if (null != e.Value) e.Style = (double)e.Value < 1000d ? defaultCellStyle : redCellStyle;
                        }
                    }
                }
            }
            // Voting is enabled only for a non-empty set, and the sorted keys become 候補 for the
            // next comparison.
            parent.投票許可(0 < sel.Count, 0);
            候補 = sel.ToList();
            候補.Sort();
        }

        /// <summary>
        /// Clicks on disabled cells or on label columns do not reach RedOrDefault. The scan returns
        /// true when any active odds cell is selected.
        /// </summary>
        public override bool oddsDataGrid_CellContentClick(int rowIndex, int columnIndex, DataGridView dataGridView)
        {
            if(!ReferenceEquals(dataGridView[columnIndex, rowIndex].Style, disableCellStyle) && 1 == columnIndex % 2)
            {
                columnIndex = (columnIndex / 2) * 2 + 1;
                parent.RedOrDefault(dataGridView[columnIndex, rowIndex]);
            }

            for (int i = 0; i < 6; ++i)
            {
                for (int j = 1, t = 0; j < 6; ++j, ++t)
                {
                    // The style is read for every row, but only cells with i<j are tested, so
                    // disabled cells never count as selected.
                    DataGridViewCellStyle c = dataGridView[2 * i + 1, t].Style;
                    if (i < j)
                    {
                        if(ReferenceEquals(c, selectCellStyle) || ReferenceEquals(c, redSelectCellStyle))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
