/*
 * Builds and refreshes the race form's grids: a read-only entry table of six racers, and a
 * trifecta ticket-picking view. Page gives each page a DataGridView placed at the parent's
 * subGridTop and a set of virtual hooks. Update(WParam) takes a bit mask tested against
 * Form_レース.Param flags, so a caller can refresh only the parts that changed. The ticket pages use
 * grids and cell styles owned by the parent form. Their cell selection is held entirely in which
 * shared style object a cell carries, and Recalculation, Candidate and the click handler read and
 * write those styles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace boatrace
{
	/// <summary>
	/// Base page: the parent form, a grid that Dispose removes from the parent's controls, and
	/// no-op hooks that subclasses override as needed.
	/// </summary>
	public class Page : IDisposable
	{
		protected Form_レース parent;
		protected DataGridView dataGridView;
		/// <summary>
		/// The grid is placed but not added to the parent here; subclasses decide whether to add
		/// it.
		/// </summary>
		public Page(Form_レース parent)
		{
			this.parent = parent;
			this.dataGridView = new DataGridView();
			this.dataGridView.Location = new Point(12, parent.subGridTop);
		}
		/// <summary>
		/// Clears the field after disposing, so a second call does nothing.
		/// </summary>
		public virtual void Dispose()
		{
			if (dataGridView != null)
			{
				parent.Controls.Remove(dataGridView);
				dataGridView.Dispose();
				dataGridView = null;
			}
		}
		public virtual void Init() {return;}
		public virtual void Update(int WParam) {return;}
		public virtual void Edited() {return;}
		public virtual void Candidate(DataGridView candidateGridView, int amount) {return;}
		public virtual void Reconsider()
		{
			return;
		}
	}

	/// <summary>
	/// Entry table: one block of 3 rows per racer, or 4 when parent.直前情報 is set, with per-racer
	/// statistics in columns 2 to 7 and previous-race results in column 8.
	/// </summary>
	public class Page_出走表 : Page
	{
		public Page_出走表(Form_レース parent)
			: base(parent)
		{
			((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
			this.parent.SuspendLayout();
			//
			// dataGridView_出走表
			//
			ControlUtil.DefaultSetting(dataGridView);
			dataGridView.Location = new Point(12, parent.subGridTop2);
			dataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Left;
			dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			dataGridView.Columns.AddRange(new DataGridViewColumn[] {
				new DataGridViewTextBoxColumn(), //0
                new DataGridViewTextBoxColumn(), //1
                new DataGridViewTextBoxColumn(), //2
                new DataGridViewTextBoxColumn(), //3
                new DataGridViewTextBoxColumn(), //4
                new DataGridViewTextBoxColumn(), //5
                new DataGridViewTextBoxColumn(), //6
                new DataGridViewTextBoxColumn(), //7
                new DataGridViewTextBoxColumn()});//8
            dataGridView.RowTemplate.Height = 21;
			dataGridView.Size = new Size(443, 113);
			dataGridView.Columns[0].HeaderText = "枠";
			dataGridView.Columns[0].Width = 25;
            dataGridView.Columns[1].HeaderText = "選手名/級別\r\n支部/出身地/登録番号\r\n年齢/体重";
            dataGridView.Columns[1].Width = 145;
            dataGridView.Columns[2].HeaderText = "コース別\r\n1,2,3\r\n連率";
            dataGridView.Columns[2].Width = 55;
            dataGridView.Columns[3].HeaderText = "F数\r\nL数\r\n平均ST";
            dataGridView.Columns[3].Width = 55;
            dataGridView.Columns[4].HeaderText = "全国\r\n勝率\r\n2連率\r\n3連率";
			dataGridView.Columns[4].Width = 55;
            dataGridView.Columns[5].HeaderText = "当地\t\r\n勝率\r\n2連率\r\n3連率";
            dataGridView.Columns[5].Width = 55;
            dataGridView.Columns[6].HeaderText = "モーター\r\nNo\r\n2連率\r\n3連率";
            dataGridView.Columns[6].Width = 55;
            dataGridView.Columns[7].HeaderText = "ボート\r\nNo\r\n2連率\r\n3連率";
			dataGridView.Columns[7].Width = 55;
			dataGridView.Columns[8].HeaderText = "前走成績\r\nR\r\n進入\r\nST\r\n着順";
			dataGridView.Columns[8].Width = 60;
            dataGridView.Columns[8].Visible = parent.直前情報;
            // Starts at 3 for the border. With all nine columns visible the width is 3 + 25 + 145
            // + 55 * 6 + 60 = 563, or 503 without column 8.
            int width = 3;
            Font font = dataGridView.Font;
            // One font sized from Config is shared by every column's cell style.
            font = new Font(font.FontFamily, Config.GetInstance().emSize, font.Style, font.Unit, font.GdiCharSet);
            // The grid's styles use the font until the grid goes.
            dataGridView.Disposed += (sender, e) => font.Dispose();
            for (int i = 0; i < dataGridView.ColumnCount; ++i)
            {
				if (dataGridView.Columns[i].Visible)
				{
					width += dataGridView.Columns[i].Width;
				}
				dataGridView.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
				DataGridViewCellStyle style = new DataGridViewCellStyle();
				style.Font = font;
				dataGridView.Columns[i].DefaultCellStyle = style;
				// The style object is already attached to the column, so setting Alignment after
				// the assignment still takes effect.
				style.Alignment = DataGridViewContentAlignment.MiddleCenter;
				dataGridView.Columns[i].ReadOnly = true;
			}
			parent.Controls.Add(dataGridView);
			// RowCount is still 0 here, so the height covers only the headers; Update resizes once
			// rows exist.
			dataGridView.Size =
				new Size(width,
					dataGridView.ColumnHeadersHeight +
					dataGridView.RowTemplate.Height * dataGridView.RowCount + 2);
			((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
			this.parent.ResumeLayout(false);
			this.Init();
		}
		/// <summary>
		/// Sets column 8 to the opposite of 直前情報 on purpose. The mismatch test in Update then
		/// passes, and Update(255) rebuilds every row and refills the values.
		/// </summary>
		public override void Init()
		{
			dataGridView.Columns[8].Visible = !parent.直前情報;
			Update(255);
			dataGridView.CurrentCell = null;

		}
		/// <summary>
		/// Rows are rebuilt only when the 直前情報 bit is set and column 8's visibility disagrees with
		/// parent.直前情報. A nonzero width afterwards marks that a rebuild happened, which forces the
		/// value refill even without the COM予想 bit.
		/// </summary>
		public override void Update(int WParam = 255)
		{
			// The fourth row per racer holds the previous race's finishing place in column 8.
			int step = parent.直前情報 ? 4 : 3;
			int width = 0;
			if ((WParam & (int)Form_レース.Param.直前情報) != 0 && dataGridView.Columns[8].Visible != parent.直前情報)
			{
				dataGridView.Columns[8].Visible = parent.直前情報;
				for (int i = 0; i < dataGridView.ColumnCount; ++i)
				{
					if (dataGridView.Columns[i].Visible)
					{
						width += dataGridView.Columns[i].Width;
					}
				}
				dataGridView.Rows.Clear();
				// Six racers times step rows, for example 24 rows when 直前情報 is set. Row i belongs
				// to racer i / step.
				dataGridView.Rows.Add(6 * step);
				for (int i = 0; i < dataGridView.RowCount; ++i)
				{
					for (int j = 0; j < dataGridView.ColumnCount; ++j)
					{
						// Column 2 of the racer's colour set paints the whole row; column 0 then
						// gets the set's fore (index 0) and back (index 1) colours.
						dataGridView[j, i].Style.BackColor = BoatDef.ColorSets[i / step, 2];
						dataGridView[j, i].Style.SelectionForeColor = dataGridView[j, i].Style.SelectionBackColor
							= Color.Transparent;
					}
					dataGridView[0, i].Style.ForeColor = BoatDef.ColorSets[i / step, 0];
					dataGridView[0, i].Style.BackColor = BoatDef.ColorSets[i / step, 1];
				}
				for (int i = 0; i < dataGridView.RowCount; ++i)
				{
					レーサー racer = parent.race.選手s[i / step];
					// The first row of each block shows the frame number (racer index + 1) and
					// name/class. The second row's column 0 shows the key of the 印s entry that
					// matches this racer, if any.
					if (i % step == 0)
					{
						dataGridView[0, i].Value = i / step + 1;
						dataGridView[1, i].Value = racer.氏名 + "/" + racer.級別;
					}
					else if (i % step == 1 && parent.race.印s != null)
					{
						foreach (KeyValuePair<string, レーサービュー> j in parent.race.印s)
						{
							if (j.Value == racer)
							{
								dataGridView[0, i].Value = j.Key;
								break;
							}
						}
					}
				}
				// The +3 border matches the constructor's width calculation.
				dataGridView.Size =
					new Size(width + 3,
						dataGridView.ColumnHeadersHeight +
						dataGridView.RowTemplate.Height * dataGridView.RowCount + 2);
			}
			if ((WParam & (int)Form_レース.Param.COM予想) != 0 || width != 0)
			{
				for (int i = 0; i < dataGridView.RowCount; ++i)
				{
					int j = i / step;
					レーサー racer = parent.race.選手s[j];
					// i % step picks the line within the racer's block, following the multi-line
					// column headers.
					switch (i % step)
					{
						case 0:
							// Column 2 is cumulative for the racer's own position j: with rates
							// {30.0, 20.0, 15.0} the three lines show 30.0, 50.0 and 65.0.
							dataGridView[2, i].Value = racer.コース別3連対率 != null ? racer.コース別3連対率[j][0].ToString("F1") : null;
							dataGridView[3, i].Value = racer.フライング数;
							dataGridView[4, i].Value = racer.全国勝率;
							dataGridView[5, i].Value = racer.当地勝率;
							dataGridView[6, i].Value = racer.モーター番号;
							dataGridView[7, i].Value = racer.ボート番号;
							if (racer.前走成績 != null)
							{
								dataGridView[8, i].Value = racer.前走成績.R;
								// 枠 runs from 1, so 1 is subtracted to index the colour set rows.
								dataGridView[8, i].Style.ForeColor = BoatDef.ColorSets[(int)racer.前走成績.枠 - 1, 0];
								dataGridView[8, i].Style.BackColor = BoatDef.ColorSets[(int)racer.前走成績.枠 - 1, 1];
							}
							break;
						case 1:
							dataGridView[1, i].Value = racer.支部 + "/" + racer.出身地 + "/" + racer.登録番号;
							dataGridView[2, i].Value = racer.コース別3連対率 != null ? (racer.コース別3連対率[j][0] + racer.コース別3連対率[j][1]).ToString("F1") : null;
							dataGridView[3, i].Value = racer.出遅れ数;
							dataGridView[4, i].Value = racer.全国二連対率;
							dataGridView[5, i].Value = racer.当地二連対率;
							dataGridView[6, i].Value = racer.モーター二連対率;
							dataGridView[7, i].Value = racer.ボート二連対率;
							if (racer.前走成績 != null)
							{
								dataGridView[8, i].Value = racer.前走成績.進入;
							}
							break;
						case 2:
							dataGridView[1, i].Value =
								racer.年齢 + "歳/" + racer.体重 + "kg";
							dataGridView[2, i].Value = racer.コース別3連対率 != null ? (racer.コース別3連対率[j][0] + racer.コース別3連対率[j][1] + racer.コース別3連対率[j][2]).ToString("F1") : null;
							dataGridView[3, i].Value = racer.平均スタートタイミング;
							dataGridView[4, i].Value = racer.全国三連対率;
							dataGridView[5, i].Value = racer.当地三連対率;
							dataGridView[6, i].Value = racer.モーター三連対率;
							dataGridView[7, i].Value = racer.ボート三連対率;
							if (racer.前走成績 != null)
							{
								dataGridView[8, i].Value = racer.前走成績.ST;
							}
							break;
						case 3:
							if (racer.前走成績 != null)
							{
								dataGridView[8, i].Value = racer.前走成績.着順;
							}
							break;
					}
				}
				// Clears the current cell so no cell appears focused after a refresh.
				dataGridView.CurrentCell = null;
			}
		}
	}

	/// <summary>
	/// Ticket-picking pages that work on the parent's racer grid, a 3-place odds grid and a 2-place
	/// odds grid. Selection state is the cell's Style reference, compared by identity with the
	/// shared style objects.
	/// </summary>
	public abstract class Page_組番投票 : Page
	{
		protected DataGridViewCellStyle defaultCellStyle, selectCellStyle, redSelectCellStyle, enableCellStyle, disableCellStyle, redCellStyle;
		protected CheckBox checkBox_差分;
		protected DataGridView racerGridView;
		protected DataGridView oddsDataGrid_3;
		protected DataGridView oddsDataGrid_2;
		/// <summary>
		/// Sorted list of the tickets from the last Recalculation. The 差分 checkbox compares against
		/// it.
		/// </summary>
		protected List<string> 候補;
		public abstract bool COM予想_ON(string item);
		protected abstract void _Init();
		public abstract void Recalculation(HashSet<string>[] sets);
		public abstract bool oddsDataGrid_CellContentClick(int rowIndex, int columnIndex, DataGridView dataGridView);
		protected Page_組番投票(Form_レース parent)
			: base(parent)
		{
			// The styles come from the parent, so these references are the same objects that the
			// identity checks compare against.
			parent.DefaultCellStyle初期化(
				out defaultCellStyle, out selectCellStyle, out redSelectCellStyle, out enableCellStyle, out disableCellStyle);
			parent.組番投票初期化(
				out redCellStyle, out checkBox_差分, out racerGridView, out oddsDataGrid_3, out oddsDataGrid_2);
			// This page adds no grid of its own; the shared grids are hidden, not disposed, in
			// Dispose.
			this.dataGridView = null;
			// Virtual call: it reaches the derived _Init before the derived constructor body runs.
			Init();
			parent.投票許可(false);
		}
		/// <summary>
		/// The grids belong to the parent, so they are only hidden. base.Dispose is not called.
		/// </summary>
		public override void Dispose()
		{
			parent.SuspendLayout();
			this.checkBox_差分.Visible = false;
			this.racerGridView.Visible = false;
			this.oddsDataGrid_3.Visible = false;
			this.oddsDataGrid_2.Visible = false;
			parent.ResumeLayout(false);
			parent.PerformLayout();
		}
		/// <summary>
		/// Lays out the racer grid for the parent's vote method. If the grid is already in non-box
		/// mode and no reset is asked for, it only recalculates.
		/// </summary>
		public void SetVoteMethod(bool needReset)
		{
			if (racerGridView.Columns[10].Visible && parent.votemethod != VoteMethod.ボックス投票
				&& !needReset)
			{
                parent.Recalculation();
                return;
			}
			((System.ComponentModel.ISupportInitialize)(this.racerGridView)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.oddsDataGrid_3)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.oddsDataGrid_2)).BeginInit();
			parent.SuspendLayout();
			//
			// checkBox_差分
			//
			this.checkBox_差分.Visible = true;
			//
			// dataGridView_出場表
			//

			this.racerGridView.Visible = true;
			// Assigns column 10's visibility and tests it in one step. In box mode column 10 is
			// hidden, and column 7 becomes one wide 150-pixel selector while columns 8 and 9 hide.
			if (!(racerGridView.Columns[10].Visible = (!(parent.votemethod == VoteMethod.ボックス投票))))
			{
				racerGridView.Columns[7].Width = 150;
				racerGridView.Columns[8].Visible = false;
				racerGridView.Columns[8].Width = racerGridView.Columns[8].MinimumWidth;
				racerGridView.Columns[9].Visible = false;
				racerGridView.Columns[9].Width = racerGridView.Columns[9].MinimumWidth;
			}
			// Row 6 is shown only when column 10 is, and _Init subtracts one row from the grid
			// height when it is hidden.
			racerGridView.Rows[6].Visible = racerGridView.Columns[10].Visible;
			//
			// 組番選択
			//
			racerGridView.Columns[7].HeaderText =
				parent.votemethod == VoteMethod.ボックス投票 ||
				parent.kachishiki == Kachishiki.三連複 ||
				parent.kachishiki == Kachishiki.二連複 ||
				parent.kachishiki == Kachishiki.拡連複 ||
				parent.kachishiki == Kachishiki.複勝
				? "組番選択" : "１着";
			//
			// Visualize
			//
			for (int i = 0; i < 6; ++i)
			{
				for (int j = 0; j < racerGridView.ColumnCount; ++j)
				{
					// Only button columns get the enabled or disabled style, depending on whether
					// the racer is absent (欠場).
					if (racerGridView.Columns[j].GetType() == typeof(DataGridViewButtonColumn))
					{
						racerGridView[j, i].Style =
							(parent.race.選手s[i].欠場 ? disableCellStyle : enableCellStyle);
					}
				}
				// Racer details are rewritten only when the registration number in column 3
				// differs from the race's racer. Columns 4 to 6 are filled only when 出身地 is known,
				// and otherwise cleared.
				if (racerGridView[3, i].Value == null ||
					(int)racerGridView[3, i].Value != parent.race.選手s[i].登録番号)
				{
					racerGridView[1, i].Value = parent.race.選手s[i].氏名;
					racerGridView[2, i].Value = parent.race.選手s[i].級別;
					racerGridView[3, i].Value = parent.race.選手s[i].登録番号;
					if (!string.IsNullOrEmpty(parent.race.選手s[i].出身地))
					{
						racerGridView[4, i].Value = parent.race.選手s[i].年齢;
						racerGridView[5, i].Value = parent.race.選手s[i].支部;
						racerGridView[6, i].Value = parent.race.選手s[i].出身地;
					}
					else
						racerGridView[4, i].Value = racerGridView[5, i].Value = racerGridView[6, i].Value = null;
				}
			}
			this._Init();
			((System.ComponentModel.ISupportInitialize)(this.oddsDataGrid_2)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.oddsDataGrid_3)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.racerGridView)).EndInit();
			parent.ResumeLayout(false);
			parent.PerformLayout();
		}
		/// <summary>
		/// Forces a full layout, refreshes everything and clears focus in all three grids.
		/// </summary>
		public override void Init()
		{
			SetVoteMethod(true);
			Update(255);
			racerGridView.CurrentCell = null;
			oddsDataGrid_2.CurrentCell = null;
			oddsDataGrid_3.CurrentCell = null;
		}
		/// <summary>
		/// Acts only when the COM予想 bit is set.
		/// </summary>
		public override void Update(int WParam = 255)
		{

			if ((WParam & (int)Form_レース.Param.COM予想) == 0)
			{
				return;
			}
			for (int i = 0; i < 6; ++i)
			{
				if (parent.race.選手s[i].欠場)
				{
					for (int j = 0; j < racerGridView.ColumnCount; ++j)
					{
						if (racerGridView.Columns[j].GetType() == typeof(DataGridViewButtonColumn))
						{
							// Stops at the first button cell already disabled, taking the rest of
							// the row as disabled too.
							if (racerGridView[j, i].Style == disableCellStyle)
							{
								break;
							}
							racerGridView[j, i].Style = disableCellStyle;
						}
					}
				}
				// Fills age, branch and birthplace later if 出身地 arrives after the row was first
				// written.
				if (racerGridView[6, i].Value == null &&
					!string.IsNullOrEmpty(parent.race.選手s[i].出身地))
				{
					racerGridView[4, i].Value = parent.race.選手s[i].年齢;
					racerGridView[5, i].Value = parent.race.選手s[i].支部;
					racerGridView[6, i].Value = parent.race.選手s[i].出身地;
				}
			}
			parent.Recalculation();
		}
		/// <summary>
		/// Drops every selection in the racer grid and recalculates from the now-empty choice.
		/// </summary>
		public override void Candidate(DataGridView candidateGridView, int amount)
		{
			for (int k = 0; k < racerGridView.RowCount; ++k)
			{
				for (int x = 0; x < racerGridView.ColumnCount; ++x)
				{
					if (racerGridView[x, k].Style == selectCellStyle)
					{
						racerGridView[x, k].Style = enableCellStyle;
					}
				}
			}
			parent.Recalculation();
		}
	}

	/// <summary>
	/// Trifecta page. For first place i (0 to 5), column 3 * i holds the second-place number, 3 * i
	/// + 1 the third-place number and 3 * i + 2 the odds. The 20 ordered pairs fill rows 0 to 19
	/// with j, then k, ascending, so 1-2-3 is column 2 row 0 and 1-3-2 is column 2 row 4.
	/// </summary>
	public class Page_３連単_組番投票 : Page_組番投票
	{
		public Page_３連単_組番投票(Form_レース parent)
			: base(parent)
		{
			
		}
		/// <summary>
		/// Sizes the racer grid, places the odds grid 6 pixels below it, and rebuilds the odds grid
		/// labels when it was hidden or showing fewer than 20 rows.
		/// </summary>
		protected override void _Init()
		{
			if (racerGridView.Columns[10].Visible)
			{
				// Non-box mode uses three 50-pixel selector columns, one per finishing place.
				racerGridView.Columns[7].Width = 50;
				racerGridView.Columns[8].Visible = true;
				racerGridView.Columns[8].Width = 50;
				racerGridView.Columns[9].Visible = true;
				racerGridView.Columns[9].Width = 50;
			}
			int width = 3;
			for (int i = 0; i < racerGridView.ColumnCount; ++i)
			{
				if (racerGridView.Columns[i].Visible)
				{
					width += racerGridView.Columns[i].Width;
				}
			}
			racerGridView.Size = new Size(width, 2 + racerGridView.ColumnHeadersHeight
				+ racerGridView.RowTemplate.Height * (racerGridView.RowCount - (!racerGridView.Columns[10].Visible ? 1 : 0)));
			oddsDataGrid_3.Location = new Point(12, racerGridView.Bottom + 6);
			// Row 10 hidden means the grid was left in a shorter layout, so all 20 rows are shown
			// again and relabelled.
			if (!oddsDataGrid_3.Visible || !oddsDataGrid_3.Rows[10].Visible)
			{
				oddsDataGrid_2.Visible = false;
				oddsDataGrid_3.Visible = true;
				for (int i = 10; i < 20; ++i)
				{
					oddsDataGrid_3.Rows[i].Visible = true;
				}
				oddsDataGrid_3.Size = new Size(
					oddsDataGrid_3.Width,
					2 + oddsDataGrid_3.ColumnHeadersHeight
						+ oddsDataGrid_3.RowTemplate.Height * 20);
				for (int i = 0; i < 6; ++i)
				{
					int rowIndex = 0;
					for (int j = 0; j < 6; ++j)
					{
						if (j == i)
						{
							continue;
						}
						oddsDataGrid_3[3 * i, rowIndex].Value = j + 1;
						for (int k = 0; k < 6; ++k)
						{
							if (k == i || k == j)
							{
								continue;
							}
							if (rowIndex < 20)
							{
								oddsDataGrid_3[3 * i, rowIndex].Style.ForeColor = BoatDef.ColorSets[j, 0];
								oddsDataGrid_3[3 * i, rowIndex].Style.BackColor = BoatDef.ColorSets[j, 1];
                                oddsDataGrid_3[3 * i, rowIndex].Style.SelectionBackColor =
                                    oddsDataGrid_3[3 * i, rowIndex].Style.SelectionForeColor = Color.Transparent;

                                oddsDataGrid_3[3 * i + 1, rowIndex].Value = k + 1;
                                // Cells that carry the shared disabled style would otherwise have
                                // that shared object's colours changed for every cell using it.
                                if (oddsDataGrid_3[3 * i + 1, rowIndex].Style == disableCellStyle)
                                {
                                    // 既存のスタイルでは不都合が生じそうなので新規のを作る。
                                    oddsDataGrid_3[3 * i + 1, rowIndex].Style = new DataGridViewCellStyle();
                                }
                                oddsDataGrid_3[3 * i + 1, rowIndex].Style.ForeColor = BoatDef.ColorSets[k, 0];
								oddsDataGrid_3[3 * i + 1, rowIndex].Style.BackColor = BoatDef.ColorSets[k, 1];
                                oddsDataGrid_3[3 * i + 1, rowIndex].Style.SelectionBackColor =
                                     oddsDataGrid_3[3 * i + 1, rowIndex].Style.SelectionForeColor = Color.Transparent;
                            }
							// Putting back the shared default style clears any selection mark on
							// the odds cell.
							oddsDataGrid_3[3 * i + 2, rowIndex].Style = defaultCellStyle;
							if (++rowIndex < 20)
							{
								// 次に処理する予定の行があれば、2着欄を空欄に埋めておく
								oddsDataGrid_3[3 * i, rowIndex].Value = null;
							}
						}
					}
				}
			}
			else
			{
				// The labels are already in place, so only the odds cells' selection is cleared.
				for (int i = 0; i < 6; ++i)
				{
					int rowIndex = 0;
					for (int j = 0; j < 6; ++j)
					{
						if (j == i)
						{
							continue;
						}
						for (int k = 0; k < 6; ++k)
						{
							if (k == i || k == j)
							{
								continue;
							}
							oddsDataGrid_3[3 * i + 2, rowIndex].Style = defaultCellStyle;
							++rowIndex;
						}
					}
				}
			}
			for (int i = 0; i < oddsDataGrid_3.ColumnCount; ++i)
			{
				int a = i % 3;
				if (a == 1 || a == 2)
				{
					// Columns 1 and 2 of each group are headed with the first-place racer's name.
					oddsDataGrid_3.Columns[i].HeaderText = parent.race.選手s[i / 3].氏名;
				}
			}
		}
		public override void Update(int WParam = 255)
		{
			base.Update(WParam);
			// Keeps only the forecast forms that COM予想_ON(string) can parse: two '=' parts with a
			// two-number side, three '=' parts, or a plain a-b-c with two dashes.
			if ((WParam & (int)Form_レース.Param.COM予想) != 0 && parent.race.予想フォーカス != null)
			{
				// 対応する予想表記のみを集める
				List<string> focus = new List<string>();
				string[] a;
				foreach (string item in parent.race.予想フォーカス)
				{
					a = item.Split('=');
					switch (a.Length)
					{
						case 2:
							// 相手を絞る導線予想表記
							if (a[0].Split('-').Length == 2 || a[1].Split('-').Length == 2)
							{
								focus.Add(item);
							}
							continue;
						case 3:
							// 新予想表記
							focus.Add(item);
							continue;
					}
					if (item.Split('-').Length == 3)
					{
						// 買い目表記
						focus.Add(item);
					}
				}
				parent.COM予想(focus);
			}
			if ((WParam & (int)Form_レース.Param.オッズ表) != 0)
			{
				// オッズ更新
				for (int i = 0; i < 6; ++i)
				{
					int rowIndex = 0;
					for (int j = 0; j < 6; ++j)
					{
						if (j == i) continue;
						for (int k = 0; k < 6; ++k)
						{
							if (k == i || k == j) continue;
							string s = string.Format("{0}-{1}-{2}", i + 1, j + 1, k + 1);
							// Walks the cells in the row layout order, with keys like "1-2-3", and
							// passes the odds or null when the ticket is absent.
							parent.RedOrDefault(oddsDataGrid_3[3 * i + 2, rowIndex++],
								parent.race.三連単買い目s != null && parent.race.三連単買い目s.ContainsKey(s) ? parent.race.三連単買い目s[s].オッズ : null);
						}
					}
				}
			}
		}
		/// <summary>
		/// Moves every selected odds cell into the candidate grid and restores its unselected plain
		/// or red style.
		/// </summary>
		public override void Candidate(DataGridView candidateGridView, int amount)
		{
			for (int i = 0; i < 6; ++i)
			{
				int rowIndex = 0;
				for (int j = 0; j < 6; ++j)
				{
					if (j == i)
					{
						continue;
					}
					for (int k = 0; k < 6; ++k)
					{
						if (k == i || k == j)
						{
							continue;
						}
						DataGridViewCell cell = oddsDataGrid_3[3 * i + 2, rowIndex];
						if (cell.Style == selectCellStyle)
						{
							cell.Style = defaultCellStyle;
						}
						else if (cell.Style == redSelectCellStyle)
						{
							cell.Style = redCellStyle;
						}
						else
						{
							// Unselected cells still advance rowIndex so the row stays aligned
							// with j and k.
							++rowIndex;
							continue;
						}
						// The payout column is (int)(odds * amount * 10 + 0.5) * 10; odds 2.5 with
						// amount 3 gives (int)75.5 = 75, then 750. Odds are cast as double.
						candidateGridView.Rows.Add(cell.Value == null ? new object[]{
							Kachishiki.三連単, string.Format("{0}-{1}-{2}", i + 1, j + 1, k + 1),
							null, amount, null, "削除" }
						: new object[]{
							Kachishiki.三連単, string.Format("{0}-{1}-{2}", i + 1, j + 1, k + 1),
							cell.Value, amount,	(int)((double)cell.Value * amount * 10.0 + 0.5) * 10, "削除" });
						++rowIndex;
					}
				}
			}
			parent.投票許可(false);
			base.Candidate(candidateGridView, amount);
		}
		//
		// 予想入力
		//
		private void COM予想_ON(int a, int b, int c)
		{
			// Turns the ticket a-b-c (1-based) into its row by counting the valid (j, k) pairs
			// before it. For 1-3-2, j = 1 adds 4 rows and k = 0 is skipped, so the row is 4 in
			// column 2.
			int i = a - 1;
			int rowIndex = 0;
			for (int j = 0; j < b - 1; ++j)
			{
				if (j == i)
					continue;
				for (int k = 0; k < 6; ++k)
				{
					if (k == i || k == j)
					{
						continue;
					}
					++rowIndex;
				}
			}
			int second = b - 1;
			for (int k = 0; k < c - 1; ++k)
			{
				if (k == i || k == second)
				{
					continue;
				}
				++rowIndex;
			}
			DataGridViewCell cell = oddsDataGrid_3[3 * i + 2, rowIndex];
			cell.Style = defaultCellStyle;
			parent.RedOrDefault(cell);
		}
		/// <summary>
		/// Marks the tickets a forecast covers. "a=b-c" marks a-b-c and b-a-c; "a-b=c" marks a-b-c
		/// and a-c-b; "a=b=c" marks all six orders; "a-b-c" marks one. It returns false when the
		/// text does not parse.
		/// </summary>
		public override bool COM予想_ON(string item)
		{
			string[] item2 = item.Split('=');
			int a, b, c;
			switch (item2.Length)
			{
				case 2:
					if (int.TryParse(item2[0], out a))
					{
						item2 = item2[1].Split('-');
						if (item2.Length != 2
							|| !int.TryParse(item2[0], out b)
							|| !int.TryParse(item2[1], out c))
							return false;
						COM予想_ON(a, b, c);
						COM予想_ON(b, a, c);
						return true;
					}
					else if (int.TryParse(item2[1], out c))
					{
						item2 = item2[0].Split('-');
						if (item2.Length != 2
							|| !int.TryParse(item2[0], out a)
							|| !int.TryParse(item2[1], out b))
							return false;
						COM予想_ON(a, b, c);
						COM予想_ON(a, c, b);
						return true;
					}
					return false;
				case 3:
					if (!int.TryParse(item2[0], out a)
						|| !int.TryParse(item2[1], out b)
						|| !int.TryParse(item2[2], out c))
					{
						return false;
					}
					COM予想_ON(a, b, c);
					COM予想_ON(a, c, b);
					COM予想_ON(b, a, c);
					COM予想_ON(b, c, a);
					COM予想_ON(c, a, b);
					COM予想_ON(c, b, a);
					return true;
				default:
					item2 = item.Split('-');
					if (item2.Length != 3
						|| !int.TryParse(item2[0], out a)
						|| !int.TryParse(item2[1], out b)
						|| !int.TryParse(item2[2], out c))
					{
						return false;
					}
					COM予想_ON(a, b, c);
					return true;
			}
		}
		//
		// 買い目入力
		//
		public override void Recalculation(HashSet<string>[] sets)
		{
			// Every ordered triple with distinct values from sets[0], sets[1] and sets[2], for the
			// first, second and third places. Values are compared as strings.
			HashSet<string> 買い目 = new HashSet<string>();
			foreach (string a in sets[0])
			{
				foreach (string b in sets[1])
				{
					if (b == a)
					{
						continue;
					}
					foreach (string c in sets[2])
					{
						if (c == a || c == b)
						{
							continue;
						}
						string z = string.Format("{0}-{1}-{2}", a, b, c);
						if (!買い目.Contains(z))
						{
							買い目.Add(z);
						}
					}
				}
			}
			switch (parent.votemethod)
			{
				// Formation A also adds the tickets with the second and third places swapped.
				case VoteMethod.フォーメーションA投票:
					foreach (string a in sets[0])
					{
						foreach (string c in sets[2])
						{
							if (c == a)
							{
								continue;
							}
							foreach (string b in sets[1])
							{
								if (b == a || b == c)
								{
									continue;
								}
								string z = string.Format("{0}-{1}-{2}", a, c, b);
								if (!買い目.Contains(z))
								{
									買い目.Add(z);
								}
							}
						}
					}
					break;
				// Formation B also adds the tickets with the first and second places swapped.
				case VoteMethod.フォーメーションB投票:
					foreach (string b in sets[1])
					{
						foreach (string a in sets[0])
						{
							if (a == b)
							{
								continue;
							}
							foreach (string c in sets[2])
							{
								if (c == b || c == a)
								{
									continue;
								}
								string z = string.Format("{0}-{1}-{2}", b, a, c);
								if (!買い目.Contains(z))
								{
									買い目.Add(z);
								}
							}
						}
					}
					break;
			}
			for (int i = 1; i <= 6; ++i)
			{
				int rowIndex = 0;
				for (int j = 1; j <= 6; ++j)
				{
					if (j == i)
					{
						continue;
					}
					for (int k = 1; k <= 6; ++k)
					{
						if (k == i || k == j)
						{
							continue;
						}
						string str = string.Format("{0}-{1}-{2}", i, j, k);
						DataGridViewCell cell = oddsDataGrid_3[3 * (i - 1) + 2, rowIndex];
						// When 差分 is checked, only the change since the last 候補 is repainted: new
						// tickets get selected and dropped ones get cleared, while others keep
						// their style.
						if (買い目.Contains(str))
						{
							//候補にない買い目を示す
							if (!checkBox_差分.Checked || 候補 == null || !候補.Contains(str))
							{
								// Reserved voting always uses the plain styles. Otherwise odds of
								// 1000 or more use the red variants, and cells with no odds keep
								// their style.
								if (parent.予約投票)
								{
									cell.Style = selectCellStyle;
								}
								else if (cell.Value != null)
								{
									cell.Style = (double)cell.Value < 1000.0 ? selectCellStyle : redSelectCellStyle;
								}
							}
						}
						else
						{
							//既に候補上にある買い目を示す
							if (!checkBox_差分.Checked || 候補 != null && 候補.Contains(str))
							{
								if (parent.予約投票)
								{
									cell.Style = defaultCellStyle;
								}
								else if (cell.Value != null)
								{
									cell.Style = (double)cell.Value < 1000.0 ? defaultCellStyle : redCellStyle;
								}
							}
						}
						++rowIndex;
					}
				}
			}
			// Voting is enabled only when at least one ticket was built.
			parent.投票許可(0 < 買い目.Count);
			候補 = 買い目.ToList();
			候補.Sort();
		}
		/// <summary>
		/// Toggles the clicked odds cell through the parent, then returns true if any odds cell in
		/// the grid is still selected.
		/// </summary>
		public override bool oddsDataGrid_CellContentClick(int rowIndex, int columnIndex, DataGridView dataGridView)
		{
			if (columnIndex % 3 == 2)
			{
				columnIndex = columnIndex / 3 * 3 + 2;
				parent.RedOrDefault(dataGridView[columnIndex, rowIndex]);
			}
			for (int i = 0; i < 6; ++i)
			{
				int j = 0;
				for (int k = 0; k < 6; ++k)
				{
					if (k == i)
					{
						continue;
					}
					for (int l = 0; l < 6; ++l)
					{
						if (l == i || l == k)
						{
							continue;
						}
						DataGridViewCellStyle cs = dataGridView[3 * i + 2, j].Style;
						if (cs == selectCellStyle || cs == redSelectCellStyle)
						{
							return true;
						}
						++j;
					}
				}
			}
			return false;
		}
	}
}
