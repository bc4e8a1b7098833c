/*
 * Builds a race page that lays out three read-only grids on the parent form and fills them from
 * parent.race. The main grid holds one block of rows per racer, with weight, adjusted weight,
 * exhibition time, tilt, propeller and part changes. Below it sits a start-exhibition grid, and to
 * the right of that a weather grid. The constructor creates the columns, adds the grids to the
 * parent and sizes each one to its columns, then calls Init. Init fills the rows and re-stacks the
 * layout, because the main grid's height sets where the other two grids go.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;


namespace boatrace
{
    public class Page_直前情報 : Page
    {
        /// <summary>
        /// Second grid (Column9, Column10), placed 6 pixels below the main grid; Init fills it from
        /// race.スタート展示.
        /// </summary>
        private DataGridView dataGridView_スタート展示;

        /// <summary>
        /// Third grid (Column11, Column12), placed 6 pixels right of the start grid with the same
        /// top; its second header is taken from the "_" entry in Init.
        /// </summary>
        private DataGridView dataGridView_事前気象;
        /// <summary>
        /// Column1 to Column8 go to the inherited dataGridView, Column9 and Column10 to the start
        /// grid, Column11 and Column12 to the weather grid; Init writes part changes to index 7, so
        /// Column8 must stay eighth.
        /// </summary>
        private DataGridViewTextBoxColumn Column1;
        private DataGridViewTextBoxColumn Column2;
        private DataGridViewTextBoxColumn Column3;
        private DataGridViewTextBoxColumn Column4;
        private DataGridViewTextBoxColumn Column5;
        private DataGridViewTextBoxColumn Column6;
        private DataGridViewTextBoxColumn Column7;
        private DataGridViewTextBoxColumn Column8;
        private DataGridViewTextBoxColumn Column9;
        private DataGridViewTextBoxColumn Column10;
        private DataGridViewTextBoxColumn Column11;
        private DataGridViewTextBoxColumn Column12;

        public Page_直前情報(Form_レース parent) : base(parent)
        {
            dataGridView_スタート展示 = new DataGridView();

            dataGridView_事前気象 = new DataGridView();
            Column1 = new DataGridViewTextBoxColumn();
            Column2 = new DataGridViewTextBoxColumn();
            Column3 = new DataGridViewTextBoxColumn();
            Column4 = new DataGridViewTextBoxColumn();
            Column5 = new DataGridViewTextBoxColumn();
            Column6 = new DataGridViewTextBoxColumn();
            Column7 = new DataGridViewTextBoxColumn();
            Column8 = new DataGridViewTextBoxColumn();
            Column9 = new DataGridViewTextBoxColumn();
            Column10 = new DataGridViewTextBoxColumn();
            Column11 = new DataGridViewTextBoxColumn();
            Column12 = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)(this.dataGridView_スタート展示)).BeginInit();

            ((ISupportInitialize)(this.dataGridView_事前気象)).BeginInit();
            ((ISupportInitialize)(this.dataGridView)).BeginInit();
            // Matched by ResumeLayout(false) at the end of the constructor, so adding and sizing
            // the three grids does not trigger a layout pass for each change; false also skips a
            // forced layout on resume.
            parent.SuspendLayout();
            // 
            // dataGridView
            // 
            ControlUtil.DefaultSetting(dataGridView);

            // The only absolute vertical position; the other two grids are placed relative to this
            // grid's bottom edge.
            this.dataGridView.Location = new System.Drawing.Point(12, parent.subGridTop2);
            this.dataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            this.dataGridView.Columns.AddRange(new DataGridViewColumn[] {
            this.Column1,
            this.Column2,
            this.Column3,
            this.Column4,
            this.Column5,
            this.Column6,
            this.Column7,
            this.Column8});
            this.dataGridView.RowTemplate.Height = 21;
            // 
            // dataGridView_スタート展示
            // 
            ControlUtil.DefaultSetting(dataGridView_スタート展示);
            this.dataGridView_スタート展示.Columns.AddRange(new DataGridViewColumn[] {
            this.Column9,
            this.Column10});
            this.dataGridView_スタート展示.RowTemplate.Height = 21;
            this.dataGridView_スタート展示.Size = new System.Drawing.Size(363, 235);
            // 
            // dataGridView_事前気象
            // 
            ControlUtil.DefaultSetting(dataGridView_事前気象);

            this.dataGridView_事前気象.Columns.AddRange(new DataGridViewColumn[] {
            this.Column11,
            this.Column12});
            this.dataGridView_事前気象.RowTemplate.Height = 21;
            this.dataGridView_事前気象.Size = new System.Drawing.Size(208, 235);
            // 
            // Column1
            // 
            this.Column1.HeaderText = "枠";
            this.Column1.Width = 20;
            // 
            // Column2
            // 
            this.Column2.HeaderText = "選手名";
            this.Column2.Width = 150;
            // 
            // Column3
            // 
            this.Column3.HeaderText = "体重";
            this.Column3.Width = 45;
            // 
            // Column4
            // 
            this.Column4.HeaderText = "調整重量";
            this.Column4.Width = 60;
            // 
            // Column5
            // 
            this.Column5.HeaderText = "展示タイム";
            this.Column5.Width = 70;
            // 
            // Column6
            // 
            this.Column6.HeaderText = "チルト";
            this.Column6.Width = 45;
            // 
            // Column7
            // 
            this.Column7.HeaderText = "プロペラ";
            this.Column7.Width = 60;
            // 
            // Column8
            // 
            this.Column8.HeaderText = "部品交換";
            this.Column8.Width = 120;
            // 
            // Column9
            // 
            this.Column9.HeaderText = "コース";
            this.Column9.Width = 60;
            // 
            // Column10
            // 
            this.Column10.HeaderText = "スタート";
            this.Column10.Width = 120;
            // 
            // Column11
            // 
            this.Column11.HeaderText = "事前気象情報";
            this.Column11.Width = 120;
            // 
            // Column12
            // 
            this.Column12.HeaderText = "";
            // Left blank here; Init replaces it with the value stored under the "_" key when one
            // exists.
            this.Column12.Width = 65;

            // The grids are added to the parent's controls before they are sized, and Dispose
            // removes the two created here.
            parent.Controls.Add(this.dataGridView_事前気象);
            parent.Controls.Add(this.dataGridView_スタート展示);
            parent.Controls.Add(this.dataGridView);

            // One configured font size is shared by all three grids; each grid builds its own Font
            // from its own family and style, changing only the size.
            float emSize = Config.GetInstance().emSize;
            // Grid width is 3 pixels plus the sum of column widths: 20+150+45+60+70+45+60+120 =
            // 570, so the main grid is 573 wide.
            int width = 3;
            Font baseFont = dataGridView.Font;
            Font smallFont = new Font(baseFont.FontFamily, emSize, baseFont.Style, baseFont.Unit, baseFont.GdiCharSet);
            for (int i = 0; i < dataGridView.ColumnCount; i++)
            {
                width += dataGridView.Columns[i].Width;
                //ソートモードを変更
                dataGridView.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;

                //新しいセルスタイルを作成
                DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
                //列に新しいセルスタイルを設定
                dataGridView.Columns[i].DefaultCellStyle = cellStyle;

                //フォントを大きくするプロパティを設定
                cellStyle.Font = smallFont;
                //表示位置を変更
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                // Not sortable and read-only, so the row order Init builds (racer row, then that
                // racer's extra part rows) cannot be resorted or edited.
                dataGridView.Columns[i].ReadOnly = true;
            }
            // Height is the header plus 21 pixels per row plus 2; rows are added only later, so
            // Init recomputes this with the real row count.
            this.dataGridView.Size = new Size(width, this.dataGridView.ColumnHeadersHeight + dataGridView.RowTemplate.Height * dataGridView.RowCount + 2);

            // Depends on the main grid's current height, so Init repeats this placement after
            // filling rows.
            this.dataGridView_スタート展示.Location = new System.Drawing.Point(12, this.dataGridView.Top + this.dataGridView.Height + 6);
            width = 3;
            baseFont = dataGridView_スタート展示.Font;
            smallFont = new Font(baseFont.FontFamily, emSize, baseFont.Style, baseFont.Unit, baseFont.GdiCharSet);
            for (int i = 0; i < this.dataGridView_スタート展示.ColumnCount; i++)
            {
                width += dataGridView_スタート展示.Columns[i].Width;
                //ソートモードを変更
                dataGridView_スタート展示.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;

                //新しいセルスタイルを作成
                DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
                //列に新しいセルスタイルを設定
                dataGridView_スタート展示.Columns[i].DefaultCellStyle = cellStyle;

                //フォントを大きくするプロパティを設定
                cellStyle.Font = smallFont;
                //表示位置を変更
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                this.dataGridView_スタート展示.Columns[i].ReadOnly = true;
            }
            // The start grid's columns give 3 + 60 + 120 = 183 pixels of width, which replaces the
            // earlier Size width.
            this.dataGridView_スタート展示.Size = new Size(width, this.dataGridView_スタート展示.ColumnHeadersHeight + this.dataGridView_スタート展示.RowTemplate.Height * this.dataGridView_スタート展示.RowCount + 2);


            // With the start grid at left 12 and width 183, the weather grid starts at x = 12 +
            // 183 + 6 = 201.
            this.dataGridView_事前気象.Location = new System.Drawing.Point(this.dataGridView_スタート展示.Left + this.dataGridView_スタート展示.Width + 6, this.dataGridView_スタート展示.Top);
            width = 3;
            baseFont = dataGridView_事前気象.Font;
            smallFont = new Font(baseFont.FontFamily, emSize, baseFont.Style, baseFont.Unit, baseFont.GdiCharSet);
            for (int i = 0; i < this.dataGridView_事前気象.ColumnCount; i++)
            {
                width += dataGridView_事前気象.Columns[i].Width;
                //ソートモードを変更
                dataGridView_事前気象.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;

                //新しいセルスタイルを作成
                DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
                //列に新しいセルスタイルを設定
                dataGridView_事前気象.Columns[i].DefaultCellStyle = cellStyle;

                //フォントを大きくするプロパティを設定
                cellStyle.Font = smallFont;
                //表示位置を変更
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                this.dataGridView_事前気象.Columns[i].ReadOnly = true;
            }
            // Width comes out as 3 + 120 + 65 = 188.
            this.dataGridView_事前気象.Size = new Size(width, this.dataGridView_事前気象.ColumnHeadersHeight + this.dataGridView_事前気象.RowTemplate.Height * this.dataGridView_事前気象.RowCount + 2);
            ((ISupportInitialize)(this.dataGridView)).EndInit();

            ((ISupportInitialize)(this.dataGridView_スタート展示)).EndInit();

            ((ISupportInitialize)(this.dataGridView_事前気象)).EndInit();
            parent.ResumeLayout(false);

            // Runs once the controls exist and are sized; it can be called again to refill and
            // re-stack all three grids.
            this.Init();
        }
        /// <summary>
        /// Only the two grids created by this class are removed and disposed here; the null checks
        /// make a repeated call skip them.
        /// </summary>
        public override void Dispose()
        {
            if (dataGridView_スタート展示 != null)
            {
                parent.Controls.Remove(dataGridView_スタート展示);
                dataGridView_スタート展示.Dispose();
                dataGridView_スタート展示 = null;
            }

            if (dataGridView_事前気象 != null)
            {
                parent.Controls.Remove(dataGridView_事前気象);
                dataGridView_事前気象.Dispose();
                dataGridView_事前気象 = null;
            }
            base.Dispose();
        }
        public override void Init()
        {
            // Rows are cleared first so a repeated Init rebuilds the grid instead of appending.
            this.dataGridView.Rows.Clear();
            // The index i gives both the displayed frame number (i + 1) and the ColorSets row, so
            // the racer count must fit within ColorSets' first dimension.
            for (int i = 0; i < parent.race.選手s.Length; i++)
            {
                レーサー obj = parent.race.選手s[i];
                // The loop has no end condition of its own. It adds at least one row per racer
                // plus one row for each further part-change entry, and the break at the bottom
                // ends it.
                for (int j = 0; ; j++)
                {
                    if (j == 0)
                    {
                        // The first row of a racer carries all of its data; weight, adjusted
                        // weight and tilt are shown with one decimal place.
                        this.dataGridView.Rows.Add(new object[] { (i + 1), obj.氏名 + "/" + obj.級別,
                    string.Format("{0:0.0}", obj.体重),
                    string.Format("{0:0.0}", obj.調整重量),
                    obj.展示タイム,
                    string.Format("{0:0.0}", obj.チルト),
                    obj.プロペラ
                    });
                        // Guarded so a null or empty part list leaves column 7 of the first row
                        // blank.
                        if (obj.部品交換 != null && obj.部品交換.Length > 0)
                        {
                            this.dataGridView[7, this.dataGridView.RowCount - 1].Value = obj.部品交換[j];
                        }
                    }
                    else
                    {
                        // Continuation rows leave every column empty except column 7, which takes
                        // the next part-change entry.
                        this.dataGridView.Rows.Add(new object[] { null, null, null, null, null, null, null, obj.部品交換[j] });
                    }
                    // Each cell of the new row gets the racer's third ColorSets colour as its
                    // background. Its selection colours are made transparent, and Init also clears
                    // CurrentCell at its end.
                    for (int k = 0; k < this.dataGridView.ColumnCount; k++)
                    {
                        this.dataGridView[k, this.dataGridView.RowCount - 1].Style.BackColor = BoatDef.ColorSets[i, 2];
                        this.dataGridView[k, this.dataGridView.RowCount - 1].Style.SelectionForeColor = this.dataGridView[k, this.dataGridView.RowCount - 1].Style.SelectionBackColor = Color.Transparent;
                    }
                    // The frame-number cell is then overridden with the racer's first and second
                    // ColorSets colours.
                    this.dataGridView[0, this.dataGridView.RowCount - 1].Style.ForeColor = BoatDef.ColorSets[i, 0];
                    this.dataGridView[0, this.dataGridView.RowCount - 1].Style.BackColor = BoatDef.ColorSets[i, 1];

                    // Example: with 3 part entries, rows are added for j = 0, 1, 2 and the loop
                    // stops when j + 1 = 3. With a null or empty list it stops after the single
                    // row at j = 0.
                    if (obj.部品交換 == null || j + 1 >= obj.部品交換.Length)
                    {
                        break;
                    }
                }
            }
            // Width is kept from the constructor; height now uses the real row count, e.g. 6
            // racers with no extra part rows give header + 126 + 2.
            this.dataGridView.Size = new Size(this.dataGridView.Width, this.dataGridView.ColumnHeadersHeight + dataGridView.RowTemplate.Height * dataGridView.RowCount + 2);


            // Moved because the main grid's height just changed.
            this.dataGridView_スタート展示.Location = new System.Drawing.Point(12, this.dataGridView.Top + this.dataGridView.Height + 6);
            this.dataGridView_スタート展示.Rows.Clear();
            for (int i = 0; i < parent.race.スタート展示.Count; i++)
            {
                // The key is cast to int and shown as the course; its value is the start text.
                this.dataGridView_スタート展示.Rows.Add(new object[] { (int)(parent.race.スタート展示[i].Key), parent.race.スタート展示[i].Value });
                // ColorSets is indexed by key minus one, so key 1 uses row 0; every key must be at
                // least 1 and within the table.
                this.dataGridView_スタート展示[0, i].Style.ForeColor = BoatDef.ColorSets[(int)(parent.race.スタート展示[i].Key) - 1, 0];
                this.dataGridView_スタート展示[0, i].Style.BackColor = BoatDef.ColorSets[(int)(parent.race.スタート展示[i].Key) - 1, 1];
                // A start value containing "F" is drawn in red text.
                if (parent.race.スタート展示[i].Value.Contains("F"))
                {
                    this.dataGridView_スタート展示[1, i].Style.ForeColor = Color.Red;
                }
                this.dataGridView_スタート展示[1, i].Style.BackColor = BoatDef.ColorSets[(int)(parent.race.スタート展示[i].Key) - 1, 2];
                // These two lines together set all four selection colours (fore and back on both
                // cells) to transparent.
                this.dataGridView_スタート展示[0, i].Style.SelectionForeColor = dataGridView_スタート展示[1, i].Style.SelectionBackColor = Color.Transparent;
                this.dataGridView_スタート展示[0, i].Style.SelectionBackColor = dataGridView_スタート展示[1, i].Style.SelectionForeColor = Color.Transparent;
            }
            this.dataGridView_スタート展示.Size = new Size(this.dataGridView_スタート展示.Width, this.dataGridView_スタート展示.ColumnHeadersHeight + this.dataGridView_スタート展示.RowTemplate.Height * this.dataGridView_スタート展示.RowCount + 2);


            // Placed again after the start grid's height has changed, keeping the same top.
            this.dataGridView_事前気象.Location = new System.Drawing.Point(this.dataGridView_スタート展示.Left + this.dataGridView_スタート展示.Width + 6, this.dataGridView_スタート展示.Top);
            // The "_" entry holds no row data; it only supplies the second column's header.
            if (parent.race.事前気象情報.ContainsKey("_"))
            {
                this.dataGridView_事前気象.Columns[1].HeaderText = parent.race.事前気象情報["_"];
            }
            this.dataGridView_事前気象.Rows.Clear();
            foreach (var kv in parent.race.事前気象情報)
            {
                // Skipped so the header entry does not appear as a row.
                if (kv.Key == "_")
                {
                    continue;
                }
                this.dataGridView_事前気象.Rows.Add(new object[] { kv.Key, kv.Value });
                this.dataGridView_事前気象[0, this.dataGridView_事前気象.RowCount - 1].Style.SelectionForeColor = dataGridView_事前気象[0, this.dataGridView_事前気象.RowCount - 1].Style.SelectionBackColor = Color.Transparent;
                this.dataGridView_事前気象[1, this.dataGridView_事前気象.RowCount - 1].Style.SelectionBackColor = this.dataGridView_事前気象[1, this.dataGridView_事前気象.RowCount - 1].Style.SelectionForeColor = Color.Transparent;
            }
            this.dataGridView_事前気象.Size = new Size(this.dataGridView_事前気象.Width, this.dataGridView_事前気象.ColumnHeadersHeight + this.dataGridView_事前気象.RowTemplate.Height * this.dataGridView_事前気象.RowCount + 2);

            // Clearing the current cell in all three grids means none of them opens with a cell
            // selected.
            this.dataGridView.CurrentCell = null;
            this.dataGridView_スタート展示.CurrentCell = null;
            this.dataGridView_事前気象.CurrentCell = null;
        }

    }
}
