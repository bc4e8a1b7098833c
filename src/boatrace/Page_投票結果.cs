/*
 * Shows the bets placed for one race and, once results exist, the race outcome, using six grids on
 * the parent race form. The base page's dataGridView lists one row per bet; choosing a row refills
 * dataGridView_投票 with that bet's tickets, and Update then fills in their odds and payouts. The
 * four result grids (finishing order, payouts, weather, refunds) stay hidden until the race has
 * data for them, and are then filled once. UpdateStatus keeps the bet rows in step with the
 * candidates held by レース情報, and Reconsider re-sorts those rows and restores the selection. The
 * ontheway flag makes CurrentCellChanged ignore the current-cell moves that the code itself
 * causes.
 */
using Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static boatrace.BoatDef;

/**
 * 投票の状況の表示テーブル
 * 払戻の表示テーブル群
 */
namespace boatrace
{
	/// <summary>
	/// A page that owns five extra grids on the parent form, plus the base page's dataGridView. The
	/// constructor adds the grids to the parent, and Dispose removes them again.
	/// </summary>
	public class Page_投票結果 : Page
	{
		/// <summary>
		/// Ticket detail grid with seven columns. Column 5 is hidden and empty. Column 6 is hidden
		/// and holds the 舟券 object, which Update and CurrentCellChanged read back.
		/// </summary>
		private DataGridView dataGridView_投票;
		/// <summary>
		/// The result grids are hidden by Init. Update makes each one visible and fills it only
		/// when its race data exists and it is not visible yet, so each is filled at most once
		/// between two Init calls.
		/// </summary>
		private DataGridView dataGridView_着順;
		private DataGridView dataGridView_払戻;
		private DataGridView dataGridView_気象;
		private DataGridView dataGridView_返還;
		/// <summary>
		/// These constants are the column names given to AppUtil.AddColumns. They are also the keys
		/// used to look up cells by name in the bet grid.
		/// </summary>
		private const string 結果_ステータス = "_ステータス";
		private const string 結果_投票額 = "_投票額";
		private const string 結果_払戻額 = "_払戻額";
		private const string 結果_種別 = "_種別";
		private const string 結果_適用 = "_適用";
		private const string 結果_削除 = "_削除";
		/// <summary>
		/// Holds the vote time. Reconsider sorts on this hidden column.
		/// </summary>
		private const string 結果_OBJ_仮投票時刻 = "_OBJ_仮投票時刻";
		/// <summary>
		/// Holds the 投票 object for the row. Every handler gets the bet's id and status from this
		/// column.
		/// </summary>
		private const string 結果_OBJ_投票 = "_OBJ_チケット";
		/// <summary>
		/// While true, CurrentCellChanged returns at once, so the cell moves caused by adding,
		/// clearing or removing rows do not rebuild the ticket grid.
		/// </summary>
		private bool ontheway = false;
		public Page_投票結果(Form_レース parent) : base(parent)
		{
			float emSize = Config.GetInstance().emSize;
			dataGridView_投票 = new DataGridView();
			dataGridView_着順 = new DataGridView();
			dataGridView_払戻 = new DataGridView();
			dataGridView_気象 = new DataGridView();
			dataGridView_返還 = new DataGridView();

			((System.ComponentModel.ISupportInitialize)(dataGridView)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_投票)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_着順)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_払戻)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_気象)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_返還)).BeginInit();
			// The grids are configured and added inside BeginInit/SuspendLayout. They are closed
			// in reverse order, and layout resumes with ResumeLayout(false), which does not force
			// an immediate layout pass.
			parent.SuspendLayout();
			// 
			// dataGridView_投票
			// 
			ControlUtil.DefaultSetting(dataGridView_投票);
			this.dataGridView_投票.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.dataGridView_投票.Columns.AddRange(
				new DataGridViewColumn[]
				{
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn()
				}
			);
			// The 21-pixel row height also feeds the grid height sums below and in Update.
			dataGridView_投票.RowTemplate.Height = 21;
			this.dataGridView_投票.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			// CellPainting draws the オッズ and 購入金額 cells itself. That is why the style loop leaves
			// those two columns alone.
			this.dataGridView_投票.CellPainting += new DataGridViewCellPaintingEventHandler(this.CellPainting);
			// Any selection in the ticket grid is dropped at once, so it never shows a selected
			// row.
			this.dataGridView_投票.SelectionChanged += new EventHandler(this.SelectionCleaner);
			//
			this.dataGridView_投票.Columns[0].HeaderText = "勝式";
			this.dataGridView_投票.Columns[0].Width = 57;
			this.dataGridView_投票.Columns[1].HeaderText = "組番";
			this.dataGridView_投票.Columns[1].Width = 94;
			this.dataGridView_投票.Columns[2].HeaderText = "オッズ";
			this.dataGridView_投票.Columns[2].Width = 64;
			this.dataGridView_投票.Columns[3].HeaderText = "購入金額";
			this.dataGridView_投票.Columns[3].Width = 79;
			this.dataGridView_投票.Columns[4].HeaderText = "払戻金額";
			this.dataGridView_投票.Columns[4].Width = 79;
			this.dataGridView_投票.Columns[5].HeaderText = "";
			this.dataGridView_投票.Columns[5].Width = 40;
			this.dataGridView_投票.Columns[5].Visible = false;
			this.dataGridView_投票.Columns[6].HeaderText = "チケット";
			this.dataGridView_投票.Columns[6].Width = this.dataGridView_投票.Columns[6].MinimumWidth;
			this.dataGridView_投票.Columns[6].Visible = false;

			Font gridFont = this.dataGridView_投票.Font;
			gridFont = new Font(gridFont.FontFamily, emSize, gridFont.Style, gridFont.Unit, gridFont.GdiCharSet);
			DataGridViewCellStyle cellStyle;
			// Hidden columns are skipped, so columns 5 and 6 keep their default style and are not
			// set read-only here.
			for (int i = 0; i < this.dataGridView_投票.ColumnCount; i++)
			{
				if (!this.dataGridView_投票.Columns[i].Visible)
				{
					continue;
				}
				this.dataGridView_投票.Columns[i].ReadOnly = true;
				cellStyle = new DataGridViewCellStyle();
				this.dataGridView_投票.Columns[i].DefaultCellStyle = cellStyle;
				cellStyle.Font = gridFont;
				switch (this.dataGridView_投票.Columns[i].HeaderText)
				{
					case "購入金額":
					case "オッズ":
						// ここは、CellPainting でマニュアル実装で値を入れるので、このままで。
						break;
					case "払戻金額":
						cellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
						cellStyle.Padding = new Padding(0, 0, 10, 0);
						break;
					case "":
						cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
						this.dataGridView_投票.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
						break;
					default:
						cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
						break;
				}
			}

			// 
			// dataGridView
			// 
			ControlUtil.DefaultSetting(dataGridView);
			this.dataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			// The bet grid sits at the parent's subGridTop. The four result grids are positioned
			// from its final size.
			this.dataGridView.Location = new Point(12, parent.subGridTop);
			this.dataGridView.RowTemplate.Height = 21;
			this.dataGridView.CellContentClick += new DataGridViewCellEventHandler(this.CellContentClick);
			this.dataGridView.CurrentCellChanged += new EventHandler(this.CurrentCellChanged);
			this.dataGridView.CellDoubleClick += new DataGridViewCellEventHandler(this.dataGridView_CellDoubleClick);

			// The 削除 entry passes "Button" and every other entry passes null. CellContentClick
			// finds the delete action by this column's name.
			Custom.AppUtil.AddColumns(
				this.dataGridView,
				new KeyValuePair<string, object>(結果_ステータス, null),
				new KeyValuePair<string, object>(結果_投票額, null),
				new KeyValuePair<string, object>(結果_払戻額, null),
				new KeyValuePair<string, object>(結果_種別, null),
				new KeyValuePair<string, object>(結果_適用, null),
				new KeyValuePair<string, object>(結果_削除, "Button"),
				new KeyValuePair<string, object>(結果_OBJ_仮投票時刻, null),
				new KeyValuePair<string, object>(結果_OBJ_投票, null)
			);
			// The width starts at 20, and each column with a nonzero width adds to it:
			// 20+120+120+100+50+130+40 gives 580. Entries with width 0 are hidden and add nothing.
			int width = 20;
			gridFont = this.dataGridView.Font;
			gridFont = new Font(gridFont.FontFamily, emSize, gridFont.Style, gridFont.Unit, gridFont.GdiCharSet);
			foreach (KeyValuePair<string, int> info in new KeyValuePair<string, int>[]
			{
				new KeyValuePair<string, int>(結果_ステータス, 120),
				new KeyValuePair<string, int>(結果_投票額, 120),
				new KeyValuePair<string, int>(結果_払戻額, 100),
				new KeyValuePair<string, int>(結果_種別, 50),
				new KeyValuePair<string, int>(結果_適用, 130),
				new KeyValuePair<string, int>(結果_削除, 40),
				new KeyValuePair<string, int>(結果_OBJ_仮投票時刻, 0),
				new KeyValuePair<string, int>(結果_OBJ_投票, 0)
			})
			{
				DataGridViewColumn col = this.dataGridView.Columns[info.Key];
				if (info.Value == 0)
				{
					col.Visible = false;
					continue;
				}
				// The assignment sets the column width and also returns that value, which is added
				// to the running width.
				width += col.Width = info.Value;
				col.ReadOnly = true;
				col.SortMode = DataGridViewColumnSortMode.NotSortable;
				cellStyle = new DataGridViewCellStyle();
				col.DefaultCellStyle = cellStyle;
				// The 削除 column uses a fixed 9-point font. Every other visible column uses the
				// configured emSize.
				cellStyle.Font = col.Name != 結果_削除 ? gridFont : new Font(gridFont.FontFamily, 9f, gridFont.Style, gridFont.Unit, gridFont.GdiCharSet);
				cellStyle.Alignment = col.Name == 結果_適用 ? DataGridViewContentAlignment.MiddleLeft: DataGridViewContentAlignment.MiddleCenter;
			}
			// The height fits the header plus eight rows of 21 pixels and a 2-pixel margin, so
			// more than eight bets need scrolling.
			this.dataGridView.Size = new Size(width, this.dataGridView.ColumnHeadersHeight + this.dataGridView.RowTemplate.Height * 8 + 2);
			// 下のグリッドとのサイズ調整に使うのでコントロール追加前に動かす
			parent.Controls.Add(this.dataGridView_投票);
			// dataGridView must already have its final size here, because every result grid below
			// takes its position or width from it.
			parent.Controls.Add(this.dataGridView);

			// 
			// dataGridView_着順
			// 
			ControlUtil.DefaultSetting(dataGridView_着順);
			this.dataGridView_着順.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.dataGridView_着順.Columns.AddRange(
				new DataGridViewColumn[]
				{
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn()
				}
			);
			// The finishing-order grid is placed 6 pixels under the bet grid. Its height of 151 is
			// replaced in Update once rows are added.
			this.dataGridView_着順.Location = new Point(12, dataGridView.Top + dataGridView.Height + 6);
			this.dataGridView_着順.RowTemplate.Height = 21;
			this.dataGridView_着順.Size = new Size(dataGridView.Width, 151);
			//
			this.dataGridView_着順.Columns[0].HeaderText = "着";
			this.dataGridView_着順.Columns[0].Width = 30;
			this.dataGridView_着順.Columns[1].HeaderText = "枠";
			this.dataGridView_着順.Columns[1].Width = 30;
			this.dataGridView_着順.Columns[2].HeaderText = "登録番号";
			this.dataGridView_着順.Columns[2].Width = 70;
			this.dataGridView_着順.Columns[3].HeaderText = "選手名";
			this.dataGridView_着順.Columns[3].Width = 120;
			this.dataGridView_着順.Columns[4].HeaderText = "レースタイム";
			this.dataGridView_着順.Columns[4].Width = 120;
			this.dataGridView_着順.Columns[5].HeaderText = "";
			this.dataGridView_着順.Columns[5].Width = 5;
			this.dataGridView_着順.Columns[6].HeaderText = "スタート情報";
			this.dataGridView_着順.Columns[6].Width = 80;
			this.dataGridView_着順.Columns[7].HeaderText = "スタートタイム";
			// The widths use dataGridView.Width - 578, so any width beyond that base goes to this
			// last column. With the 580 computed above, the column gets 120+2 = 122.
			this.dataGridView_着順.Columns[7].Width = 120 + (dataGridView.Width - 578);

			// 
			// dataGridView_払戻
			// 
			ControlUtil.DefaultSetting(dataGridView_払戻);
			this.dataGridView_払戻.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.dataGridView_払戻.Columns.AddRange(
				new DataGridViewColumn[]
				{
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn()
				}
			);
			// The payout grid sits 6 pixels below the finishing-order grid, using that grid's
			// constructor height. Update later resizes the finishing-order grid but does not move
			// this grid.
			this.dataGridView_払戻.Location = new Point(dataGridView_着順.Left, dataGridView_着順.Top + dataGridView_着順.Height + 6);
			this.dataGridView_払戻.RowTemplate.Height = 21;
			this.dataGridView_払戻.Size = new Size(363, 235);
			//
			this.dataGridView_払戻.Columns[0].HeaderText = "勝式";
			this.dataGridView_払戻.Columns[0].Width = 80;
			this.dataGridView_払戻.Columns[1].HeaderText = "組番";
			// The 組番 and 払戻金 columns keep the default width.
			this.dataGridView_払戻.Columns[2].HeaderText = "払戻金";
			this.dataGridView_払戻.Columns[3].HeaderText = "人気";
			this.dataGridView_払戻.Columns[3].Width = 80;

			// 
			// dataGridView_気象
			// 
			ControlUtil.DefaultSetting(dataGridView_気象);
			this.dataGridView_気象.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.dataGridView_気象.Columns.AddRange(
				new DataGridViewColumn[]
				{
					new DataGridViewTextBoxColumn(),
					new DataGridViewTextBoxColumn()
				}
			);
			// The weather grid sits 7 pixels to the right of the payout grid, with its top level
			// with the payout grid. Its width is 208 plus the same extra width, so 210 with the
			// bet grid at 580.
			this.dataGridView_気象.Location = new Point(dataGridView_払戻.Left + dataGridView_払戻.Width + 7, dataGridView_着順.Top + dataGridView_着順.Height + 6);
			this.dataGridView_気象.RowTemplate.Height = 21;
			this.dataGridView_気象.Size = new Size(208 + (dataGridView.Width - 578), 235);
			//
			this.dataGridView_気象.Columns[0].HeaderText = "水面気象情報";
			this.dataGridView_気象.Columns[0].Width = 120;
			this.dataGridView_気象.Columns[1].HeaderText = "";
			this.dataGridView_気象.Columns[1].Width = 85 + (dataGridView.Width - 578);

			// 
			// dataGridView_返還
			// 
			ControlUtil.DefaultSetting(dataGridView_返還);
			this.dataGridView_返還.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.dataGridView_返還.Columns.AddRange(
				new DataGridViewColumn[]
				{
					new DataGridViewTextBoxColumn()
				}
			);
			// This position uses the weather grid's constructor height. Update moves the refund
			// grid again after the weather grid has been resized to fit its rows.
			this.dataGridView_返還.Location = new Point(dataGridView_気象.Left, dataGridView_気象.Top + dataGridView_気象.Height + 6);
			this.dataGridView_返還.RowTemplate.Height = 21;
			this.dataGridView_返還.Size = new Size(dataGridView_気象.Width, 235);
			//
			this.dataGridView_返還.Columns[0].HeaderText = "返還";
			this.dataGridView_返還.Columns[0].Width = 205 + (dataGridView.Width - 578);

			// The four result grids share one font and centred, read-only, non-sortable columns.
			// Each starts empty and hidden before it is added to the parent.
			foreach (DataGridView dgv in new DataGridView[] { dataGridView_着順, dataGridView_払戻, dataGridView_気象, dataGridView_返還 })
			{
				int max = dgv.ColumnCount;
				gridFont = dgv.Font;
				gridFont = new Font(gridFont.FontFamily, emSize, gridFont.Style, gridFont.Unit, gridFont.GdiCharSet);
				for (int i = 0; i < max; i++)
				{
					dgv.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
					cellStyle = new DataGridViewCellStyle();
					dgv.Columns[i].DefaultCellStyle = cellStyle;
					cellStyle.Font = gridFont;
					cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
					dgv.Columns[i].ReadOnly = true;
				}

				dgv.Rows.Clear();
				dgv.Visible = false;
				parent.Controls.Add(dgv);
			}

			((System.ComponentModel.ISupportInitialize)(dataGridView_返還)).EndInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_気象)).EndInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_払戻)).EndInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_着順)).EndInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView_投票)).EndInit();
			((System.ComponentModel.ISupportInitialize)(dataGridView)).EndInit();
			parent.ResumeLayout(false);

			// No cell is left current in the result grids, so nothing shows as selected before
			// Init runs.
			this.dataGridView_着順.CurrentCell = null;
			this.dataGridView_払戻.CurrentCell = null;
			this.dataGridView_気象.CurrentCell = null;
			this.dataGridView_返還.CurrentCell = null;
			// Init fills the grids from the race's current state before the page is shown.
			this.Init();

			parent.OverDataGridView(this.dataGridView_投票);
			parent.投票不可(false);
		}
		public override void Dispose()
		{
			// Removing the grids may move their current cell; the handlers ignore that from here on.
			this.ontheway = true;
			// Each grid is removed from the parent, disposed and set to null. The null checks mean
			// a second Dispose skips grids that are already gone.
			if (this.dataGridView_投票 != null)
			{
				parent.Controls.Remove(this.dataGridView_投票);
				this.dataGridView_投票.Dispose();
				this.dataGridView_投票 = null;
			}
			if (this.dataGridView_着順 != null)
			{
				parent.Controls.Remove(this.dataGridView_着順);
				this.dataGridView_着順.Dispose();
				this.dataGridView_着順 = null;
			}
			if (this.dataGridView_払戻 != null)
			{
				parent.Controls.Remove(this.dataGridView_払戻);
				this.dataGridView_払戻.Dispose();
				this.dataGridView_払戻 = null;
			}
			if (this.dataGridView_気象 != null)
			{
				parent.Controls.Remove(this.dataGridView_気象);
				this.dataGridView_気象.Dispose();
				this.dataGridView_気象 = null;
			}
			if (this.dataGridView_返還 != null)
			{
				parent.Controls.Remove(this.dataGridView_返還);
				this.dataGridView_返還.Dispose();
				this.dataGridView_返還 = null;
			}
			base.Dispose();
		}
		///<summary>仮投票状況に従い、DataGridView の表示を更新する</summary>
		protected void UpdateStatus()
		{
			Config config = Config.GetInstance();
			// Keyed by the 投票 id. A row stays in the bet grid only while its id is present in this
			// dictionary.
			Dictionary<int, 投票> dicVoting = レース情報.GetInstance().GetVotingCandidate(parent.race);
			// Collects the ids of rows that stay, so that the adding loop skips them and creates
			// no duplicate rows.
			List<int> forCompare = new List<int>();
			// Remembers whether the grid was empty before. If it was, the cell that becomes
			// current when rows are added is cleared again below.
			bool nullifyCurrentCell = this.dataGridView.RowCount == 0;
			// The loop walks backwards so that RemoveAt does not shift the indexes that are still
			// to be visited.
			for (int i = this.dataGridView.RowCount - 1; 0 <= i; i--)
			{
				int id = ((投票)this.dataGridView[結果_OBJ_投票, i].Value).id;
				if (dicVoting.ContainsKey(id))
				{
					forCompare.Add(id);
					continue;
				}
				this.dataGridView.Rows.RemoveAt(i);
			}
			// Adding rows can move the current cell. The flag keeps CurrentCellChanged from
			// rebuilding the ticket grid until every row is in.
			ontheway = true;
			foreach (KeyValuePair<int, 投票> pair in dicVoting)
			{
				if (!forCompare.Contains(pair.Key))
				{
					// Values follow the column order. Status and both amounts are left null here,
					// because the loop below fills every row, including this text for 適用.
					this.dataGridView.Rows.Add(new object[] { null, null, null
						, pair.Value.属性.isテスト ? "テスト" : "実投票"
						, pair.Value.funcname
						, "削除", pair.Value.voteTime, pair.Value });
				}
			}
			ontheway = false;

			if (nullifyCurrentCell)
			{
				this.dataGridView.CurrentCell = null;
			}
			int accTiming = config.accTiming;
			// Every row, new or old, is refreshed from its own 投票 object.
			for (int i = this.dataGridView.RowCount - 1; 0 <= i; i--)
			{
				投票 tkt = (投票)this.dataGridView[結果_OBJ_投票, i].Value;
				this.dataGridView[結果_ステータス, i].Value = tkt.status;
				this.dataGridView[結果_ステータス, i].ToolTipText = tkt.toolTip;
				switch (tkt.status)
				{
					// When the bet is not yet soon, the status shows "締切N秒前" with N from
					// config.accTiming. The amount is shown bare when soon. Otherwise it shows
					// "未定" when there are no tickets, or for example amount 5 as "500 配分予".
					case 投票.Status.処理待ち:
						if (!tkt.isSoon)
						{
							this.dataGridView[結果_ステータス, i].Value = string.Format("締切{0}秒前", accTiming);
						}
						this.dataGridView[結果_投票額, i].Value = string.Format((tkt.isSoon ? "{0}" : (tkt.tickets == null || tkt.tickets.Count == 0 ? "未定" : "{0} 配分予")) , tkt.amount * 100);
						this.dataGridView[結果_払戻額, i].Value = null;
						if (tkt.funcname == null)
						{
							// For a bet with no script, the synthetic value is shown only once
							// isSoon is true.
							this.dataGridView[結果_適用, i].Value = string.Format("{0}件 {1} 通常", tkt.tickets.Count, tkt.isSoon ? tkt.synthetic : null);
						}
						else
						{
							this.dataGridView[結果_適用, i].Value = string.Format("スクリプト:{0}", tkt.funcname + (string.IsNullOrEmpty(tkt.argument)?null:"(" + tkt.argument + ")"));
						}
						break;
					// For a failed or unestablished bet, both amounts are cleared, and the
					// comment, when set, is placed in front as "comment : ".
					case 投票.Status.不成立:
					case 投票.Status.投票エラー:
						this.dataGridView[結果_投票額, i].Value = this.dataGridView[結果_払戻額, i].Value = null;
						if (tkt.funcname == null)
						{
							this.dataGridView[結果_適用, i].Value = string.Format("{0}{1}件 {2} 通常", tkt.comment == null ? null : tkt.comment + " : ", tkt.tickets.Count, tkt.synthetic);
						}
						else
						{
							this.dataGridView[結果_適用, i].Value = string.Format("{0}スクリプト:{1}", tkt.comment == null ? null : tkt.comment + " : ", tkt.funcname + (string.IsNullOrEmpty(tkt.argument) ? null : "(" + tkt.argument + ")"));
						}
						break;
					default:
						// Every other status shows amount * 100; for example, amount 3 gives
						// "300". The refund appears only once the status is 払戻確定.
						this.dataGridView[結果_投票額, i].Value = string.Format("{0}", tkt.amount * 100);
						this.dataGridView[結果_払戻額, i].Value = tkt.status == 投票.Status.払戻確定 ? string.Format("{0}", tkt.refund) : null;
						if (tkt.funcname == null)
						{
							this.dataGridView[結果_適用, i].Value = string.Format("{0}件 {1} 通常", tkt.tickets.Count, tkt.synthetic);
						}
						else if (tkt.tickets == null)
                        {
							this.dataGridView[結果_適用, i].Value = string.Format("スクリプト:{0}", tkt.funcname + (string.IsNullOrEmpty(tkt.argument) ? null : "(" + tkt.argument + ")"));
						}
						else
                        {
							this.dataGridView[結果_適用, i].Value = string.Format("{0}件 スクリプト:{1}", tkt.tickets.Count, tkt.funcname + (string.IsNullOrEmpty(tkt.argument)?null:"(" + tkt.argument + ")"));
						}
						break;
				}
				this.dataGridView[結果_OBJ_仮投票時刻, i].Value = tkt.voteTime;
			}

			// Columns are auto-resized for 適用 only while the main form is in the Normal window
			// state.
			if (parent.form_メイン.WindowState != FormWindowState.Normal) return;
			AppUtil.AutoResizeColumns(this.dataGridView, 結果_適用, true);
		}
		public override void Init()
		{
			// The flag covers the Rows.Clear calls. UpdateStatus, reached through Update, sets it
			// false on its own.
			this.ontheway = true;
			this.dataGridView.Rows.Clear();
			this.dataGridView_着順.Visible = false;
			this.dataGridView_着順.Rows.Clear();
			this.dataGridView_払戻.Visible = false;
			this.dataGridView_払戻.Rows.Clear();
			this.dataGridView_気象.Visible = false;
			this.dataGridView_気象.Rows.Clear();
			this.dataGridView_返還.Visible = false;
			this.dataGridView_返還.Rows.Clear();
			this.Update();
			this.ontheway = false;
			// Reconsider sorts the bet rows and makes a row current, which rebuilds the ticket
			// grid.
			this.Reconsider(); // 表示
		}
		public override void Update(int WParam = 0xFF)
		{
			// Bit 0x10 of WParam refreshes the bet rows and, when payouts are settled, re-sorts
			// the tickets. The default 0xFF includes it.
			if ((WParam & 0x10) != 0) this.UpdateStatus();
			if (this.dataGridView.CurrentCell != null)
			{
				// The payout columns depend on the status of the bet that is current in the bet
				// grid.
				投票.Status status = ((投票)this.dataGridView[結果_OBJ_投票, this.dataGridView.CurrentCell.RowIndex].Value).status;

				for (int i = 0; i < this.dataGridView_投票.RowCount; i++)
				{
					舟券 tkt = (舟券)this.dataGridView_投票[6, i].Value;
					(this.dataGridView_投票[1, i]).ToolTipText = tkt.finalForm;
					// A ticket with a finalForm gets its odds from Evaluate, or null when Evaluate
					// returns nothing. Without a finalForm, the ticket's status goes in the odds
					// column and its amount is cleared.
					if (tkt.finalForm != null)
					{
						データ d = tkt.Evaluate(parent.race);
						(this.dataGridView_投票[2, i]).Value = d == null ? null : d.オッズ;
					}
					else
					{
						(this.dataGridView_投票[2, i]).Value = tkt.status;
						(this.dataGridView_投票[3, i]).Value = null;
					}
					(this.dataGridView_投票[4, i]).Value = null;
					// The payout is computed only once the bet's status is 払戻確定. Otherwise column
					// 4 stays null.
					if (status == 投票.Status.払戻確定)
					{
						object refund = null;
						IReadOnlyList<払戻金要素> infos = null;
						// Only these five bet types are looked up. For any other kachishiki, infos
						// stays null and no payout is shown.
						switch (tkt.kachishiki)
						{
							case Kachishiki.三連単: infos = parent.race.三連単払戻; break;
							case Kachishiki.三連複: infos = parent.race.三連複払戻; break;
							case Kachishiki.二連単: infos = parent.race.二連単払戻; break;
							case Kachishiki.二連複: infos = parent.race.二連複払戻; break;
							case Kachishiki.単勝: infos = parent.race.単勝払戻; break;
						}
						// A ticket whose amount was cleared above gets no payout.
						if (infos != null && (this.dataGridView_投票[3, i]).Value != null)
						{
							foreach (払戻金要素 info in infos)
							{
								// The loop does not stop at a match, so when several entries
								// match, the last one wins.
								if (info.勝ち目 == tkt.finalForm) refund = info.払戻金;
							}
						}
						// The payout is the matched 払戻金 times the raw amount in column 3; for
						// example, 1230 × 2 gives 2460. CellPainting shows that amount as 200.
						if (refund != null)
						{
							(this.dataGridView_投票[4, i]).Value = (int)refund * (int)(this.dataGridView_投票[3, i]).Value;
						}
					}
				}
				// Sorting by payout happens only together with a status refresh, so Update calls
				// without bit 0x10 keep the current order.
				if (status == 投票.Status.払戻確定 && (WParam & 0x10) != 0)
				{
					this.dataGridView_投票.Sort(this.dataGridView_投票.Columns[4], System.ComponentModel.ListSortDirection.Descending);
				}
			}
			// Row i of the start info is not tied to row i of the finishing order. Its lane number
			// and colours come from the start entry's own lane.
			if (!this.dataGridView_着順.Visible && parent.race.着順 != null)
			{
				this.dataGridView_着順.Visible = true;
				this.dataGridView_着順.Rows.Add(parent.race.着順.Count);
				for (int i = 0; i < this.dataGridView_着順.RowCount; i++)
				{
					(this.dataGridView_着順[0, i]).Value = !string.IsNullOrEmpty(parent.race.着順[i].着) ? parent.race.着順[i].着 : (i + 1).ToString();
					(this.dataGridView_着順[1, i]).Value = (int)parent.race.着順[i].枠;
					// 枠 is treated as a 1-based lane, so lane 1 maps to 選手s[0] and to ColorSets
					// row 0.
					レーサー racer = parent.race.選手s[(int)parent.race.着順[i].枠 - 1];
					(this.dataGridView_着順[2, i]).Value = racer.登録番号;
					(this.dataGridView_着順[3, i]).Value = racer.氏名;
					(this.dataGridView_着順[4, i]).Value = parent.race.着順[i].レースタイム;
					// The start columns are filled only for rows that have a start entry. Any
					// extra finishing rows leave them empty.
					if (i < parent.race.スタート情報.Count)
					{
						KeyValuePair<Lane, string> start = parent.race.スタート情報[i];
						this.dataGridView_着順[6, i].Value = (int)start.Key;
						// 決まり手 is appended to the start time of the lane that finished first.
						this.dataGridView_着順[7, i].Value = start.Value + (parent.race.着順[0].枠 == start.Key ?  " " + parent.race.決まり手 : "");
                    }
					int index = (int)parent.race.着順[i].枠 - 1;
					(this.dataGridView_着順[1, i]).Style.ForeColor = ColorSets[index, 0];
					(this.dataGridView_着順[1, i]).Style.BackColor = ColorSets[index, 1];
					for (int j = 2; j < 5; j++)
					{
						(this.dataGridView_着順[j, i]).Style.BackColor = ColorSets[index, 2];
					}
					if (i < parent.race.スタート情報.Count)
					{
						KeyValuePair<Lane, string> start = parent.race.スタート情報[i];
						index = (int)start.Key - 1;
						(this.dataGridView_着順[6, i]).Style.ForeColor = ColorSets[index, 0];
						(this.dataGridView_着順[6, i]).Style.BackColor = ColorSets[index, 1];
						// A start time containing "F" is drawn in red.
						if (start.Value.Contains("F")) { 
							dataGridView_着順[7, i].Style.ForeColor = Color.Red; 
						}
						(this.dataGridView_着順[7, i]).Style.BackColor = ColorSets[index, 2];
					}
				}
				// The grid is resized to its header plus one 21-pixel row per finisher plus 2
				// pixels.
				this.dataGridView_着順.Size = new Size(this.dataGridView_着順.Width, this.dataGridView_着順.ColumnHeadersHeight + this.dataGridView_着順.RowTemplate.Height * this.dataGridView_着順.RowCount + 2);
			}
			// The payout grid is filled only when all seven payout lists exist, and then in a
			// fixed order of bet types.
			if (!this.dataGridView_払戻.Visible && parent.race.三連単払戻 != null && parent.race.三連複払戻 != null && parent.race.二連単払戻 != null && parent.race.二連複払戻 != null && parent.race.単勝払戻 != null && parent.race.拡連複払戻 != null && parent.race.複勝払戻 != null)
			{
				this.dataGridView_払戻.Visible = true;
				foreach (払戻金要素 rfnd in parent.race.三連単払戻)
				{
					// Each payout is formatted as currency with "C" in the current culture and
					// right-aligned to width 9. A 人気 of zero or less is left blank.
					this.dataGridView_払戻.Rows.Add(new object[] { Kachishiki.三連単, rfnd.勝ち目, string.Format("{0,9}", rfnd.払戻金.ToString("C")), 0 >= rfnd.人気 ? null : rfnd.人気.ToString() });
				}
				foreach (払戻金要素 rfnd in parent.race.三連複払戻)
				{
					this.dataGridView_払戻.Rows.Add(new object[] { Kachishiki.三連複, rfnd.勝ち目, string.Format("{0,9}", rfnd.払戻金.ToString("C")), 0 >= rfnd.人気 ? null : rfnd.人気.ToString() });
				}
				foreach (払戻金要素 rfnd in parent.race.二連単払戻)
				{
					this.dataGridView_払戻.Rows.Add(new object[] { Kachishiki.二連単, rfnd.勝ち目, string.Format("{0,9}", rfnd.払戻金.ToString("C")), 0 >= rfnd.人気 ? null : rfnd.人気.ToString() });
				}
				foreach (払戻金要素 rfnd in parent.race.二連複払戻)
				{
					this.dataGridView_払戻.Rows.Add(new object[] { Kachishiki.二連複, rfnd.勝ち目, string.Format("{0,9}", rfnd.払戻金.ToString("C")), 0 >= rfnd.人気 ? null : rfnd.人気.ToString() });
				}
				foreach (払戻金要素 rfnd in parent.race.拡連複払戻)
				{
					this.dataGridView_払戻.Rows.Add(new object[] { Kachishiki.拡連複, rfnd.勝ち目, string.Format("{0,9}", rfnd.払戻金.ToString("C")), 0 >= rfnd.人気 ? null : rfnd.人気.ToString() });
				}
				foreach (払戻金要素 rfnd in parent.race.単勝払戻)
				{
					this.dataGridView_払戻.Rows.Add(new object[] { Kachishiki.単勝, rfnd.勝ち目, string.Format("{0,9}", rfnd.払戻金.ToString("C")), 0 >= rfnd.人気 ? null : rfnd.人気.ToString() });
				}
				foreach (払戻金要素 rfnd in parent.race.複勝払戻)
				{
					this.dataGridView_払戻.Rows.Add(new object[] { Kachishiki.複勝, rfnd.勝ち目, string.Format("{0,9}", rfnd.払戻金.ToString("C")), 0 >= rfnd.人気 ? null : rfnd.人気.ToString() });
				}
				this.dataGridView_払戻.Size = new Size(this.dataGridView_払戻.Width, this.dataGridView_払戻.ColumnHeadersHeight + this.dataGridView_払戻.RowTemplate.Height * this.dataGridView_払戻.RowCount + 2);
			}
			// The weather grid is filled with one row per key/value pair, then resized to fit
			// those rows.
			if (!this.dataGridView_気象.Visible && parent.race.水面気象情報 != null)
			{
				this.dataGridView_気象.Visible = true;
				foreach (KeyValuePair<string, string> rfnd in parent.race.水面気象情報)
				{
					this.dataGridView_気象.Rows.Add(new object[] { rfnd.Key, rfnd.Value });
				}
				this.dataGridView_気象.Size = new Size(this.dataGridView_気象.Width, this.dataGridView_気象.ColumnHeadersHeight + this.dataGridView_気象.RowTemplate.Height * this.dataGridView_気象.RowCount + 2);
			}
			// An empty refund list keeps the grid hidden, just like a null one.
			if (!this.dataGridView_返還.Visible && parent.race.返還 != null && 0 < parent.race.返還.Count)
			{
				this.dataGridView_返還.Visible = true;
				// The weather grid's height may have changed just above, so the refund grid is
				// moved again to sit 6 pixels under it.
				this.dataGridView_返還.Location = new Point(dataGridView_気象.Left, dataGridView_気象.Top + dataGridView_気象.Height + 6);
				foreach (Lane l in parent.race.返還)
				{
					this.dataGridView_返還.Rows.Add(new object[] { (int)l });
					dataGridView_返還[0, dataGridView_返還.RowCount - 1].Style.ForeColor = ColorSets[(int)l - 1, 0];
					dataGridView_返還[0, dataGridView_返還.RowCount - 1].Style.BackColor = ColorSets[(int)l - 1, 1];
				}
				this.dataGridView_返還.Size = new Size(this.dataGridView_気象.Width, this.dataGridView_返還.ColumnHeadersHeight + this.dataGridView_返還.RowTemplate.Height * this.dataGridView_返還.RowCount + 2);
			}
			foreach (DataGridView gv in new DataGridView[] { this.dataGridView_着順, this.dataGridView_払戻, this.dataGridView_気象, this.dataGridView_返還 })
			{
				// DataGridView 右側端に気象情報を枠無しと同化させ選択範囲が飛び出ているのを色でどうにかする
				for (int i = 0; i < gv.RowCount; i++)
				{
					for (int j = 0; j < gv.ColumnCount; j++)
					{
						// Making selection colours transparent hides highlighted cells in the
						// result grids.
						gv[j, i].Style.SelectionForeColor = gv[j, i].Style.SelectionBackColor = Color.Transparent;
					}
				}
				// Hidden grids are skipped. Visible ones get their current cell cleared after
				// every update.
				if (gv.Visible) gv.CurrentCell = null;
			}
		}
		/// <summary>渡した ID のデータを選択する。null の場合は最上段を選択する</summary>
		public void SelectRow(object id)
		{
			// A null id selects the top row, or does nothing when the grid is empty.
			if (id == null)
			{
				if (0 < this.dataGridView.RowCount)
				{
					this.dataGridView.CurrentCell = this.dataGridView[結果_ステータス, 0];
				}
				return;
			}
			for (int i = 0; i < this.dataGridView.RowCount; i++)
			{
				// id must be a boxed int, or the cast throws. When no row matches, the selection
				// is left unchanged.
				if (((投票)this.dataGridView[結果_OBJ_投票, i].Value).id == (int)id)
				{
					this.dataGridView.CurrentCell = this.dataGridView[結果_ステータス, i];
					return;
				}
			}
		}
		public override void Reconsider()
		{
			// Remembers the current bet's id, because the refresh and the sort can move or remove
			// that row.
			object id = this.dataGridView.CurrentCell != null
				? ((投票)this.dataGridView[結果_OBJ_投票, this.dataGridView.CurrentCell.RowIndex].Value).id
				: null;
			// CurrentCellChanged returns on a null cell, so clearing it here rebuilds nothing.
			this.dataGridView.CurrentCell = null;
			this.UpdateStatus();
			// Bets are ordered by vote time, oldest first.
			this.dataGridView.Sort(this.dataGridView.Columns[結果_OBJ_仮投票時刻], System.ComponentModel.ListSortDirection.Ascending);
			// セルに戻す
			if (id != null)
			{
				// Making the row current again fires CurrentCellChanged, which rebuilds the ticket
				// grid for it.
				for (int i = 0; i < this.dataGridView.RowCount; i++)
				{
					if (((投票)this.dataGridView[結果_OBJ_投票, i].Value).id == (int)id)
					{
						this.dataGridView.CurrentCell = dataGridView[結果_ステータス, i];
						return;
					}
				}
			}
			if(0 < this.dataGridView.RowCount)
            {
				this.dataGridView.CurrentCell = this.dataGridView[結果_ステータス, 0];
			}
			else
            {
				// When no bet is left, the ticket grid is cleared directly, since no cell change
				// will do it.
				this.dataGridView_投票.Rows.Clear();
			}
		}
		private void CellContentClick(object sender, DataGridViewCellEventArgs e)
		{
			// Clicks on headers, which use index -1, are ignored.
			if (e.ColumnIndex < 0 || e.RowIndex < 0) return;
			if (this.dataGridView.Columns[e.ColumnIndex].Name == 結果_削除)
			{
				// The row is not removed here. When DeleteVotingCandidate returns true, message
				// 9002 is posted to the main form. The next UpdateStatus drops any row whose id is
				// no longer a candidate.
				if (レース情報.GetInstance().DeleteVotingCandidate(((投票)this.dataGridView[結果_OBJ_投票, e.RowIndex].Value).id))
				{
					parent.form_メイン.PostMessage(9002, 0, 0);
				}
			}
		}
		private void CurrentCellChanged(object sender, EventArgs e)
		{
			if (this.ontheway || this.dataGridView.CurrentCell == null) return;
			if (this.dataGridView_投票.SortedColumn != null)
			{
				// Rows are rebuilt unsorted, so any sort arrow left from Update's payout sort is
				// cleared.
				this.dataGridView_投票.SortedColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
			}
			this.dataGridView_投票.Rows.Clear();
			// Tickets come from the current candidate dictionary. If the id is gone or has no
			// tickets, the grid stays empty.
			Dictionary<int, 投票> dicVoting = レース情報.GetInstance().GetVotingCandidate(parent.race);
			int id = ((投票)this.dataGridView[結果_OBJ_投票, this.dataGridView.CurrentCell.RowIndex].Value).id;
			if (dicVoting.ContainsKey(id))
			{
				if (dicVoting[id].tickets != null)
				{
					foreach (舟券 tkt in dicVoting[id].tickets)
					{
						// The values follow the seven columns. Odds and payout start as null and
						// are filled by the Update call at the end, and the 舟券 itself goes into
						// hidden column 6.
						this.dataGridView_投票.Rows.Add(new object[] { tkt.kachishiki, tkt.kumiban, null, tkt.amount, null, null, tkt });
						int row = this.dataGridView_投票.RowCount - 1;
						(this.dataGridView_投票 [1, row]).ToolTipText = tkt.finalForm;
						for (int i = 0; i < this.dataGridView_投票.ColumnCount; i++)
						{
							if (this.dataGridView_投票.Columns[i].Visible)
							{
								(this.dataGridView_投票[i, row]).Style.SelectionForeColor = (this.dataGridView_投票[i, row]).Style.SelectionBackColor = Color.Transparent;
							}
						}
					}
				}
			}
			this.dataGridView_投票.CurrentCell = null;
			// Update with its default 0xFF also refreshes the bet rows before it fills odds and
			// payouts.
			this.Update();
		}
		private void dataGridView_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0) return;
			DataGridView dgv = (DataGridView)sender;
			switch (dgv.Columns[e.ColumnIndex].HeaderText)
			{
				// This acts only on a column whose header text is "適用", and only when
				// config.funcArgument is set.
				case "適用":
					if (Config.GetInstance().funcArgument)
					{
						投票 tkt = (投票)dgv[結果_OBJ_投票, e.RowIndex].Value;
						if (tkt.status == 投票.Status.処理待ち)
						{
							Form_引数 form = new Form_引数(tkt);
							// The status is checked again after the modal dialog closes, since it
							// may have changed while the dialog was open. The edited argument is
							// appended as a line using the race's scheduled deadline, and message
							// 9002 is posted.
							if (form.ShowDialog() == DialogResult.OK && tkt.status == 投票.Status.処理待ち)
							{
								tkt.argument = form.GetArgument();

								投票.AppendLines(new List<string>() { tkt.ToLine() }, tkt.race.締切予定時刻);
								parent.form_メイン.PostMessage(9002, 0, 0);
							}
                            return;
                        }
					}
					break;
			}
		}
		private void CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
		{
			// Header cells, with RowIndex -1, keep their default painting.
			if (-1 < e.RowIndex)
			{
				DataGridView dgv = (DataGridView)sender;
				string disp = null;
				switch (dgv.Columns[e.ColumnIndex].HeaderText)
				{
					case "購入金額":
						// The stored amount is shown times 100, so 3 is drawn as "300".
						if (e.Value != null) disp = ((int)e.Value * 100).ToString();
						break;
					case "オッズ":
						if (e.Value != null)
						{
							if (e.Value.GetType() == typeof(double))
							{
								// Odds of 1000 or more are shown without decimals and in red, so
								// 1234.5 becomes "1234" or "1235" depending on rounding. Lower
								// odds show one decimal in the normal colour.
								if (1000 <= (double)e.Value)
								{
									disp = ((double)e.Value).ToString("F0");
									(dgv[2, e.RowIndex]).Style.ForeColor = Color.Red;
								}
								else
								{
									disp = ((double)e.Value).ToString("F1");
									(dgv[2, e.RowIndex]).Style.ForeColor = SystemColors.ControlText;
								}
							}
							else
							{
								// A value that is not a double, such as the status text that
								// Update puts here, is drawn in red.
								disp = e.Value.ToString();
								(dgv[2, e.RowIndex]).Style.ForeColor = Color.Red;
							}
						}
						break;
					default:
						// Other columns return without setting Handled, so the grid paints them
						// normally.
						return;
				}
				// Everything except the content text is painted, so the background, the border and
				// the selection stay intact. A null value leaves the cell blank.
				DataGridViewPaintParts parts = e.PaintParts & ~DataGridViewPaintParts.ContentForeground;
				e.Paint(e.ClipBounds, parts);
				if (disp != null)
				{
					Rectangle dispArea = e.CellBounds;
					// The text is right-aligned with a 10-pixel inset from the right edge.
					dispArea.Width -= 10;
					TextRenderer.DrawText(
						e.Graphics,
						disp,
						e.CellStyle.Font,
						dispArea,
						e.CellStyle.ForeColor,
						TextFormatFlags.Right | TextFormatFlags.VerticalCenter
					);
				}
				// Setting Handled stops the grid from drawing the raw value over the custom text.
				e.Handled = true;
			}
		}
		/// <summary>
		/// カラムの幅を调整したときに選択状態になるが不要なので外す
		/// </summary>
		private void SelectionCleaner(object sender, EventArgs e)
		{
			((DataGridView)sender).CurrentCell = null;
		}
	}
}
