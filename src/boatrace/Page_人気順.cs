/*
 * Shows the race form's shared racer grid and popularity grid for one bet type. It lists that
 * type's combinations ordered by odds and lets the user mark racers to exclude and combinations to
 * buy. Both grids and all cell styles come from the parent form, and a cell's state is held purely
 * by which style object it has, compared by reference. Init fills the racer rows and calls
 * SetVoteMethod, which sizes the popularity grid and calls Update; Update re-sorts and redraws the
 * odds while keeping marked combinations. Candidate moves marked combinations into the caller's
 * grid, and Dispose only hides the two grids.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace boatrace
{
    //========================================================================================================================
    //
    //      class Page_人気順
    //
    //========================================================================================================================
    public class Page_人気順 : Page
    {
        /// <summary>
        /// These style objects are shared with the form and compared by reference. selectCellStyle
        /// in a racer's column 7 means the racer is included; on a combination or odds cell it
        /// means the combination is marked for purchase.
        /// </summary>
        private DataGridViewCellStyle defaultCellStyle;
        private DataGridViewCellStyle selectCellStyle;
        private DataGridViewCellStyle redSelectCellStyle;
        private DataGridViewCellStyle enableCellStyle;
        private DataGridViewCellStyle disableCellStyle;
        private DataGridView racerGridView;
        private DataGridView popularityGridView;
        private DataGridViewCellStyle orderCellStyle;
        private DataGridViewCellStyle oddsCellStyle;
        private DataGridViewCellStyle redOddsCellStyle;
        /// <summary>
        /// The bet type shown; it sets the rows per column group and which bet table Update reads.
        /// </summary>
        private Kachishiki kachishiki;
        /// <summary>
        /// True sorts by ascending odds, false by descending odds.
        /// </summary>
        private bool popularity;

        //========================================================================================================================
        //
        //      constructor
        //
        //========================================================================================================================
        public Page_人気順( Form_レース parent, Kachishiki kachishiki, bool popularity ) : base( parent )
        {
            // This page uses no grid of its own, so the inherited grid field is null.
            this.dataGridView = null;

            parent.DefaultCellStyle初期化( out this.defaultCellStyle, out this.selectCellStyle, out this.redSelectCellStyle, out this.enableCellStyle, out this.disableCellStyle );
            // The racer and popularity grids are handed out by the parent rather than created
            // here.
            parent.人気順初期化( out this.racerGridView, out this.popularityGridView, out this.orderCellStyle, out this.oddsCellStyle, out this.redOddsCellStyle );

            this.kachishiki = kachishiki;
            this.popularity = popularity;

            Init();
        }
        //========================================================================================================================
        //
        //      Dispose
        //
        //========================================================================================================================
        public override void Dispose()
        {
            // The shared grids are only hidden; nothing is removed or disposed here.
            parent.SuspendLayout();

            this.racerGridView.Visible = false;
            this.popularityGridView.Visible = false;

            parent.ResumeLayout( false );
            parent.PerformLayout();
        }
        //========================================================================================================================
        //
        //      SetVoteMethod
        //
        //========================================================================================================================
        public void SetVoteMethod( Kachishiki kachishiki, bool popularity )
        {
            ( (System.ComponentModel.ISupportInitialize)( this.popularityGridView ) ).BeginInit();
            parent.SuspendLayout();

            int rows = 0;

            // The field is assigned inside the switch. Rows per column group are 20, 7, 10 or 5;
            // any other bet type gives 0 rows.
            switch( this.kachishiki = kachishiki )
            {
                case Kachishiki.三連単: rows = 20; break;
                case Kachishiki.三連複: rows = 7; break;
                case Kachishiki.二連単: rows = 10; break;
                case Kachishiki.二連複: rows = 5; break;
            }

            // The height fits the header, exactly rows rows and 2 border pixels; a 21-pixel row
            // and a 20-pixel header with 20 rows give 2 + 20 + 420 = 442.
            int height = 2 + this.popularityGridView.ColumnHeadersHeight + this.popularityGridView.RowTemplate.Height * rows;

            // Row visibility and size change only when the height differs, so a type with the same
            // row count leaves them as they are.
            if( this.popularityGridView.Height != height )
            {
                for( int i = 0 ; i < rows ; i++ )
                {
                    this.popularityGridView.Rows[i].Visible = true;
                }

                for( int i = rows ; i < this.popularityGridView.RowCount ; i++ )
                {
                    this.popularityGridView.Rows[i].Visible = false;
                }

                // The width is 3 border pixels plus every column's width.
                int width = 3;
                {
                    for( int i = 0 ; i < this.popularityGridView.ColumnCount ; i++ )
                    {
                        width += this.popularityGridView.Columns[i].Width;
                    }
                }

                this.popularityGridView.Size = new Size( width, height );
            }

            // Columns come in groups of three: rank, combination, odds. Selections are dropped in
            // every row, hidden ones too, when the bet type changes, so Update cannot carry them
            // over.
            for( int column = 0 ; column < this.popularityGridView.ColumnCount ; column += 3 )
            {
                for( int i = 0 ; i < this.popularityGridView.RowCount ; i++ )
                {
                    var s = this.popularityGridView[column + 1, i].Style;

                    if( s == this.selectCellStyle || s == this.redSelectCellStyle )
                    {
                        this.popularityGridView[column + 1, i].Style = this.enableCellStyle;
                        // Update rewrites the odds cells of the shown rows only, and Candidate reads
                        // every row.
                        this.popularityGridView[column + 2, i].Style = this.oddsCellStyle;
                    }
                }
            }

            // popularity is set after the clean-up. Update(255) then redraws in the new order; 255
            // sets every flag bit, so Update's bet-type check passes for all four types.
            this.popularity = popularity;

            ( (System.ComponentModel.ISupportInitialize)( this.popularityGridView ) ).EndInit();
            parent.ResumeLayout( false );
            parent.PerformLayout();

            Update( 255 );
        }
        //========================================================================================================================
        //
        //      Init
        //
        //========================================================================================================================
        public override void Init()
        {
            ( (System.ComponentModel.ISupportInitialize)( this.racerGridView ) ).BeginInit();
            parent.SuspendLayout();

            bool first = false;

            for( int column = 0 ; column < this.racerGridView.ColumnCount ; column++ )
            {
                // Only button columns are touched: the first becomes the visible "除外" column, 150
                // pixels wide, and any later ones are hidden.
                if( this.racerGridView.Columns[column].GetType() != typeof( DataGridViewButtonColumn ) ) continue;

                if( first )
                {
                    this.racerGridView.Columns[column].Visible = false;
                }
                else
                {
                    first = true;

                    this.racerGridView.Columns[column].Visible = true;
                    this.racerGridView.Columns[column].HeaderText = "除外";
                    this.racerGridView.Columns[column].Width = 150;
                }
            }

            // Row 6, the seventh row, is hidden, so six racer rows are shown.
            this.racerGridView.Rows[6].Visible = false;
            this.racerGridView.Visible = true;

            {
                int width = 3;
                {
                    for( int i = 0 ; i < this.racerGridView.ColumnCount ; i++ )
                    {
                        if( this.racerGridView.Columns[i].Visible ) width += this.racerGridView.Columns[i].Width;
                    }
                }

                // The width counts visible columns only. The height is header plus rows plus 2
                // pixels, counting one row fewer when column 10 is hidden.
                this.racerGridView.Size = new Size( width, 2 + this.racerGridView.ColumnHeadersHeight + this.racerGridView.RowTemplate.Height * ( this.racerGridView.RowCount - ( !this.racerGridView.Columns[10].Visible ? 1 : 0 ) ) );
            }

            for( int i = 0 ; i < 6 ; i++ )
            {
                // Column 7 is reset on every Init: selectCellStyle (included) for racers who are
                // present, disableCellStyle for 欠場 racers. Update treats any other style as
                // excluded.
                this.racerGridView[7, i].Style = parent.race.選手s[i].欠場 ? this.disableCellStyle : this.selectCellStyle;

                // Name and details are rewritten only when the registration number in column 3
                // differs, so a repeat Init for the same racers keeps those cells.
                if( this.racerGridView[3, i].Value != null && (int)this.racerGridView[3, i].Value == parent.race.選手s[i].登録番号 ) continue;

                this.racerGridView[1, i].Value = parent.race.選手s[i].氏名;
                this.racerGridView[2, i].Value = parent.race.選手s[i].級別;
                this.racerGridView[3, i].Value = parent.race.選手s[i].登録番号;

                // Age, branch and 出身地 are shown only once 出身地 is known. Otherwise they are
                // cleared, and Update fills them when it arrives.
                if( !string.IsNullOrEmpty( parent.race.選手s[i].出身地 ) )
                {
                    this.racerGridView[4, i].Value = parent.race.選手s[i].年齢;
                    this.racerGridView[5, i].Value = parent.race.選手s[i].支部;
                    this.racerGridView[6, i].Value = parent.race.選手s[i].出身地;
                }
                else
                {
                    this.racerGridView[4, i].Value = this.racerGridView[5, i].Value = this.racerGridView[6, i].Value = null;
                }
            }

            ( (System.ComponentModel.ISupportInitialize)( this.racerGridView ) ).EndInit();
            parent.ResumeLayout( false );
            parent.PerformLayout();

            // SetVoteMethod sizes the popularity grid and calls Update, so the grid is filled
            // before it is shown.
            SetVoteMethod( this.kachishiki, this.popularity );

            this.popularityGridView.Visible = true;

            this.popularityGridView.CurrentCell = null;
            this.racerGridView.CurrentCell = null;
        }
        //========================================================================================================================
        //
        //      Update
        //
        //========================================================================================================================
        public override void Update( int WParam = 255 )
        {
            // WParam is a set of bits. Bit 1 refreshes racer data, and bits 8, 16, 32 and 64 allow
            // redrawing 三連単, 三連複, 二連単 and 二連複. A call whose bit for the current type is clear
            // returns after the racer part.
            if( ( WParam & 1 ) != 0 )
            {
                for( int n = 0 ; n < 6 ; n++ )
                {
                    if( parent.race.選手s[n].欠場 )
                    {
                        // An absent racer is greyed, which also counts as excluded below; this
                        // method never sets the style back.
                        this.racerGridView[7, n].Style = this.disableCellStyle;
                    }

                    // Details are filled only while column 6 is still empty and 出身地 has arrived.
                    if( this.racerGridView[6, n].Value == null && !string.IsNullOrEmpty( parent.race.選手s[n].出身地 ) )
                    {
                        this.racerGridView[4, n].Value = parent.race.選手s[n].年齢;
                        this.racerGridView[5, n].Value = parent.race.選手s[n].支部;
                        this.racerGridView[6, n].Value = parent.race.選手s[n].出身地;
                    }
                }
            }

            int rows = 0;
            IReadOnlyDictionary<string, データ> 買い目s = null;

            switch( this.kachishiki )
            {
                case Kachishiki.三連単:
                    if( ( WParam & 8 ) == 0 ) return;
                    買い目s = parent.race.三連単買い目s;
                    rows = 20;
                    break;

                case Kachishiki.三連複:
                    if( ( WParam & 16 ) == 0 ) return;
                    買い目s = parent.race.三連複買い目s;
                    rows = 7;
                    break;

                case Kachishiki.二連単:
                    if( ( WParam & 32 ) == 0 ) return;
                    買い目s = parent.race.二連単買い目s;
                    rows = 10;
                    break;

                case Kachishiki.二連複:
                    if( ( WParam & 64 ) == 0 ) return;
                    買い目s = parent.race.二連複買い目s;
                    rows = 5;
                    break;
            }

            int row = 0;
            int column = 0;

            if( 買い目s != null )
            {
                // Combinations with equal odds have no fixed order, because List.Sort is not
                // stable.
                List<データ> 人気順list = 買い目s.Values.ToList();

                if( this.popularity )
                {
                    人気順list.Sort( delegate ( データ data1, データ data2 )
                    {
                        return data1.オッズ.CompareTo( data2.オッズ );
                    } );
                }
                else
                {
                    人気順list.Sort( delegate ( データ data1, データ data2 )
                    {
                        return data2.オッズ.CompareTo( data1.オッズ );
                    } );
                }

                // Collects the combinations currently marked, read from the combination cells of
                // the shown rows; each column group is read up to its first empty cell. They are
                // marked again wherever they land after re-sorting.
                HashSet<string> was = new HashSet<string>();

                for( int column2 = 0 ; column2 < this.popularityGridView.ColumnCount ; column2 += 3 )
                {
                    for( int i = 0 ; i < rows ; i++ )
                    {
                        if( string.IsNullOrEmpty( (string)this.popularityGridView[column2 + 1, i].Value ) ) break;

                        var s = this.popularityGridView[column2 + 1, i].Style;

                        if( s == this.selectCellStyle || s == this.redSelectCellStyle ) was.Add( (string)this.popularityGridView[column2 + 1, i].Value );
                    }
                }

                HashSet<string> excludeds = new HashSet<string>();

                // Racer numbers are 1-based strings, so row 0 is "1". Any row whose column 7 cell
                // is not selectCellStyle, whether absent or excluded by the user, is excluded.
                for( int i = 0 ; i < this.racerGridView.RowCount ; i++ )
                {
                    if( this.racerGridView[7, i].Style != this.selectCellStyle ) excludeds.Add( ( i + 1 ).ToString() );
                }

                row = column = 0;

                int popularity = 1;

                foreach( var data in 人気順list )
                {
                    bool exclude = false;

                    foreach( string racerNumber in excludeds )
                    {
                        // This is a plain substring test: with racer 3 excluded, any combination
                        // text containing "3" is skipped.
                        if( data.買い目.Contains( racerNumber ) )
                        {
                            exclude = true;

                            break;
                        }
                    }

                    if( !exclude )
                    {
                        DataGridViewCell cellA = this.popularityGridView[column, row];
                        DataGridViewCell cellB = this.popularityGridView[column + 1, row];
                        DataGridViewCell cellC = this.popularityGridView[column + 2, row];

                        // Ranks count only the combinations shown, so exclusions renumber the rest
                        // from 1.
                        cellA.Value = popularity++;
                        cellB.Value = data.買い目;
                        cellC.Value = data.オッズ;

                        cellA.Style = this.defaultCellStyle;

                        // Marked status follows the combination text, not the cell position,
                        // across redraws.
                        if( was.Contains( data.買い目 ) )
                        {
                            cellB.Style = this.selectCellStyle;
                            cellC.Style = 1000.0 <= data.オッズ ? this.redSelectCellStyle : this.selectCellStyle;
                        }
                        else
                        {
                            cellB.Style = this.enableCellStyle;
                            cellC.Style = 1000.0 <= data.オッズ ? this.redOddsCellStyle : this.oddsCellStyle;
                        }

                        // Cells fill down each group of three columns, and after rows entries the
                        // fill moves to the next group. Once all groups are full the rest of the
                        // list is dropped. For 二連複 with 5 rows, the sixth entry goes to row 0 of
                        // columns 3 to 5.
                        if( rows <= ++row )
                        {
                            row = 0;
                            column += 3;

                            if( this.popularityGridView.ColumnCount <= column ) break;
                        }
                    }
                }
            }

            // Cells after the last entry, through the last group, are cleared and disabled. With
            // no bet table loaded, row and column are still 0, so every shown cell is cleared.
            // Rows from rows onward are not touched.
            while( row < rows && column < this.popularityGridView.ColumnCount )
            {
                DataGridViewCell cellA = this.popularityGridView[column, row];
                DataGridViewCell cellB = this.popularityGridView[column + 1, row];
                DataGridViewCell cellC = this.popularityGridView[column + 2, row];

                cellA.Value = cellB.Value = cellC.Value = null;
                cellA.Style = cellB.Style = cellC.Style = this.disableCellStyle;

                if( rows <= ++row )
                {
                    row = 0;
                    column += 3;
                }
            }
        }
        //========================================================================================================================
        //
        //      Candidate
        //
        //========================================================================================================================
        public override void Candidate( DataGridView candidateGridView, int amount )
        {
            // Every row is scanned, hidden ones included. The odds cell's style decides whether a
            // combination is marked, and marked cells are set back to unmarked before being
            // copied.
            for( int column = 0 ; column < this.popularityGridView.ColumnCount ; column += 3 )
            {
                for( int row = 0 ; row < this.popularityGridView.RowCount ; row++ )
                {
                    DataGridViewCell cell = this.popularityGridView[column + 2, row];

                    if( cell.Style == this.selectCellStyle )
                    {
                        cell.Style = this.oddsCellStyle;
                    }
                    else if( cell.Style == this.redSelectCellStyle )
                    {
                        cell.Style = this.redOddsCellStyle;
                    }
                    else continue;

                    this.popularityGridView[column + 1, row].Style = this.enableCellStyle;

                    // Payout uses the same rounding as the script page: odds 12.3 and amount 2
                    // give 246, shown as 2460.
                    candidateGridView.Rows.Add( new object[]
                    {
                        this.kachishiki,
                        this.popularityGridView[column + 1, row].Value,
                        cell.Value,
                        amount,
                        (int)((double)cell.Value * amount * 10 + 0.5) * 10,
                        "削除"
                    } );
                }
            }

            // Voting is switched off once the marked bets have been handed over.
            parent.投票許可( false, 0 );

            // Any racer cell holding enableCellStyle is set back to selectCellStyle; for column 7
            // this means the racer counts as included again at the next Update.
            for( int row = 0 ; row < this.racerGridView.RowCount ; row++ )
            {
                for( int column = 0 ; column < this.racerGridView.ColumnCount ; column++ )
                {
                    if( this.racerGridView[column, row].Style == this.enableCellStyle ) this.racerGridView[column, row].Style = this.selectCellStyle;
                }
            }

            // No current cell is left highlighted in the racer grid.
            this.racerGridView.CurrentCell = null;
        }
    }
}
