/*
 * Drives the trio page on the three-boat odds grid. Boats are taken in ascending order, and the
 * lowest boat picks a column triple: second-boat label, third-boat label, odds. Ten rows list the
 * (second, third) index pairs from (1,2) to (4,5), and rows whose second boat cannot follow the
 * first are disabled. _Init builds or refreshes that layout, Update loads three-boat forecasts and
 * odds, and Recalculation, clicks and Candidate handle selection through shared style instances.
 * The label in column 3i sits only on each group's first row and is rewritten whenever rows are
 * walked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace boatrace
{
    public class Page_３連複_組番投票 : Page_組番投票
    {
        public Page_３連複_組番投票(Form_レース parent) : base(parent) { }
        protected override void _Init()
        {
            // When column 10 is visible, columns 7 to 9 are all shown at 50 pixels each.
            if(racerGridView.Columns[10].Visible)
            {
                racerGridView.Columns[7].Width = 50;
                racerGridView.Columns[8].Visible = true;
                racerGridView.Columns[8].Width = 50;
                racerGridView.Columns[9].Visible = true;
                racerGridView.Columns[9].Width = 50;
            }

            int w = 3;
            for(int i = 0 ; i < racerGridView.ColumnCount ; ++i)
            {
                if(racerGridView.Columns[i].Visible) w += racerGridView.Columns[i].Width;
            }
            racerGridView. Size = new Size(w, 2 + racerGridView .ColumnHeadersHeight + racerGridView. RowTemplate.Height * (racerGridView. RowCount - (racerGridView.Columns[10].Visible ? 0 : 1)));
            oddsDataGrid_3.Location = new Point(12, racerGridView.Bottom + 6);

            // The full rebuild runs when the grid is hidden or its row 10 is still visible,
            // meaning it is not yet in this ten-row layout. Otherwise only the odds cells of valid
            // rows are reset to default.
            if (!oddsDataGrid_3.Visible || oddsDataGrid_3.Rows[10].Visible)
            {
                oddsDataGrid_2.Visible = false;
                oddsDataGrid_3.Visible = true;
                // Rows 10 to 19 are hidden, and the height counts exactly ten rows.
                for (int i = 10; i < 20; ++i) oddsDataGrid_3.Rows[i].Visible = false;
                oddsDataGrid_3.Size = new Size(oddsDataGrid_3.Width, 2 + oddsDataGrid_3.ColumnHeadersHeight + oddsDataGrid_3.RowTemplate.Height * 10);
                // t restarts at 0 for each column triple. j (1 to 4) and k (j+1 to 5) give 4+3+2+1
                // = 10 rows; for example, row 4 is j=2, k=3, which is boats 3 and 4.
                for (int i = 0, t = 0; i < 6; ++i, t = 0)
                {
                    for (int j = 1; j < 5; ++j)
                    {
                        // The group label is boat j+1 when it can follow the first boat. Otherwise
                        // it shows j in the colours at index j-1, and the rest of the row is
                        // disabled and cleared.
                        oddsDataGrid_3[3 * i, t].Value = i < j ? j + 1 : j;
                        for (int k = j + 1; k < 6; ++k)
                        {
                            if (i < j)
                            {
                                oddsDataGrid_3[3 * i, t].Style.ForeColor = BoatDef.ColorSets[j, 0];
                                oddsDataGrid_3[3 * i, t].Style.BackColor = BoatDef.ColorSets[j, 1];
                                oddsDataGrid_3[3 * i + 1, t].Value = k + 1;
                                oddsDataGrid_3[3 * i + 1, t].Style.ForeColor = BoatDef.ColorSets[k, 0];
                                oddsDataGrid_3[3 * i + 1, t].Style.BackColor = BoatDef.ColorSets[k, 1];
                                oddsDataGrid_3[3 * i + 2, t].Style = this.defaultCellStyle;
                                oddsDataGrid_3[3 * i, t].Style.SelectionBackColor = oddsDataGrid_3[3 * i + 1, t].Style.SelectionBackColor = oddsDataGrid_3[3 * i, t].Style.SelectionForeColor = oddsDataGrid_3[3 * i + 1, t].Style.SelectionForeColor = Color.Transparent;
                            }
                            else
                            {
                                oddsDataGrid_3[3 * i, t].Style.ForeColor = BoatDef.ColorSets[j - 1, 0];
                                oddsDataGrid_3[3 * i, t].Style.BackColor = BoatDef.ColorSets[j - 1, 1];
                                oddsDataGrid_3[3 * i + 1, t].Style = oddsDataGrid_3[3 * i + 2, t].Style = this.disableCellStyle;
                                oddsDataGrid_3[3 * i + 1, t].Value = oddsDataGrid_3[3 * i + 2, t].Value = null;
                                oddsDataGrid_3[3 * i, t].Style.SelectionBackColor = oddsDataGrid_3[3 * i, t].Style.SelectionForeColor = Color.Transparent;
                            }
                            // Advancing t clears the next row's label, so only the first row of a
                            // group keeps one, and the next group overwrites it. The guard stops
                            // after row 9.
                            if (++t < 10) oddsDataGrid_3[3 * i, t].Value = null;
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < 6; ++i)
                {
                    for (int j = 1, t = 0; j < 5; ++j)
                    {
                        for (int k = j + 1; k < 6; ++k)
                        {
                            // t advances on every row, disabled ones included, so row numbers
                            // match the rebuilt layout.
                            if (i < j) oddsDataGrid_3[3 * i + 2, t].Style = this.defaultCellStyle;
                            ++t;
                        }
                    }
                }
            }
            for (int i = 0; i < oddsDataGrid_3.ColumnCount; ++i)
            {
                int c = i % 3;
                // Columns 3i+1 and 3i+2 are both headed with the name in 選手s[i].
                if (c == 1 || c == 2) oddsDataGrid_3.Columns[i].HeaderText = parent.race.選手s[i / 3].氏名;
            }
        }
        public override void Update(int WParam = 255)
        {
            base.Update(WParam);

            if (0 != (WParam & 1) && null != parent.race.予想フォーカス)
            {
                List<string> ls = new List<string>();
                foreach(var v in parent.race.予想フォーカス)
                {
                    var items = v.Split(new char[] { '=' });
                    // Keeps only forecasts that split into exactly three parts on '='.
                    if (items.Length == 3) ls.Add(v);
                }
                parent.COM予想(ls);
            }

            // On this page, odds refresh on bit 16 of WParam. Keys are written in ascending order
            // "i+1=j+1=k+1".
            if (0 != (WParam & 16))
            {
                for (int i = 0; i < 6; ++i)
                {
                    for (int j = 1, row = 0; j < 5; ++j)
                    {
                        oddsDataGrid_3[3 * i, row].Value = i < j ? j + 1 : j;
                        for (int k = j + 1; k < 6; ++k)
                        {
                            if (i < j)
                            {
                                string key = string.Format("{0}={1}={2}", i + 1, j + 1, k + 1);
                                parent.RedOrDefault(oddsDataGrid_3[3 * i + 2, row], parent.race.三連複買い目s != null && parent.race.三連複買い目s.ContainsKey(key) ? parent.race.三連複買い目s[key].オッズ : null);
                            }
                            ++row;
                        }
                    }
                }
            }
        }

        public override void Candidate(DataGridView candidateGridView, int amount)
        {
            for (int i = 0; i < 6; ++i)
            {
                for (int j = 1, row = 0; j < 5; ++j)
                {
                    // The group label is rewritten here, and the inner loop advances row on every
                    // step, including skipped and disabled rows.
                    oddsDataGrid_3[3 * i, row].Value = i < j ? j + 1 : j;
                    for (int k = j + 1; k < 6; ++k, ++row)
                    {
                        if (i < j)
                        {
                            DataGridViewCell c = oddsDataGrid_3[3 * i + 2, row];
                            if (ReferenceEquals(c.Style, selectCellStyle)) c.Style = defaultCellStyle;
                            else if (ReferenceEquals(c.Style, redSelectCellStyle)) c.Style = redCellStyle;
                            else continue;
                            // Same payout rounding as the two-boat pages; without odds, the odds
                            // and payout columns stay null.
                            candidateGridView.Rows.Add(c.Value == null ? new object[] { Kachishiki.三連複, string.Format("{0}={1}={2}", i + 1, j + 1, k + 1), null, amount, null, "削除" }
                                                              : new object[] { Kachishiki.三連複, string.Format("{0}={1}={2}", i + 1, j + 1, k + 1), c.Value, amount, (int)((double)c.Value * amount * 10d + 0.5) * 10, "削除" });
                        }
                    }
                }
            }
            // Voting is switched off after the selection is cleared, before the base class handles
            // the candidate grid.
            parent.投票許可(false, 0);
            base.Candidate(candidateGridView, amount);
        }

        /// <summary>
        /// Parses "i=j=k" and finds the row by adding 5-n rows for each earlier group n, then the
        /// rows before k within group j. For "1=3=5", group 1 adds 4 and the second loop adds 1, so
        /// t=5, the row for boats 3 and 5 in column triple 0. The count assumes i&lt;j&lt;k, as in
        /// this page's keys. Items without three parts return false.
        /// </summary>
        public override bool COM予想_ON(string item)
        {
            var items = item.Split(new char[] { '=' });
            if(items.Length == 3)
            {
                if(!int.TryParse(items[0], out int i)) return false;
                if(!int.TryParse(items[1], out int j)) return false;
                if(!int.TryParse(items[2], out int k)) return false;
                --i;

                int t = 0;
                for(int n = 1; n < j - 1; ++n)
                {
                    for(int m = n + 1; m < 6; ++m) ++t;
                }
                for(int n = j - 1 + 1; n < k - 1; ++n)
                {
                    ++t;
                }
                DataGridViewCell c = oddsDataGrid_3[3 * i + 2, t];
                c.Style = defaultCellStyle;
                parent.RedOrDefault(c);
                return true;
            }
            return false;
        }
        public override void Recalculation(HashSet<string>[] sets)
        {
            // Triples of distinct boats are sorted and joined, so {1} × {2,3} × {2,3} yields 1=2=3
            // only once.
            var sel = new HashSet<string>();
            foreach(var a in sets[0])
            {
                foreach(var b in sets[1])
                {
                    if(b == a) continue;
                    foreach(var c in sets[2])
                    {
                        if(c == a || c == b) continue;
                        var nums = new List<string>() { a, b, c };
                        nums.Sort();
                        string k = string.Join("=", nums);
                        if(!sel.Contains(k)) sel.Add(k);
                    }
                }
            }

            for(int i = 0; i < 6; ++i)
            {
                for(int j = 1, t = 0; j < 5; ++j)
                {
                    for(int k = j + 1; k < 6; ++k, ++t)
                    {
                        if(i < j)
                        {
                            int a = i + 1, b = j + 1, c = k + 1;
                            string key = string.Format("{0}={1}={2}", a, b, c);
                            DataGridViewCell e = oddsDataGrid_3[3 * i + 2, t];
                            if(sel.Contains(key))
                            {
                                // With the difference checkbox on, keys already in the previous 候補
                                // keep their style. Odds of 1000 or more use the red variant
                                // unless voting is reserved.
                                if(!checkBox_差分.Checked || 候補 == null || !候補.Contains(key))
                                {
                                    if(parent.予約投票) e.Style = selectCellStyle;
                                    else if(null != e.Value) e.Style = (double)e.Value < 1000d ? selectCellStyle : redSelectCellStyle;
                                }
                            }
                            else if(!checkBox_差分.Checked || (null != 候補 && 候補.Contains(key)))
                            {
                                // Keys outside the new set are cleared only when the checkbox is
                                // off or when they were in the previous 候補.
                                if(parent.予約投票) e.Style = defaultCellStyle;
                                else if(null != e.Value) e.Style = (double)e.Value < 1000d ? defaultCellStyle : redCellStyle;
                            }
                        }
                    }
                }
            }
            // Voting is enabled only for a non-empty set, and the sorted keys become 候補.
            parent.投票許可(0 < sel.Count, 0);
            候補 = sel.ToList();
            候補.Sort();
        }

        /// <summary>
        /// Only an odds column (index % 3 == 2) of a non-disabled cell is passed to RedOrDefault.
        /// The scan rewrites group labels and returns true at the first selected active odds cell.
        /// </summary>
        public override bool oddsDataGrid_CellContentClick(int rowIndex, int columnIndex, DataGridView dataGridView)
        {
            if(!ReferenceEquals(dataGridView[columnIndex, rowIndex].Style, disableCellStyle) && 2 == columnIndex % 3)
            {
                columnIndex = (columnIndex / 3) * 3 + 2;
                parent.RedOrDefault(dataGridView[columnIndex, rowIndex]);
            }
            for(int i = 0; i < 6; ++i)
            {
                for(int j = 1, t = 0; j < 5; ++j)
                {
                    dataGridView[3 * i, t].Value = i < j ? j + 1 : j;
                    for(int k = j + 1; k < 6; ++k, ++t)
                    {
                        DataGridViewCellStyle c = dataGridView[3 * i + 2, t].Style;
                        if(i < j)
                        {
                            if(ReferenceEquals(c, selectCellStyle) || ReferenceEquals(c, redSelectCellStyle))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
