/*
 * Builds a race-form page that runs a script the user picks against the current race and lists the
 * bets it returns. The constructor creates a six-column result grid, a script label, a script
 * picker and a run button, adds them to the parent form, and starts with voting off. Update
 * enables the run button from the race state and the chosen script. Clicking the button runs
 * Script.試行, fills the grid and reports the script's messages and run time. Candidate moves the
 * listed bets into the caller's grid and empties this one, Edited reloads the picker, and Dispose
 * removes and disposes each added control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Custom;

namespace boatrace
{
    //========================================================================================================================
    //
    //      class Page_スクリプト
    //
    //========================================================================================================================
    public class Page_スクリプト : Page
    {
        /// <summary>
        /// Filled from Script.スクリプト一覧; its text is the script name that the run button passes to
        /// Script.試行.
        /// </summary>
        private ComboBox comboBox_スクリプト;
        private Label label_スクリプト;
        private Button button_スクリプト実行;
        /// <summary>
        /// Every control this page adds to the parent form, in the order added; Dispose walks the
        /// same list to remove and dispose them.
        /// </summary>
        private List<Control> controls;

        //========================================================================================================================
        //
        //      constructor
        //
        //========================================================================================================================
        public Page_スクリプト( Form_レース parent ) : base( parent )
        {
            this.comboBox_スクリプト           = new ComboBox();
            this.label_スクリプト              = new Label();
            this.button_スクリプト実行         = new Button();

            ( (System.ComponentModel.ISupportInitialize)( this.dataGridView ) ).BeginInit();
            // Layout stays suspended while the controls are sized and added, and resumes only
            // after all four are in place.
            parent.SuspendLayout();
            // 
            // dataGridView
            // 
            this.dataGridView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            // Six text columns: bet type, combination, odds, amount, a fixed "00" column and
            // payout. CellPainting refers to them by index 3 and 4, and the alignment switch below
            // refers to them by header text.
            this.dataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            new System.Windows.Forms.DataGridViewTextBoxColumn(),
            new System.Windows.Forms.DataGridViewTextBoxColumn(),
            new System.Windows.Forms.DataGridViewTextBoxColumn(),
            new System.Windows.Forms.DataGridViewTextBoxColumn(),
            new System.Windows.Forms.DataGridViewTextBoxColumn(),
            new System.Windows.Forms.DataGridViewTextBoxColumn()});
            // The left edge at 82 leaves room for the 66-pixel label placed to the grid's left,
            // which therefore starts at x = 16.
            this.dataGridView.Location = new System.Drawing.Point(82, parent.subGridTop);
            this.dataGridView.RowTemplate.Height = 21;
            this.dataGridView.SelectionMode           = DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView.Size                    = new Size( 350, 600 );
            // The custom painting joins the amount and "00" columns so they read as one column.
            this.dataGridView.CellPainting           += new DataGridViewCellPaintingEventHandler( CellPainting );

            this.dataGridView.Columns[0].HeaderText   = "勝式";
            this.dataGridView.Columns[0].Width        = 57;

            this.dataGridView.Columns[1].HeaderText   = "組番";
            this.dataGridView.Columns[1].Width        = 54;

            this.dataGridView.Columns[2].HeaderText   = "オッズ";
            this.dataGridView.Columns[2].Width        = 64;

            this.dataGridView.Columns[3].HeaderText   = "購入金額";
            this.dataGridView.Columns[3].Width        = 51;

            // This column only ever holds the text "00". It is drawn flush after the amount with
            // no border between them, and its header is covered by the widened amount header.
            this.dataGridView.Columns[4].HeaderText   = "00";
            this.dataGridView.Columns[4].Width        = 25;

            this.dataGridView.Columns[5].HeaderText   = "払戻金額";
            this.dataGridView.Columns[5].Width        = 79;
            // 
            // label_スクリプト
            // 
            this.label_スクリプト.Anchor              = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label_スクリプト.AutoSize            = true;

            {
                // A bold copy of the label font, keeping its family, size, unit and character set.
                Font font = label_スクリプト.Font;

                // ラベルの文字太さ
                label_スクリプト.Font =
                     new Font( font.FontFamily,
                           font.Size,
                           FontStyle.Bold,
                           font.Unit,
                           font.GdiCharSet );
            }

            this.label_スクリプト.Text                = "スクリプト：";

            label_スクリプト.Size = new Size( 66, 12 );

            // The label's right edge lands on the grid's left edge, 8 pixels below the grid's
            // bottom.
            this.label_スクリプト.Location            = new Point( dataGridView.Left - label_スクリプト.Width, dataGridView.Bottom + 8 );
            // 
            // comboBox_スクリプト
            // 
            this.comboBox_スクリプト.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.comboBox_スクリプト.FormattingEnabled = true;
            {
                // If this returns null the picker stays empty, and the run button can never be
                // enabled, because Update requires a selected index.
                List<string> items = Script.スクリプト一覧( null );

                if( items != null )
                {
                    // The names are copied into an object array because Items.AddRange takes
                    // object[].
                    object[] items2 = new object[items.Count];

                    for( int loop = 0; loop < items.Count; loop++ )
                    {
                        items2[loop] = items[loop];
                    }

                    this.comboBox_スクリプト.Items.AddRange( items2 );
                }
            }

            // The picker sits 3 pixels above the label's top and spans the grid's full width.
            this.comboBox_スクリプト.Location = new System.Drawing.Point( dataGridView.Left, label_スクリプト.Top - 3 );
            this.comboBox_スクリプト.Size = new System.Drawing.Size( dataGridView.Width, 20 );
            this.comboBox_スクリプト.TabIndex = 35;
            this.comboBox_スクリプト.TextChanged += new System.EventHandler( this.comboBox_スクリプト_TextChanged );

            this.button_スクリプト実行.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // The button starts disabled; only Update turns it on.
            this.button_スクリプト実行.Enabled = false;
            this.button_スクリプト実行.FlatStyle = FlatStyle.System;

            {
                Font font = this.button_スクリプト実行.Font;

                // ボタンの文字サイズ
                this.button_スクリプト実行.Font =
                     new Font( font.FontFamily,
                           11.25F,
                           FontStyle.Bold,
                           font.Unit,
                           font.GdiCharSet );
            }

            this.button_スクリプト実行.Size              = new Size( 104, 28 );
            // The button's right edge is 3 pixels past the picker's right edge, and its top is 7
            // pixels below the picker.
            this.button_スクリプト実行.Location          = new System.Drawing.Point( comboBox_スクリプト.Right - button_スクリプト実行.Width + 3, comboBox_スクリプト.Bottom + 7 );
            this.button_スクリプト実行.TabIndex = 39;
            this.button_スクリプト実行.TabStop = true;
            this.button_スクリプト実行.Text = "スクリプト実行";
            this.button_スクリプト実行.UseVisualStyleBackColor = true;
            this.button_スクリプト実行.Click += new System.EventHandler( this.Button_スクリプト実行_Click );

            // The grid height is recomputed so the grid ends 35 pixels above the button. With the
            // nominal 20-pixel picker height, label top = grid bottom + 8, picker top = + 5 and
            // button top = + 32, so the 600-pixel height becomes 597.
            dataGridView.Height = (button_スクリプト実行.Top - 35 - dataGridView.Top);

            this.controls = new List<Control>()
            {
                this.dataGridView,
                this.label_スクリプト,
                this.comboBox_スクリプト,
                this.button_スクリプト実行,
            };

            foreach( Control control in this.controls )
            {
                // Null entries are skipped here and in Dispose alike.
                if( control == null ) continue;

                parent.Controls.Add( control );
            }

            ( (System.ComponentModel.ISupportInitialize)( this.dataGridView ) ).EndInit();
            parent.ResumeLayout( false );
            ControlUtil.DefaultSetting( this.dataGridView );

            // This is set after ControlUtil.DefaultSetting, so it stands whatever that call
            // assigns.
            this.dataGridView.MultiSelect =           true;

            {
                Font font = this.dataGridView.Font;

                // Every column gets a font at the configured emSize, keeping the grid font's
                // family, style and unit.
                font = new Font( font.FontFamily, Config.GetInstance().emSize, font.Style, font.Unit, font.GdiCharSet );

                for( int i = 0 ; i < this.dataGridView.ColumnCount ; i++ )
                {
                    // Sorting is off and the cells are read-only, so rows stay in the order the
                    // script returned them.
                    this.dataGridView.Columns[i].SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;

                    DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();

                    cellStyle.Font = font;

                    // Both selection colours are set to transparent instead of the default
                    // highlight.
                    cellStyle.SelectionForeColor = cellStyle.SelectionBackColor = Color.Transparent;

                    this.dataGridView.Columns[i].DefaultCellStyle = cellStyle;
                    this.dataGridView.Columns[i].ReadOnly = true;

                    // Alignment is chosen by header text: numbers go right, the "00" column goes
                    // left so it sits against the right-aligned amount, and the rest are centred.
                    switch( this.dataGridView.Columns[i].HeaderText )
                    {
                        case "オッズ":
                        case "購入金額":
                        case "払戻金額":
                            cellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                            break;

                        case "00":
                            cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                            break;

                        default:
                            cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                            break;
                    }
                }
            }
 
            // The grid starts with no rows.
            this.dataGridView.Rows.Clear();
            this.dataGridView.BringToFront();

            // Nothing is listed yet, so the page opens with 投票許可 given false.
            parent.投票許可( false, 0 );
        }
        //========================================================================================================================
        //
        //      Dispose
        //
        //========================================================================================================================
        public override void Dispose()
        {
            // Each control is removed from the parent before it is disposed; the list includes the
            // grid inherited from Page.
            foreach( Control control in this.controls )
            {
                if( control == null ) continue;

                parent.Controls.Remove( control );
                control.Dispose();
            }

            // Fields are cleared after disposal, and base.Dispose runs last.
            this.dataGridView =         null;

            this.label_スクリプト =     null;
            this.comboBox_スクリプト =  null;
            this.button_スクリプト実行 = null;

            base.Dispose();
        }
        //========================================================================================================================
        //
        //      Update
        //
        //========================================================================================================================
        public override void Update( int WParam = 255 )
        {
            // The button is enabled only when all three conditions hold. First, BrivoNia.isAuthOK
            // is set or the race's 締切予定時刻 is at or before now shifted by clockDelay milliseconds.
            // Second, a script is selected. Third, all five bet tables (三連単, 三連複, 二連単, 二連複, 単勝)
            // are non-null. WParam is not read, so any update call re-evaluates this.
            this.button_スクリプト実行.Enabled = ( Custom.BrivoNia.isAuthOK || parent.race.締切予定時刻 <= DateTime.Now.AddMilliseconds( レース情報.GetInstance().clockDelay ) ) && 0 <= this.comboBox_スクリプト.SelectedIndex && parent.race.三連単買い目s != null && parent.race.三連複買い目s != null && parent.race.二連単買い目s != null && parent.race.二連複買い目s != null && parent.race.単勝買い目s != null;
        }
        //========================================================================================================================
        //
        //      スクリプト編集済み()
        //
        //========================================================================================================================
        public override void Edited()
        {
            // The current text is remembered before the list is rebuilt, so a script that still
            // exists stays chosen.
            string select = this.comboBox_スクリプト.Text;

            List<string> scripts = Script.スクリプト一覧( null );

            this.comboBox_スクリプト.Items.Clear();

            foreach( string script in scripts )
            {
                this.comboBox_スクリプト.Items.Add( script );
            }

            // When the remembered name is no longer listed the text is cleared; if that changes
            // the text, TextChanged runs Update and the button is disabled.
            if( !scripts.Contains( select ) ) this.comboBox_スクリプト.Text = null;
        }
        //========================================================================================================================
        //
        //      Candidate
        //
        //========================================================================================================================
        public override void Candidate( DataGridView candidateGridView, int amount )
        {
            // Each listed row becomes a candidate row holding bet type, combination, odds, the
            // row's own amount, payout and a "削除" cell. The odds are parsed back from the padded
            // text, the "00" column is skipped, and the amount argument is not used.
            for( int i = 0 ; i < this.dataGridView.RowCount ; i++ )
            {
                candidateGridView.Rows.Add( new object[]
                {
                    this.dataGridView.Rows[i].Cells[0].Value,
                    this.dataGridView.Rows[i].Cells[1].Value,
                    double.Parse( (string)this.dataGridView.Rows[i].Cells[2].Value ),
                    this.dataGridView.Rows[i].Cells[3].Value,
                    this.dataGridView.Rows[i].Cells[5].Value,
                    "削除"
                } );
            }

            // After the hand-over the grid is empty and 投票許可 gets false, the same state as after a
            // run with no bets.
            this.dataGridView.Rows.Clear();

            parent.投票許可( false, 0 );
        }
        //========================================================================================================================
        //
        //      メンバ
        //
        //========================================================================================================================

        //----------------------------------------------------------------------------------------------------
        //      comboBox_スクリプト_TextChanged()
        //----------------------------------------------------------------------------------------------------
        private void comboBox_スクリプト_TextChanged( object sender, EventArgs e )
        {
            Update();
        }

        //----------------------------------------------------------------------------------------------------
        //      CellPainting()
        //----------------------------------------------------------------------------------------------------
        private void CellPainting( object sender, DataGridViewCellPaintingEventArgs e )
        {
            // For data rows only the border between the amount and "00" cells is removed. The
            // method then returns without setting Handled, so the grid paints the cell itself.
            if( -1 < e.RowIndex )
            {
                switch( e.ColumnIndex )
                {
                    case 3:
                        e.AdvancedBorderStyle.Right = DataGridViewAdvancedCellBorderStyle.None;
                        break;

                    case 4:
                        e.AdvancedBorderStyle.Left = DataGridViewAdvancedCellBorderStyle.None;
                        break;
                }

                return;
            }
            else
            {
                // The header row, including the top-left corner at column -1, is painted here, and
                // Handled is set at the end.
                switch( e.ColumnIndex )
                {
                    case 3:
                        DataGridView dataGridView = (DataGridView)sender;
                        Rectangle rect = e.CellBounds;

                        // The amount header is widened over the "00" column, moved 1 pixel left
                        // and made 1 pixel shorter so its frame overlaps the neighbouring grid
                        // lines; widths 51 + 25 give a 76-pixel header.
                        rect.Width += dataGridView.Columns[e.ColumnIndex + 1].Width;
                        rect.X -= 1;
                        rect.Height -= 1;

                        using( SolidBrush brush = new SolidBrush( e.CellStyle.BackColor ) )
                        {
                            e.Graphics.FillRectangle( brush, rect );

                            using( Pen pen = new Pen( dataGridView.GridColor ) )
                            {
                                e.Graphics.DrawRectangle( pen, rect );
                            }
                        }
 
                        // The text is moved down 1 pixel and centred in the merged rectangle.
                        rect.Y += 1;

                        // セルの値
                        TextRenderer.DrawText( e.Graphics, (string)e.Value, e.CellStyle.Font, rect, e.CellStyle.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter );
                        break;

                    case 4:
                        // Nothing is drawn for the "00" header, and Handled keeps the grid from
                        // painting over the merged amount header.
                        break;

                    default:
                        // All other header cells get the default painting.
                        e.Paint( e.ClipBounds, e.PaintParts );
                        break;
                }
            }

            e.Handled = true;
        }

        //----------------------------------------------------------------------------------------------------
        //      Button_スクリプト実行_Click()
        //----------------------------------------------------------------------------------------------------
        private void Button_スクリプト実行_Click( object sender, EventArgs e )
        {
            this.dataGridView.Rows.Clear();
            // The cleared bets can no longer be voted; a run that returns bets allows it again.
            parent.投票許可( false, 0 );

            // Timing starts here and ends right after Script.試行 returns.
            DateTime time = DateTime.Now;

            // Built from venue, race number with "R", and script name; it is used in the log line.
            string headMessage = " " + parent.race.開催場 + " " + parent.race.レース番号 + "R " + this.comboBox_スクリプト.Text;

            // Collects the script's output: list gathers message lines, and comment, when set,
            // heads the dialog text.
            ScriptSystem extra = new ScriptSystem();

            string errorMessage;

            // On failure this gives null, or bets whose データ is null, and errorMessage may hold the
            // reason.
            買い目 bets = Script.試行( parent.race, this.comboBox_スクリプト.Text, null, extra, out errorMessage, null );

            string timeMessage = ( DateTime.Now - time ).TotalMilliseconds + " msec";

            // The elapsed time and the header text are logged at information level.
            AppUtil.Put( AppUtil.information, timeMessage + " " + headMessage, 4437, "E:\\GitHub\\PrivateCode\\ALRERIA-DESIGN\\boatrace\\boatrace\\Form_レース.cs" );

            // The elapsed time is appended last, so it ends the dialog text.
            extra.list.Add( timeMessage );

            string message = string.Join( Environment.NewLine, extra.list );

            if ( bets != null && bets.データ != null )
            {
                foreach( 買い目データ bet in bets.データ )
                {
                    double oddsValue = bet.oddsValue;
                    int money = bet.金額;

                    // Odds are shown with one decimal below 1000 and none from 1000 up,
                    // right-aligned to five characters: 5.4 gives "  5.4" and 1234.0 gives "
                    // 1234". Payout is odds × amount × 10, rounded to an integer, then × 10; odds
                    // 5.4 and amount 1 give 54, shown as 540.
                    this.dataGridView.Rows.Add( new object[] { bet.kachishiki, bet.買い目, string.Format( "{0,5}", oddsValue.ToString( 1000.0 <= oddsValue ? "F0" : "F1" ) ), money, "00", (int)( oddsValue * money * 10 + 0.5 ) * 10 } );

                    // Odds of 1000 or more are shown in red.
                    if( 1000.0 <= oddsValue ) this.dataGridView[2, this.dataGridView.RowCount - 1].Style.ForeColor = Color.Red;
                }

                // A result with zero bets still shows the confirmation dialog but leaves voting
                // off.
                if( 0 < bets.データ数 )
                {
                    parent.投票許可( true, 0 );
                }

                // Clearing the current cell leaves no row highlighted after the fill.
                this.dataGridView.CurrentCell = null;

                // The script's comment, if any, comes first on its own line, followed by the
                // collected messages and the time.
                MessageBox.Show( ( string.IsNullOrEmpty( extra.comment ) ? null : extra.comment + Environment.NewLine ) + message, "確認", MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
            }
            else
            {
                // Without an error message the dialog shows the script's comment and messages;
                // with one, the error text takes the comment's place at the top.
                if( string.IsNullOrEmpty( errorMessage ) )
                {
                    MessageBox.Show( ( string.IsNullOrEmpty( extra.comment ) ? null : extra.comment + Environment.NewLine ) + message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
                else
                {
                    MessageBox.Show( errorMessage + Environment.NewLine +  message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
        }
    }
}
