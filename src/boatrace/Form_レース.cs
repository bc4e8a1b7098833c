/*
 * Builds the window for one race, in which the shown page is built fresh by a factory on each
 * switch and disposed before the next one. The pages share grids, cell styles and a checkbox that
 * this form builds once and hands out through its out-parameter initializers. Clicks on those
 * grids are handled here: they change which shared style instance a cell holds, then pass into the
 * current page through Recalculation, Update or its click method. Picked combinations become
 * candidate rows with amounts, and the vote button turns all of them into one 投票 registered with
 * レース情報. Message 8000 from the download side carries Param bits in wParam and refreshes the header
 * and the page, and a one-minute timer requests downloads while the window is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Custom;

namespace boatrace
{
    /// <summary>
    /// The window of one race: its pages (card, pre-race information, combination voting,
    /// popularity, script, vote results), the candidates picked on them and the vote made of them.
    /// </summary>
    public class Form_レース : MessageForm
    {
        /// <summary>Bits of message 8000, as the download threads post them.</summary>
        public enum Param
        {
            /// <summary>
            /// Each flag is one bit of wParam, so several can arrive in one message.
            /// </summary>
            COM予想 = 1,
            直前情報 = 2,
            /// <summary>
            /// Spans the five bits 8 to 128 (together 248), so a test against it matches any one of
            /// them.
            /// </summary>
            オッズ表 = 8 | 16 | 32 | 64 | 128,
        }

        /// <summary>
        /// OnMessage ignores every message number but this one.
        /// </summary>
        public const int UPDATE = 8000;

        public レース race;
        public Form_メイン form_メイン;
        /// <summary>
        /// Top edge of the candidate list and of every grid NewGrid makes, below the race label (at
        /// 10) and the page selector (at 36).
        /// </summary>
        public readonly int subGridTop = 72;
        public readonly int subGridTop2 = 72;
        /// <summary>
        /// Starting values that also set the two combo boxes, and only the combo handlers change
        /// them afterwards.
        /// </summary>
        public VoteMethod votemethod = VoteMethod.フォーメーション投票;
        public Kachishiki kachishiki = Kachishiki.三連単;

        /// <summary>Whether the race's pre-race information is in.</summary>
        public bool 直前情報 => race.スタート展示 != null && race.事前気象情報 != null;

        /// <summary>Reserved voting: combinations without odds yet can be picked.</summary>
        public bool 予約投票 => checkBox_予約投票.Checked;

        /// <summary>
        /// The page on show; null between disposal and creation and after closing, which is why the
        /// handlers check it.
        /// </summary>
        Page page;
        readonly Label label_レース = new Label();
        readonly ComboBox comboBox_勝式 = new ComboBox();
        readonly ComboBox comboBox_投票方法 = new ComboBox();
        readonly DataGridView candidateGridView = new DataGridView();
        readonly NumericUpDown numericUpDown_金額 = new NumericUpDown();
        readonly Button button_候補 = new Button();
        readonly RadioButton radioButton_テスト = new RadioButton();
        readonly RadioButton radioButton_実投票 = new RadioButton();
        readonly CheckBox checkBox_予約投票 = new CheckBox();
        readonly Button button_投票 = new Button();
        readonly Label label_候補 = new Label();
        /// <summary>
        /// Not built with the other controls; the constructor's button loop picks it out by its
        /// text.
        /// </summary>
        Button button_直前情報;
        /// <summary>
        /// 60000 ms, so one download request per minute once the window has loaded.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 60000 };
        /// <summary>
        /// Shown or hidden together by 投票不可, so a page can take the right side of the window.
        /// </summary>
        Control[] voteControls;

        /// <summary>
        /// A cell's state is told apart by which of these shared instances its Style refers to, not
        /// by colours, so cells must get these same objects and never equal copies.
        /// </summary>
        DataGridViewCellStyle defaultCellStyle, selectCellStyle, redSelectCellStyle, enableCellStyle, disableCellStyle, redCellStyle;
        DataGridViewCellStyle orderCellStyle, oddsCellStyle, redOddsCellStyle;
        CheckBox checkBox_差分;
        DataGridView racerGridView, oddsDataGrid_3, oddsDataGrid_2, popularityGridView;

        /// <summary>
        /// The order here is the order of the vote-method combo box.
        /// </summary>
        static readonly VoteMethod[] methods = { VoteMethod.フォーメーション投票, VoteMethod.フォーメーションA投票, VoteMethod.フォーメーションB投票,
            VoteMethod.ボックス投票, VoteMethod.オッズ人気順投票, VoteMethod.オッズ高配当順投票 };

        public Form_レース(レース race, Form_メイン form_メイン)
        {
            this.race = race;
            this.form_メイン = form_メイン;
            Text = $"{race.開催場} {race.レース番号}R";
            Size = new Size(1180, 900);
            AutoScroll = true;

            label_レース.Location = new Point(12, 10);
            label_レース.AutoSize = true;
            label_レース.Font = new Font(Font, FontStyle.Bold);

            // A drop-down list allows no typed text, so SelectedItem is always one of the enum
            // values the handlers cast.
            comboBox_勝式.DropDownStyle = comboBox_投票方法.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox_勝式.Items.AddRange(new object[] { Kachishiki.三連単, Kachishiki.三連複, Kachishiki.二連単, Kachishiki.二連複 });
            // The first selection is set before the handlers below are attached, so it builds no
            // page while the styles and checkbox are still missing.
            comboBox_勝式.SelectedItem = kachishiki;
            comboBox_投票方法.Items.AddRange(methods.Cast<object>().ToArray());
            comboBox_投票方法.SelectedItem = votemethod;
            comboBox_勝式.SelectedIndexChanged += (s, e) => { kachishiki = (Kachishiki)comboBox_勝式.SelectedItem; ShowPage(VotingPage); };
            comboBox_投票方法.SelectedIndexChanged += (s, e) =>
            {
                votemethod = (VoteMethod)comboBox_投票方法.SelectedItem;
                // While a combination page is shown and the new method is not a popularity one,
                // the page changes mode in place; any other change, such as into or out of a
                // popularity method, builds a new page.
                if (page is Page_組番投票 voting && !IsPopularity) voting.SetVoteMethod(false);
                else ShowPage(VotingPage);
            };
            var selector = new FlowLayoutPanel { Location = new Point(12, 36), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            selector.Controls.Add(comboBox_勝式);
            selector.Controls.Add(comboBox_投票方法);
            // Each button keeps a factory, so every click makes a new page rather than reusing the
            // last one.
            foreach (var item in new (string, Func<Page>)[] {
                ("投票", VotingPage), ("出走表", () => new Page_出走表(this)), ("直前情報", () => new Page_直前情報(this)),
                ("スクリプト", () => new Page_スクリプト(this)), ("投票結果", () => new Page_投票結果(this)) })
            {
                // The lambda below captures this iteration's item, so each button opens its own
                // page.
                var button = new Button { Text = item.Item1, AutoSize = true };
                if (item.Item1 == "直前情報") button_直前情報 = button;
                button.Click += (s, e) => ShowPage(item.Item2);
                selector.Controls.Add(button);
            }

            ControlUtil.DefaultSetting(candidateGridView);
            candidateGridView.Location = new Point(790, subGridTop);
            candidateGridView.Size = new Size(360, 480);
            candidateGridView.Columns.AddRange(new DataGridViewColumn[] {
                new DataGridViewTextBoxColumn { HeaderText = "勝式", Width = 60 },
                new DataGridViewTextBoxColumn { HeaderText = "組番", Width = 60 },
                new DataGridViewTextBoxColumn { HeaderText = "オッズ", Width = 60 },
                new DataGridViewTextBoxColumn { HeaderText = "金額(百円)", Width = 70 },
                new DataGridViewTextBoxColumn { HeaderText = "払戻", Width = 60 },
                new DataGridViewButtonColumn { HeaderText = "削除", Width = 40 } });
            candidateGridView.ReadOnly = true;
            candidateGridView.CellContentClick += (s, e) =>
            {
                // Column 5 is the delete button; header clicks come with row -1.
                if (e.RowIndex < 0 || e.ColumnIndex != 5) return;
                candidateGridView.Rows.RemoveAt(e.RowIndex);
                投票可否();
            };

            numericUpDown_金額.Location = new Point(790, candidateGridView.Bottom + 8);
            numericUpDown_金額.Size = new Size(70, 20);
            // Amounts are in hundreds of yen, so 1 to 10000 means 100 to 1,000,000 yen.
            numericUpDown_金額.Minimum = 1;
            numericUpDown_金額.Maximum = 10000;
            button_候補.Text = "候補へ";
            button_候補.Location = new Point(870, candidateGridView.Bottom + 6);
            button_候補.Enabled = false;
            // The page adds its picks with this amount, then the total and the vote button follow
            // the new row count.
            button_候補.Click += (s, e) => { page?.Candidate(candidateGridView, (int)numericUpDown_金額.Value); 投票可否(); Invalidate(true); };
            radioButton_テスト.Text = "テスト投票";
            radioButton_テスト.Checked = true;
            radioButton_テスト.Location = new Point(790, candidateGridView.Bottom + 40);
            radioButton_実投票.Text = "実投票";
            radioButton_実投票.Location = new Point(900, candidateGridView.Bottom + 40);
            checkBox_予約投票.Text = "予約投票";
            checkBox_予約投票.Location = new Point(1010, candidateGridView.Bottom + 40);
            // RedOrDefault reads 予約投票 to allow picks without odds, so the racer picks are handed
            // on again.
            checkBox_予約投票.CheckedChanged += (s, e) => Recalculation();
            button_投票.Text = "投票";
            button_投票.Location = new Point(790, candidateGridView.Bottom + 72);
            button_投票.Enabled = false;
            button_投票.Click += (s, e) => 投票();
            label_候補.Location = new Point(880, candidateGridView.Bottom + 76);
            label_候補.AutoSize = true;
            voteControls = new Control[] { candidateGridView, numericUpDown_金額, button_候補, radioButton_テスト, radioButton_実投票, checkBox_予約投票, button_投票, label_候補 };

            Controls.Add(label_レース);
            Controls.Add(selector);
            Controls.AddRange(voteControls);

            // Called only for its side effects: the styles and checkBox_差分 must exist before
            // RacerGrid or ShowPage use them.
            DefaultCellStyle初期化(out _, out _, out _, out _, out _);
            // Needs button_直前情報, which the selector loop above has set.
            レース表示();
            timer.Tick += (s, e) => race.DownloadImmediately();
            // The first page and the first download wait until the window is loaded; the timer
            // repeats the download every minute afterwards.
            Load += (s, e) =>
            {
                ShowPage(() => new Page_出走表(this));
                race.DownloadImmediately();
                timer.Start();
            };
            FormClosed += (s, e) =>
            {
                timer.Stop();
                page?.Dispose();
                page = null;
                // Cleared so the race no longer refers to a closed window.
                race.form = null;
            };
        }

        bool IsPopularity => votemethod == VoteMethod.オッズ人気順投票 || votemethod == VoteMethod.オッズ高配当順投票;

        /// <summary>
        /// Picks the page for the selected kind and method; any kind not listed falls back to 三連単.
        /// </summary>
        Page VotingPage()
        {
            if (IsPopularity) return new Page_人気順(this, kachishiki, votemethod == VoteMethod.オッズ人気順投票);
            switch (kachishiki)
            {
                case Kachishiki.三連複: return new Page_３連複_組番投票(this);
                case Kachishiki.二連単: return new Page_２連単_組番投票(this);
                case Kachishiki.二連複: return new Page_２連複_組番投票(this);
                default: return new Page_３連単_組番投票(this);
            }
        }

        /// <summary>
        /// Disposes the page shown, then lays the next one out and fills it.
        /// </summary>
        void ShowPage(Func<Page> create)
        {
            // The old page is disposed first, so its cleanup ends before the new page sets up the
            // shared grids.
            page?.Dispose();
            page = null;
            // The vote controls are shown again and 候補へ is turned off before each page is built,
            // so a page starts from that state and may hide the controls or enable the button
            // itself.
            投票不可(true);
            投票許可(false);
            page = create();
            checkBox_差分.Visible = page is Page_組番投票;
            // 255 sets all eight low bits, which covers every Param flag, so the new page fills
            // every part at once.
            page.Update(255);
            Invalidate(true);
        }

        void レース表示()
        {
            // Enabled only when both the start exhibition and the prior weather data are present.
            button_直前情報.Enabled = 直前情報;
            // Adds " 中止" for a cancelled race; a null in interpolation prints nothing.
            label_レース.Text = $"{race.開催場} {race.レース番号}R  {race.タイトル名} {race.日次}  {race.締切予定時刻:yyyy/MM/dd} 締切 {race.締切予定時刻:HH:mm}{(race.中止 ? " 中止" : null)}";
        }

        protected override void OnMessage(int msg, int wParam, int lParam)
        {
            // Header and page are refreshed on every update, whichever bits are set.
            if (msg != UPDATE) return;
            レース表示();
            page?.Update(wParam);
            Invalidate(true);
        }

        public void DefaultCellStyle初期化(out DataGridViewCellStyle defaultCellStyle, out DataGridViewCellStyle selectCellStyle, out DataGridViewCellStyle redSelectCellStyle, out DataGridViewCellStyle enableCellStyle, out DataGridViewCellStyle disableCellStyle)
        {
            // Built only on the first call; later calls hand out the same instances, which the
            // reference comparisons in the click handlers depend on.
            if (this.defaultCellStyle == null)
            {
                this.defaultCellStyle = new DataGridViewCellStyle { BackColor = Color.White, ForeColor = Color.Black, SelectionBackColor = Color.White, SelectionForeColor = Color.Black, Alignment = DataGridViewContentAlignment.MiddleRight };
                this.selectCellStyle = new DataGridViewCellStyle(this.defaultCellStyle) { BackColor = Color.Gold, SelectionBackColor = Color.Gold };
                this.redSelectCellStyle = new DataGridViewCellStyle(this.selectCellStyle) { ForeColor = Color.Red, SelectionForeColor = Color.Red };
                this.redCellStyle = new DataGridViewCellStyle(this.defaultCellStyle) { ForeColor = Color.Red, SelectionForeColor = Color.Red };
                this.enableCellStyle = new DataGridViewCellStyle(this.defaultCellStyle) { Alignment = DataGridViewContentAlignment.MiddleCenter };
                this.disableCellStyle = new DataGridViewCellStyle(this.enableCellStyle) { BackColor = Color.LightGray, SelectionBackColor = Color.LightGray, ForeColor = Color.Gray };
                // Copies of other styles, yet separate objects, so cells holding them never
                // compare equal to enableCellStyle or selectCellStyle.
                this.orderCellStyle = new DataGridViewCellStyle(this.enableCellStyle);
                this.oddsCellStyle = new DataGridViewCellStyle(this.defaultCellStyle);
                this.redOddsCellStyle = new DataGridViewCellStyle(this.redCellStyle);
                // Made here rather than in the constructor body, and kept hidden until ShowPage
                // shows it for combination pages.
                checkBox_差分 = new CheckBox { Text = "差分", AutoSize = true, Location = new Point(790, 40), Visible = false };
                Controls.Add(checkBox_差分);
            }
            defaultCellStyle = this.defaultCellStyle;
            selectCellStyle = this.selectCellStyle;
            redSelectCellStyle = this.redSelectCellStyle;
            enableCellStyle = this.enableCellStyle;
            disableCellStyle = this.disableCellStyle;
        }

        /// <summary>
        /// Every grid is added to the form hidden and stays so until made visible, with fixed cell
        /// sizes and no scrolling.
        /// </summary>
        DataGridView NewGrid(int columns, int rows, int width)
        {
            var grid = new DataGridView();
            ControlUtil.DefaultSetting(grid);
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.ReadOnly = true;
            grid.ColumnHeadersHeight = 23;
            grid.RowTemplate.Height = 21;
            grid.ScrollBars = ScrollBars.None;
            for (int i = 0; i < columns; i++) grid.Columns.Add(new DataGridViewTextBoxColumn { Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Rows.Add(rows);
            grid.Location = new Point(12, subGridTop);
            // Fits the grid to its cells exactly: for 7 rows the height is 2 + 23 + 21 × 7 = 172.
            grid.Size = new Size(3 + columns * width, 2 + grid.ColumnHeadersHeight + grid.RowTemplate.Height * rows);
            grid.Visible = false;
            Controls.Add(grid);
            return grid;
        }

        /// <summary>
        /// The racer grid shared by the voting pages: lane, name, class, number, age, branch and
        /// birthplace, then the buttons for first, second and third place and, for formations, one
        /// that takes the whole row; the seventh row's buttons take a whole column.
        /// </summary>
        DataGridView RacerGrid()
        {
            // Built once and shared by every voting page.
            if (racerGridView != null) return racerGridView;
            racerGridView = NewGrid(7, 7, 60);
            string[] headers = { "枠", "選手名", "級別", "登録番号", "年齢", "支部", "出身地" };
            for (int i = 0; i < headers.Length; i++) racerGridView.Columns[i].HeaderText = headers[i];
            racerGridView.Columns[0].Width = 30;
            racerGridView.Columns[1].Width = 90;
            foreach (var header in new[] { "１着", "２着", "３着", "全" })
            {
                // The buttons land in columns 7 to 10: first, second and third place, then the
                // whole-row column.
                racerGridView.Columns.Add(new DataGridViewButtonColumn { HeaderText = header, Width = 50, FlatStyle = FlatStyle.Flat, SortMode = DataGridViewColumnSortMode.NotSortable });
            }
            for (int i = 0; i < 6; i++)
            {
                racerGridView[0, i].Value = i + 1;
                // Lane i+1 takes its colours from row i of BoatDef.ColorSets: text from column 0,
                // background from column 1.
                racerGridView[0, i].Style.ForeColor = BoatDef.ColorSets[i, 0];
                racerGridView[0, i].Style.BackColor = BoatDef.ColorSets[i, 1];
            }
            racerGridView[1, 6].Value = "全選択";
            // Only the seventh row's buttons get a style here.
            for (int column = 7; column <= 10; column++) racerGridView[column, 6].Style = enableCellStyle;
            racerGridView.CellClick += RacerGridClick;
            return racerGridView;
        }

        void RacerGridClick(object sender, DataGridViewCellEventArgs e)
        {
            // Columns 0 to 6 hold racer details, and clicks there do nothing.
            if (e.RowIndex < 0 || e.ColumnIndex < 7 || page == null) return;
            var cells = new List<DataGridViewCell>();
            // The seventh row takes the six lanes of the clicked column; column 10 takes the row's
            // three place cells. So clicking row 7 in column 10 acts on column 10 of all six
            // lanes.
            if (e.RowIndex == 6) for (int row = 0; row < 6; row++) cells.Add(racerGridView[e.ColumnIndex, row]);
            else if (e.ColumnIndex == 10) for (int column = 7; column <= 9; column++) cells.Add(racerGridView[column, e.RowIndex]);
            else cells.Add(racerGridView[e.ColumnIndex, e.RowIndex]);
            // Disabled cells and cells in hidden columns are left as they are.
            cells.RemoveAll(c => c.Style == disableCellStyle || !c.OwningColumn.Visible);
            // A group is selected unless all of it already is.
            bool select = cells.Any(c => c.Style != selectCellStyle);
            // Example: with two of six lanes selected, clicking 全選択 selects all six; clicking
            // again clears all six.
            foreach (var cell in cells) cell.Style = select ? selectCellStyle : enableCellStyle;
            // The popularity page is rebuilt from all its data, while combination pages only have
            // their picks recounted.
            if (page is Page_人気順) page.Update(255);
            else Recalculation();
            // Cells restyled in code are repainted (Mono's grid does not on its own).
            Invalidate(true);
        }

        public void 組番投票初期化(out DataGridViewCellStyle redCellStyle, out CheckBox checkBox_差分, out DataGridView racerGridView, out DataGridView oddsDataGrid_3, out DataGridView oddsDataGrid_2)
        {
            racerGridView = RacerGrid();
            // The two odds grids are built together once and reused by every combination page.
            if (this.oddsDataGrid_3 == null)
            {
                // 18 columns make six groups of three, one per first-place lane, with 20 rows
                // each; the two-place grid has six groups of two and five rows.
                this.oddsDataGrid_3 = NewGrid(18, 20, 36);
                this.oddsDataGrid_2 = NewGrid(12, 5, 50);
                for (int i = 0; i < 6; i++)
                {
                    this.oddsDataGrid_3.Columns[3 * i].HeaderText = $"{i + 1}";
                    this.oddsDataGrid_3.Columns[3 * i + 2].Width = 54;
                    this.oddsDataGrid_2.Columns[2 * i].HeaderText = $"{i + 1}";
                }
                // NewGrid sized it for 36-pixel columns, so the width is redone with each group's
                // wider third column: 3 + 6 × 126 = 759.
                this.oddsDataGrid_3.Width = 3 + 6 * (36 + 36 + 54);
                this.oddsDataGrid_3.CellClick += OddsGridClick;
                this.oddsDataGrid_2.CellClick += OddsGridClick;
            }
            redCellStyle = this.redCellStyle;
            checkBox_差分 = this.checkBox_差分;
            oddsDataGrid_3 = this.oddsDataGrid_3;
            oddsDataGrid_2 = this.oddsDataGrid_2;
        }

        void OddsGridClick(object sender, DataGridViewCellEventArgs e)
        {
            var grid = (DataGridView)sender;
            // Ignores headers and works only while a combination page is shown.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || !(page is Page_組番投票 voting)) return;
            if (grid[e.ColumnIndex, e.RowIndex].Style == disableCellStyle) return;
            // The page toggles the cell and reports whether anything is still picked, which
            // decides whether 候補へ is enabled.
            投票許可(voting.oddsDataGrid_CellContentClick(e.RowIndex, e.ColumnIndex, grid));
            grid.Invalidate();
        }

        public void 人気順初期化(out DataGridView racerGridView, out DataGridView popularityGridView, out DataGridViewCellStyle orderCellStyle, out DataGridViewCellStyle oddsCellStyle, out DataGridViewCellStyle redOddsCellStyle)
        {
            racerGridView = RacerGrid();
            if (this.popularityGridView == null)
            {
                // 12 columns make four groups of 人気, 組番 and オッズ, so the grid shows 80 entries.
                this.popularityGridView = NewGrid(12, 20, 50);
                for (int i = 0; i < 12; i += 3)
                {
                    this.popularityGridView.Columns[i].HeaderText = "人気";
                    this.popularityGridView.Columns[i].Width = 36;
                    this.popularityGridView.Columns[i + 1].HeaderText = "組番";
                    this.popularityGridView.Columns[i + 2].HeaderText = "オッズ";
                }
                // Starts 6 pixels below the sixth lane row of the racer grid: top + 2 + 23 + 21 ×
                // 6 + 6.
                this.popularityGridView.Location = new Point(12, racerGridView.Top + 2 + racerGridView.ColumnHeadersHeight + racerGridView.RowTemplate.Height * 6 + 6);
                this.popularityGridView.CellClick += PopularityGridClick;
            }
            popularityGridView = this.popularityGridView;
            orderCellStyle = this.orderCellStyle;
            oddsCellStyle = this.oddsCellStyle;
            redOddsCellStyle = this.redOddsCellStyle;
        }

        void PopularityGridClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // Integer division finds the group's first column, e.g. column 7 → 6, so the click
            // works on any cell of an entry.
            int column = e.ColumnIndex / 3 * 3;
            var combination = popularityGridView[column + 1, e.RowIndex];
            var odds = popularityGridView[column + 2, e.RowIndex];
            // Empty entries cannot be picked.
            if (combination.Value == null) return;
            bool selected = combination.Style == selectCellStyle;
            // The odds cell must hold a boxed double; 1000 or more shows in red.
            bool red = 1000.0 <= (double)odds.Value;
            combination.Style = selected ? enableCellStyle : selectCellStyle;
            // The combination and its odds are toggled together, and the odds cell keeps its red
            // text either way.
            odds.Style = selected ? (red ? redOddsCellStyle : oddsCellStyle) : (red ? redSelectCellStyle : selectCellStyle);
            // 候補へ stays enabled while any cell of the grid is picked.
            投票許可(popularityGridView.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>()).Any(c => c.Style == selectCellStyle));
            popularityGridView.Invalidate();
        }

        /// <summary>
        /// Enables handing the picked combinations to the candidates.
        /// </summary>
        public void 投票許可(bool enable, int count = 0)
        {
            button_候補.Enabled = enable;
        }

        /// <summary>
        /// Shows or hides the candidates and the voting controls.
        /// </summary>
        public void 投票不可(bool visible)
        {
            // Despite the name, true shows the controls and false hides them.
            foreach (var control in voteControls) control.Visible = visible;
        }

        void 投票可否()
        {
            button_投票.Enabled = 0 < candidateGridView.RowCount;
            // Example: three rows with amounts 1, 2 and 5 show "3点 800円".
            label_候補.Text = $"{candidateGridView.RowCount}点 {candidateGridView.Rows.Cast<DataGridViewRow>().Sum(r => Convert.ToInt32(r.Cells[3].Value)) * 100}円";
        }

        /// <summary>
        /// Recounts the racers picked for each place and hands them to the voting page.
        /// </summary>
        public void Recalculation()
        {
            // Does nothing unless a combination page is shown and the racer grid exists.
            if (!(page is Page_組番投票 voting) || racerGridView == null) return;
            var sets = new HashSet<string>[3];
            for (int place = 0; place < 3; place++)
            {
                // Columns 7, 8 and 9 give the picked lanes for each place, as the strings "1" to
                // "6".
                sets[place] = new HashSet<string>(Enumerable.Range(0, 6).Where(row => racerGridView[7 + place, row].Style == selectCellStyle).Select(row => (row + 1).ToString()));
            }
            // A box vote uses the first-place picks for all three places, as one shared set.
            if (votemethod == VoteMethod.ボックス投票) sets[1] = sets[2] = sets[0];
            voting.Recalculation(sets);
        }

        /// <summary>
        /// Marks the prediction's combinations on the voting page.
        /// </summary>
        public void COM予想(List<string> focus)
        {
            if (!(page is Page_組番投票 voting)) return;
            foreach (var item in focus) voting.COM予想_ON(item);
            // Whichever odds grid is visible is taken to be the one in use, the three-place grid
            // first.
            var grid = oddsDataGrid_3.Visible ? oddsDataGrid_3 : oddsDataGrid_2;
            // Both gold styles count as picked, so red odds cells are included.
            投票許可(grid.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>()).Any(c => c.Style == selectCellStyle || c.Style == redSelectCellStyle));
        }

        /// <summary>
        /// With odds: shows them, in red from 1000, keeping the cell's selection. Without: picks
        /// the cell, or drops it when it is picked.
        /// </summary>
        public void RedOrDefault(DataGridViewCell cell, object odds = null)
        {
            // Picked means either gold style, red or not.
            bool selected = cell.Style == selectCellStyle || cell.Style == redSelectCellStyle;
            // A disabled cell only has its value replaced; with no odds it keeps its disabled
            // style.
            if (odds != null || cell.Style == disableCellStyle)
            {
                cell.Value = odds;
                if (odds == null) return;
                bool red = 1000.0 <= (double)odds;
                // Example: 1250.5 odds in a picked cell give redSelectCellStyle; 8.3 in an
                // unpicked cell give defaultCellStyle.
                cell.Style = selected ? (red ? redSelectCellStyle : selectCellStyle) : (red ? redCellStyle : defaultCellStyle);
                return;
            }
            // Without new odds the cell is toggled, keeping red text when its present value is
            // 1000 or more.
            bool redCell = cell.Value != null && 1000.0 <= (double)cell.Value;
            if (selected) cell.Style = redCell ? redCellStyle : defaultCellStyle;
            else if (cell.Value != null || 予約投票) cell.Style = redCell ? redSelectCellStyle : selectCellStyle;
        }

        /// <summary>
        /// Places a page's grid over the candidates.
        /// </summary>
        public void OverDataGridView(DataGridView grid)
        {
            // Takes the candidate list's place and size, and BringToFront puts it on top.
            grid.Location = candidateGridView.Location;
            grid.Size = candidateGridView.Size;
            if (!Controls.Contains(grid)) Controls.Add(grid);
            grid.BringToFront();
        }

        /// <summary>
        /// Turns the candidates into one vote and hands it to the kernel.
        /// </summary>
        void 投票()
        {
            var tickets = new List<舟券>();
            foreach (DataGridViewRow row in candidateGridView.Rows)
            {
                // Column 0 may hold a Kachishiki value or text, which BoatDef.ToKachishiki
                // converts.
                var kind = row.Cells[0].Value is Kachishiki k ? k : BoatDef.ToKachishiki(Convert.ToString(row.Cells[0].Value));
                // Column 3 holds the amount in hundreds of yen, as entered.
                tickets.Add(new 舟券(kind, (string)row.Cells[1].Value, Convert.ToInt32(row.Cells[3].Value)));
            }
            // An empty list registers nothing and leaves the form as it is.
            if (tickets.Count == 0) return;
            var config = Config.GetInstance();
            // The test flag comes from the radio buttons, and the lower and upper limits from
            // Config.
            var vote = new 投票(race, new 投票属性(radioButton_テスト.Checked), tickets, 0, null, config.lowerLimit, config.upperLimit);
            レース情報.GetInstance().AddCandidate(new List<投票> { vote });
            AppUtil.Put(AppUtil.information, $"{(radioButton_テスト.Checked ? "テスト" : "実投票")} {race.レースコード} {tickets.Count}件 登録");
            // Once registered, the candidates are cleared and the count, total and vote button
            // reset.
            candidateGridView.Rows.Clear();
            投票可否();
            // Tells the main window, if there is one, that a vote was added.
            form_メイン?.PostMessage(9002, 0, 0);
        }
    }

    /// <summary>
    /// Shows a script vote and edits its argument.
    /// </summary>
    public class Form_引数 : Form
    {
        readonly TextBox textBox = new TextBox();

        /// <summary>
        /// Dialog for one script vote, showing the race and function name and holding the argument
        /// for editing.
        /// </summary>
        public Form_引数(投票 vote)
        {
            Text = "引数";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(360, 110);
            Controls.Add(new Label { Text = $"{vote.race.開催場} {vote.race.レース番号}R スクリプト:{vote.funcname}", Location = new Point(12, 12), AutoSize = true });
            textBox.Text = vote.argument;
            textBox.Location = new Point(12, 40);
            textBox.Width = 336;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 74) };
            var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(273, 74) };
            Controls.AddRange(new Control[] { textBox, ok, cancel });
            // Enter presses OK and Escape presses キャンセル, each closing with its DialogResult.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Returns the text as edited, whichever button closed the dialog, so the caller checks the
        /// result first.
        /// </summary>
        public string GetArgument() => textBox.Text;
    }
}
