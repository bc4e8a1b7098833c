/*
 * The main window shows the race list, the voting candidates, the licence table and the text-vote
 * box, and reacts to messages posted by itself, the kernel and other windows. Changes to the grids
 * and status labels go through OnMessage, so other code posts a message instead of touching the
 * controls. Once the handle exists, the window posts itself the first refresh of each area.
 * Double-clicking a race opens its race window, or brings it forward. The text-vote box parses
 * votes through the kernel and adds them as candidates.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using Custom;

namespace boatrace
{
    /// <summary>
    /// The main window: the day's races, the votes, the text vote, the betting site's and the
    /// licence's state. Closing it ends the program.
    /// </summary>
    public class Form_メイン : MessageForm
    {
        /// <summary>
        /// This is set in the constructor and cleared on close, so other code reaches the window
        /// through Instance, which is null while none is open.
        /// </summary>
        public static Form_メイン Instance { get; private set; }

        public enum MSG
        {
            TELEBOAT = 9100,
            INPUT_DEPOSITING_START,
            INPUT_DEPOSITING_END,
            UPDATE_VOTING_STAND_BY_LIST,
            MODE_CHANGED,
            UPDATE_BET_TABBING,
            NOCODE_SCRIPT_START,
            UPDATE_SCRIPT_DETAIL,
        }

        /// <summary>The licence option that marks a user's script.</summary>
        public const string SCRIPT = "SCRIPT";

        /// <summary>Posted by the kernel and the race windows when the votes changed.</summary>
        const int VOTES_CHANGED = 9002;
        const int RESCHEDULED = 9003;
        const int LIMIT_AMOUNT = 9004;

        readonly DataGridView dataGridView_レース = new DataGridView();
        readonly DataGridView dataGridView_投票 = new DataGridView();
        readonly DataGridView dataGridView_ライセンス = new DataGridView();
        readonly TextBox textBox_投票 = new TextBox();
        readonly Button button_投票登録 = new Button();
        readonly Label label_メッセージ = new Label();
        readonly Button button_全削除 = new Button();
        readonly ComboBox comboBox_状態 = new ComboBox();
        readonly Button button_状態で削除 = new Button();
        readonly ToolStripStatusLabel toolStripStatusLabel_投票サイト = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel toolStripStatusLabel_限度額 = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel toolStripStatusLabel_入金 = new ToolStripStatusLabel();
        readonly ToolStripStatusLabel toolStripStatusLabel_モード = new ToolStripStatusLabel();
        readonly Label label_スクリプト = new Label();
        /// <summary>
        /// The licence notice is shown on the first UPDATE_BET_TABBING only; later ones just refill
        /// the licence table.
        /// </summary>
        bool licenseJudged = false;

        public Form_メイン()
        {
            Text = "ボートレース";
            Size = new Size(1200, 800);

            var menu = new MenuStrip();
            menu.Items.Add(new ToolStripMenuItem("ノーコードスクリプト", null, (s, e) => { Form_NoCodeScript.GetInstance().Show(); Form_NoCodeScript.GetInstance().Activate(); }));

            var status = new StatusStrip();
            status.Items.AddRange(new ToolStripItem[] { toolStripStatusLabel_モード, toolStripStatusLabel_投票サイト, toolStripStatusLabel_限度額, toolStripStatusLabel_入金 });

            Grid(dataGridView_レース, "時刻", "場", "R", "1号艇", "2号艇", "3号艇", "4号艇", "5号艇", "6号艇");
            // Inserting 投票 at 0 shifts the named columns so that 時刻 lands at USR_VAR.時刻, and the
            // check column goes in at USR_VAR.STATUS. The two hidden columns added after it are
            // USR_VAR.RACES and USR_VAR.抜かれかた.
            dataGridView_レース.Columns.Insert(0, new DataGridViewTextBoxColumn { Name = "投票", Width = 20 });
            dataGridView_レース.Columns.Insert((int)USR_VAR.STATUS, new DataGridViewCheckBoxColumn { Name = "注目", Width = 40 });
            dataGridView_レース.Columns.Add(new DataGridViewTextBoxColumn { Name = "race", Visible = false });
            dataGridView_レース.Columns.Add(new DataGridViewTextBoxColumn { Name = "締切", Visible = false });
            dataGridView_レース.CellDoubleClick += (s, e) =>
            {
                // The header row has index -1, so double-clicking it opens nothing. The hidden
                // RACES cell holds the race object.
                if (0 <= e.RowIndex) BootForm_レース((レース)dataGridView_レース.Rows[e.RowIndex].Cells[(int)USR_VAR.RACES].Value);
            };

            Grid(dataGridView_投票, "状態", "レース", "買い目", "金額", "払戻", "コメント");
            Grid(dataGridView_ライセンス, "ライセンス", "状態", "期限");
            dataGridView_ライセンス.Dock = DockStyle.Fill;

            textBox_投票.Multiline = true;
            textBox_投票.ScrollBars = ScrollBars.Vertical;
            textBox_投票.Dock = DockStyle.Fill;
            button_投票登録.Text = "投票登録";
            button_投票登録.Click += (s, e) => 文字投票();
            button_全削除.Text = "全削除";
            button_全削除.Click += (s, e) => { レース情報.GetInstance().DeleteVotingCandidate(); 投票一覧(); };
            comboBox_状態.DropDownStyle = ComboBoxStyle.DropDownList;
            // 削除 is left out of the choices, so the state-delete button never targets it.
            comboBox_状態.Items.AddRange(Enum.GetValues(typeof(投票.Status)).Cast<object>().Where(x => (投票.Status)x != 投票.Status.削除).ToArray());
            comboBox_状態.SelectedIndex = 0;
            button_状態で削除.Text = "状態で削除";
            button_状態で削除.Click += (s, e) => { レース情報.GetInstance().DeleteVotingCandidate((投票.Status)comboBox_状態.SelectedItem); 投票一覧(); };
            label_メッセージ.AutoSize = true;
            label_メッセージ.ForeColor = Color.DarkRed;
            label_スクリプト.AutoSize = true;

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { button_投票登録, button_全削除, comboBox_状態, button_状態で削除, label_メッセージ });
            var textPanel = new Panel { Dock = DockStyle.Bottom, Height = 150 };
            textPanel.Controls.Add(textBox_投票);
            textPanel.Controls.Add(buttons);

            var right = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            right.Panel1.Controls.Add(dataGridView_投票);
            right.Panel2.Controls.Add(dataGridView_ライセンス);
            right.Panel2.Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Controls = { new Label { Text = "スクリプト:", AutoSize = true }, label_スクリプト } });
            right.Panel2.Controls.Add(textPanel);

            var split = new SplitContainer { Dock = DockStyle.Fill };
            // Splitter distances are set on Load, when the client size is known. The race list
            // gets 11/20 of the width in integer arithmetic; for example, a 1184-pixel client area
            // gives 13024 / 20 = 651 pixels.
            Load += (s, e) => { split.SplitterDistance = ClientSize.Width * 11 / 20; right.SplitterDistance = right.Height / 2; };
            split.Panel1.Controls.Add(dataGridView_レース);
            split.Panel2.Controls.Add(right);

            Controls.Add(split);
            Controls.Add(status);
            Controls.Add(menu);
            MainMenuStrip = menu;

            Instance = this;
            // The race class calls this to post RESCHEDULED, so a schedule change from any thread
            // becomes a message here.
            レース.SendRescheduled = PostRescheduled;
            FormClosed += (s, e) => { if (Instance == this) Instance = null; };
            HandleCreated += (s, e) =>
            {
                // The first refreshes wait for the handle, because messages can only be posted to
                // a window that has one. The bet-tabbing refresh is posted only when the kernel
                // has a userhandler.
                PostRescheduled();
                PostMessage((int)MSG.MODE_CHANGED, 0, 0);
                PostMessage((int)MSG.UPDATE_VOTING_STAND_BY_LIST, 0, 0);
                PostMessage((int)MSG.TELEBOAT, 0, 0);
                PostLimitAmount();
                PostMessage((int)MSG.UPDATE_SCRIPT_DETAIL, 0, 0);
                if (レース情報.GetInstance().userhandler != null) PostMessage((int)MSG.UPDATE_BET_TABBING, 0, 0);
            };
        }

        static void Grid(DataGridView grid, params string[] columns)
        {
            ControlUtil.DefaultSetting(grid);
            grid.Dock = DockStyle.Fill;
            grid.ReadOnly = true;
            grid.ShowCellToolTips = true;
            foreach (var column in columns) grid.Columns.Add(column, column);
        }

        protected override void OnMessage(int msg, int wParam, int lParam)
        {
            var kernel = レース情報.GetInstance();
            switch (msg)
            {
                case RESCHEDULED:
                    // The kernel refills the rows, and they are then sorted ascending on the 抜かれかた
                    // column, which the grid keeps hidden.
                    kernel.レースリスト(dataGridView_レース.Rows);
                    dataGridView_レース.Sort(dataGridView_レース.Columns[(int)USR_VAR.抜かれかた], System.ComponentModel.ListSortDirection.Ascending);
                    // Deadlines moved, so do the times of the waiting votes.
                    kernel.RecalcVoteTime();
                    break;
                case LIMIT_AMOUNT:
                    toolStripStatusLabel_限度額.Text = $"限度額 {kernel.currentBetLimitAmount} 購入可能 {kernel.purchasableBetCount}";
                    break;
                case (int)MSG.UPDATE_VOTING_STAND_BY_LIST:
                    // Votes read back from the day's file get their vote times here.
                    kernel.RecalcVoteTime();
                    投票一覧();
                    break;
                case VOTES_CHANGED:
                    投票一覧();
                    break;
                case (int)MSG.TELEBOAT:
                    var teleboat = TELEBOAT.GetInstance();
                    // A manager count of zero reads as not connected; any other count is shown as
                    // the number connected.
                    toolStripStatusLabel_投票サイト.Text = teleboat.manager.Count == 0 ? "投票サイト 未接続" : $"投票サイト 接続 {teleboat.manager.Count}";
                    break;
                case (int)MSG.INPUT_DEPOSITING_START:
                    toolStripStatusLabel_入金.Text = "入金中";
                    break;
                case (int)MSG.INPUT_DEPOSITING_END:
                    // A null 入金結果 shows as completed; otherwise the kernel's text is shown.
                    toolStripStatusLabel_入金.Text = kernel.入金結果 ?? "入金完了";
                    break;
                case (int)MSG.MODE_CHANGED:
                    toolStripStatusLabel_モード.Text = BrivoNia.isAuthOK ? "実投票モード" : "テスト投票モード";
                    break;
                case (int)MSG.UPDATE_BET_TABBING:
                    dataGridView_ライセンス.Rows.Clear();
                    LicenseJudge.ShowLicense(dataGridView_ライセンス);
                    if (!licenseJudged)
                    {
                        // The flag is set before ライセンス通知 runs. A message box pumps messages while
                        // it is open, so a second UPDATE_BET_TABBING arriving during a dialog does
                        // not notify again.
                        licenseJudged = true;
                        ライセンス通知();
                    }
                    break;
                case (int)MSG.NOCODE_SCRIPT_START:
                    Form_NoCodeScript.GetInstance().Prepare();
                    break;
                case (int)MSG.UPDATE_SCRIPT_DETAIL:
                    // The label lists every name from Script.スクリプト一覧, separated by spaces. The
                    // no-code window posts this message after its scripts change.
                    label_スクリプト.Text = string.Join(" ", Script.スクリプト一覧());
                    break;
            }
        }

        void ライセンス通知()
        {
            LicenseJudge.Judge(out bool toBrowser, out bool toDialogAfter, out bool toDialogBefore,
                out bool toAddonBrowser, out bool toAddonDialogAfter, out bool toAddonDialogBefore);
            // The licenseServer address is opened through the shell when either the program's or
            // an add-on's licence calls for it. A failure to open it is only logged.
            if (toBrowser || toAddonBrowser)
            {
                try
                {
                    Process.Start(Config.GetInstance().licenseServer);
                }
                catch (Exception e)
                {
                    AppUtil.Put(AppUtil.caution, $"{Config.GetInstance().licenseServer} {e.Message}");
                }
            }
            // Each dialog is modal and shown in turn, so up to four can follow one another.
            if (toDialogAfter) MessageBox.Show(this, "ライセンスの期限が切れています。", Text);
            if (toDialogBefore) MessageBox.Show(this, "ライセンスの期限が近づいています。", Text);
            if (toAddonDialogAfter) MessageBox.Show(this, "アドオンのライセンスの期限が切れています。", Text);
            if (toAddonDialogBefore) MessageBox.Show(this, "アドオンのライセンスの期限が近づいています。", Text);
        }

        /// <summary>
        /// Lists the votes, and has the race windows rebuild theirs (bit 0x10).
        /// </summary>
        void 投票一覧()
        {
            レース情報.GetInstance().Deploy(Form_レース.UPDATE, 0x10);
            dataGridView_投票.Rows.Clear();
            // The list is cleared and refilled in full, ordered by vote time.
            foreach (var v in レース情報.GetInstance().GetVotingCandidate(null).Values.OrderBy(v => v.voteTime))
            {
                // A candidate made by a script shows the script name; otherwise each ticket shows
                // its kachishiki and kumiban.
                string tickets = string.IsNullOrEmpty(v.funcname)
                    ? string.Join(" ", v.tickets.Select(t => $"{t.kachishiki} {t.kumiban}"))
                    : $"スクリプト:{v.funcname}";
                // The amount is multiplied by 100 for display, so an amount of 3 shows as 300.
                int row = dataGridView_投票.Rows.Add(v.status, $"{v.race.開催場} {v.race.レース番号}R {v.race.締切予定時刻:HH:mm}", tickets, v.amount * 100, v.refund, v.comment);
                dataGridView_投票.Rows[row].Cells[5].ToolTipText = v.toolTip;
            }
        }

        /// <summary>
        /// Adds the votes the text gives; on a syntax error shows why and selects where.
        /// </summary>
        void 文字投票()
        {
            var kernel = レース情報.GetInstance();
            // ParseVote returns a negative length on success. Otherwise it returns the length of
            // the faulty text, together with its line, column and a message.
            int length = kernel.ParseVote(true, textBox_投票.Text, out var votes, out int lineNo, out _, out int columnNo, out string message);
            if (length < 0)
            {
                kernel.AddCandidate(votes);
                label_メッセージ.Text = $"{votes.Count}件登録";
                投票一覧();
                return;
            }
            label_メッセージ.Text = message;
            // A line number past the end of the text selects nothing, but the box still gets the
            // focus.
            if (lineNo < textBox_投票.Lines.Length)
            {
                string line = textBox_投票.Lines[lineNo];
                // The column is counted after the line's leading blanks, so they are added back.
                // For example, for "  1-2-3 x" with column 6, the selection starts at the line's
                // first index + 2 + 6.
                textBox_投票.Select(textBox_投票.GetFirstCharIndexFromLine(lineNo) + line.Length - line.TrimStart().Length + columnNo, length);
            }
            textBox_投票.Focus();
        }

        public bool BootForm_レース(レース race)
        {
            if (race == null) return false;
            // Each race has at most one window: an open one is brought forward, and closing it
            // clears race.form, so the next double-click makes a new one.
            if (race.form != null)
            {
                race.form.Activate();
                return true;
            }
            var form = new Form_レース(race, this);
            race.form = form;
            form.FormClosed += (s, e) => race.form = null;
            form.Show();
            return true;
        }

        public void PostRescheduled() => PostMessage(RESCHEDULED, 0, 0);

        public void PostLimitAmount() => PostMessage(LIMIT_AMOUNT, 0, 0);

        /// <summary>
        /// System sounds for a failed and a successful vote.
        /// </summary>
        public void 投票失敗時_再生() => SystemSounds.Hand.Play();

        public void 投票成立時_再生() => SystemSounds.Asterisk.Play();
    }
}
