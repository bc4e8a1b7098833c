/*
 * Drives the exacta (ordered pair) page on the two-boat odds grid. Each first boat owns a column
 * pair: the even column holds the second-boat label and the odd column holds the odds. The five
 * other boats fill the rows in ascending order. _Init lays out the grids, Update pulls forecast
 * marks and odds from parent.race according to WParam bits, Recalculation and clicks change
 * selection by swapping shared style objects, and Candidate turns selected odds cells into
 * candidate rows and clears them. Selection is recognised only by reference to selectCellStyle or
 * redSelectCellStyle, so cells must share those instances, not copies of them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace boatrace
{
    public class Page_２連単_組番投票 : Page_組番投票
    {
        public Page_２連単_組番投票(Form_レース parent) : base(parent) { }
        /// <summary>
        /// When column 10 of the racer grid is shown, column 9 is hidden and columns 7 and 8 are
        /// shown at 75 pixels each. The racer grid is then sized to its visible columns, and the
        /// odds grid is placed under it.
        /// </summary>
        protected override void _Init()
        {
            if(racerGridView.Columns[10].Visible)
            {
                racerGridView.Columns[7].Width = 75;
                racerGridView.Columns[8].Visible = true;
                racerGridView.Columns[8].Width = 75;
                racerGridView.Columns[9].Visible = false;
            }

            // The width starts at 3 pixels and adds each visible column, so three visible 75-pixel
            // columns give 228.
            int w = 3;
            for(int i = 0 ; i < racerGridView.ColumnCount ; ++i)
            {
                if(racerGridView.Columns[i].Visible) w += racerGridView.Columns[i].Width;
            }
            // One row fewer is counted when column 10 is hidden, so the grid's height leaves out
            // its last row.
            racerGridView.Size = new Size(w, 2 + racerGridView.ColumnHeadersHeight + racerGridView.RowTemplate.Height * (racerGridView.RowCount - (racerGridView.Columns[10].Visible ? 0 : 1)));
            // The odds grid is placed 12 pixels from the left and 6 below the racer grid, so it
            // must be placed after the racer grid is resized.
            oddsDataGrid_2.Location = new Point(12, racerGridView.Bottom + 6);

            oddsDataGrid_2.Visible = true;
            oddsDataGrid_3.Visible = false;
            oddsDataGrid_2.Size = new Size(oddsDataGrid_2.Width, 2 + oddsDataGrid_2.ColumnHeadersHeight + oddsDataGrid_2.RowTemplate.Height * oddsDataGrid_2.RowCount);
            // Row t in column pair i holds the t-th boat other than i+1. For boat 3 (i=2) the rows
            // are boats 1, 2, 4, 5, 6.
            for (int i = 0; i < 6; ++i)
            {
                for (int j = 0, t = 0; j < 6; ++j)
                {
                    if (j != i)
                    {
                        oddsDataGrid_2[2 * i, t].Value = j + 1;
                        // A label cell still holding the shared disabled style gets its own style
                        // first, since recolouring the shared instance would recolour every cell
                        // using it.
                        if(ReferenceEquals(oddsDataGrid_2[2 * i, t].Style, disableCellStyle)) oddsDataGrid_2[2 * i, t].Style = new DataGridViewCellStyle();
                        oddsDataGrid_2[2 * i, t].Style.ForeColor = BoatDef.ColorSets[j, 0];
                        oddsDataGrid_2[2 * i, t].Style.BackColor = BoatDef.ColorSets[j, 1];
                        oddsDataGrid_2[2 * i, t].Style.SelectionForeColor = oddsDataGrid_2[2 * i, t].Style.SelectionBackColor = Color.Transparent;
                        oddsDataGrid_2[2 * i + 1, t].Style = this.defaultCellStyle;
                        ++t;
                    }
                }
            }

            // Odd columns are headed with the racer of their pair: column 2i+1 shows 選手s[i].
            for (int i = 0; i < oddsDataGrid_2.ColumnCount; ++i)
            {
                if(i % 2 == 1) oddsDataGrid_2.Columns[i].HeaderText = parent.race.選手s[i / 2].氏名;
            }
        }
        /// <summary>
        /// Bit 1 of WParam refreshes forecast marks and bit 32 refreshes odds; the default 255 does
        /// both after the base update.
        /// </summary>
        public override void Update(int WParam = 255)
        {
            base.Update(WParam);

            if (0 != (WParam & 1) && null != parent.race.予想フォーカス)
            {
                List<string> ls = new List<string>();
                foreach (var v in parent.race.予想フォーカス)
                {
                    // Keeps only two-boat forecasts: "a-b" with a single hyphen, or "a=b" whose
                    // sides contain no hyphen. Three-boat forms such as "1=2=3" or "1-2-3" split
                    // into three parts and are dropped.
                    var items = v.Split(new char[] { '=' });
                    if (items.Length == 1)
                    {
                        var item2 = v.Split(new char[] { '-' });
                        if (item2.Length == 2) ls.Add(v);
                    }
                    else if (items.Length == 2)
                    {
                        if (!items[0].Contains('-') && !items[1].Contains('-'))
                        {
                            ls.Add(v);
                        }
                    }
                }
                parent.COM予想(ls);
            }

            if (0 != (WParam & 32))
            {
                for (int i = 0; i < 6; ++i)
                {
                    for (int j = 0, t = 0; j < 6; ++j)
                    {
                        if (j != i)
                        {
                            string key = string.Format("{0}-{1}", i + 1, j + 1);
                            // Each odds cell gets the odds stored under "first-second", or null
                            // when the table is missing or lacks the key. RedOrDefault styles the
                            // cell from that value.
                            parent.RedOrDefault(oddsDataGrid_2[2 * i + 1, t++], parent.race.二連単買い目s != null && parent.race.二連単買い目s.ContainsKey(key) ? parent.race.二連単買い目s[key].オッズ : null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Unselected cells are skipped by continue. Red-selected cells return to the red style and
        /// other selected cells return to the default.
        /// </summary>
        public override void Candidate(DataGridView candidateGridView, int amount)
        {
            for (int i = 0; i < 6; ++i)
            {
                for (int j = 0, row = 0; j < 6; ++j)
                {
                    if (j != i)
                    {
                        DataGridViewCell c = oddsDataGrid_2[2 * i + 1, row++];
                        if (ReferenceEquals(c.Style, selectCellStyle)) c.Style = defaultCellStyle;
                        else if (ReferenceEquals(c.Style, redSelectCellStyle)) c.Style = redCellStyle;
                        else continue;
                        // The payout is odds × amount × 10, rounded, then × 10. For example, odds
                        // 4.5 with amount 2 give (int)(90.5) × 10 = 900. Without odds, the odds
                        // and payout columns stay null.
                        candidateGridView.Rows.Add(c.Value == null ? new object[] { Kachishiki.二連単, string.Format("{0}-{1}", i + 1, j + 1), null, amount, null, "削除" }
                                                          : new object[] { Kachishiki.二連単, string.Format("{0}-{1}", i + 1, j + 1), c.Value, amount, (int)((double)c.Value * amount * 10d + 0.5) * 10, "削除" });
                    }
                }
            }
            // Voting is switched off once the selection has been moved out, before the base class
            // handles the candidate grid.
            parent.投票許可(false, 0);
            base.Candidate(candidateGridView, amount);
        }

        /// <summary>
        /// Maps boat numbers to a cell: the column pair is i-1, and t counts the boats below j
        /// other than i. For i=3 and j=5, l runs 0 to 3 skipping 2, so t=3, the row labelled boat
        /// 5.
        /// </summary>
        private void COM予想_ON(int i, int j)
        {
            int k = i - 1;
            int t = 0;

            for (int l = 0; l < j - 1; ++l)
            {
                if (l != k) ++t;
            }
            DataGridViewCell c = oddsDataGrid_2[2 * k + 1, t];
            c.Style = this.defaultCellStyle;
            parent.RedOrDefault(c);
        }

        /// <summary>
        /// "a=b" marks both ordered cells a-b and b-a, while "a-b" marks only a-b. Any other form,
        /// or a side that is not an integer, returns false without touching the grid.
        /// </summary>
        public override bool COM予想_ON(string item)
        {
            var items = item.Split(new char[] { '=' });
            if (items.Length == 2)
            {
                if(!int.TryParse(items[0], out int i)) return false;
                if(!int.TryParse(items[1], out int j)) return false;
                COM予想_ON(i, j);
                COM予想_ON(j, i);
                return true;
            }

            var items2 = item.Split(new char[] { '-' });
            if (items2.Length == 2)
            {
                if(!int.TryParse(items2[0], out int i)) return false;
                if(!int.TryParse(items2[1], out int j)) return false;
                COM予想_ON(i, j);
                return true;
            }
            return false;
        }

        /// <summary>
        /// sets[0] holds first-place boats and sets[1] second-place boats. Every pair of different
        /// boats becomes a key, so {1,2} × {2,3} gives 1-2, 1-3 and 2-3.
        /// </summary>
        public override void Recalculation(HashSet<string>[] sets)
        {
            var sel = new HashSet<string>();
            foreach (var a in sets[0])
            {
                foreach (var b in sets[1])
                {
                    if (b == a) continue;
                    string k = string.Format("{0}-{1}", a, b);
                    if (!sel.Contains(k)) sel.Add(k);
                }
            }

            for (int i = 0; i < 6; ++i)
            {
                for (int j = 0, t = 0; j < 6; ++j)
                {
                    if (j != i)
                    {
                        int a = i + 1, b = j + 1;
                        string key = string.Format("{0}-{1}", a, b);
                        DataGridViewCell e = oddsDataGrid_2[2 * i + 1, t];
                        if(sel.Contains(key))
                        {
                            // With the difference checkbox on, only keys absent from the previous
                            // 候補 are applied, so cells chosen earlier keep their style. If there
                            // is no previous 候補, everything is applied.
                            if(!checkBox_差分.Checked || 候補 == null || !候補.Contains(key))
                            {
                                // Under reserved voting every cell is selected. Otherwise a cell
                                // without odds is left alone, and odds of 1000 or more use the red
                                // variant.
                                if (parent.予約投票) e.Style = selectCellStyle;
                                else if (null != e.Value) e.Style = (double)e.Value < 1000d ? selectCellStyle : redSelectCellStyle;
                            }
                        }
                        else if (!checkBox_差分.Checked || (null != 候補 && 候補.Contains(key)))
                        {
                            // Keys outside the new set are cleared only when the checkbox is off
                            // or when they were in the previous 候補.
                            if (parent.予約投票) e.Style = defaultCellStyle;
                            else if (null != e.Value) e.Style = (double)e.Value < 1000d ? defaultCellStyle : redCellStyle;
                        }
                        ++t;
                    }
                }
            }
            // Voting is enabled only when at least one key was built. The sorted keys are kept in
            // 候補 for the next difference comparison.
            parent.投票許可(0 < sel.Count, 0);
            候補 = sel.ToList();
            候補.Sort();
        }

        /// <summary>
        /// A click in an odds column passes that cell to RedOrDefault. The scan then returns true
        /// at the first selected odds cell, or false when none is selected.
        /// </summary>
        public override bool oddsDataGrid_CellContentClick(int rowIndex, int columnIndex, DataGridView dataGridView)
        {
            if (1 == columnIndex % 2)
            {
                columnIndex = (columnIndex / 2) * 2 + 1;
                parent.RedOrDefault(dataGridView[columnIndex, rowIndex]);
            }

            for (int i = 0; i < 6; ++i)
            {
                for (int j = 0, t = 0; j < 6; ++j)
                {
                    if (j != i)
                    {
                        DataGridViewCellStyle c = dataGridView[2 * i + 1, t].Style;
                        if(ReferenceEquals(c, selectCellStyle) || ReferenceEquals(c, redSelectCellStyle))
                        {
                            return true;
                        }
                        ++t;
                    }
                }
            }
            return false;
        }
    }
}
