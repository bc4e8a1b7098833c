using System.Collections.Generic;
using System.Windows.Forms;

namespace boatrace
{
    // Declared for the build only; filled by the race window issue.
    public class Form_レース : Form
    {
        public enum Param
        {
            COM予想 = 1,
            直前情報 = 2,
            オッズ表 = 8 | 16 | 32 | 64 | 128,
        }

        public レース race;
        public Form_メイン form_メイン;
        public int subGridTop;
        public int subGridTop2;
        public bool 直前情報;
        public bool 予約投票;
        public VoteMethod votemethod;
        public Kachishiki kachishiki;

        public Form_レース(レース race, Form_メイン form_メイン) { this.race = race; this.form_メイン = form_メイン; }
        public void PostMessage(int msg, int wParam, int lParam) { }
        public void DefaultCellStyle初期化(out DataGridViewCellStyle defaultCellStyle, out DataGridViewCellStyle selectCellStyle, out DataGridViewCellStyle redSelectCellStyle, out DataGridViewCellStyle enableCellStyle, out DataGridViewCellStyle disableCellStyle)
        {
            defaultCellStyle = selectCellStyle = redSelectCellStyle = enableCellStyle = disableCellStyle = null;
        }
        public void 組番投票初期化(out DataGridViewCellStyle redCellStyle, out CheckBox checkBox_差分, out DataGridView racerGridView, out DataGridView oddsDataGrid_3, out DataGridView oddsDataGrid_2)
        {
            redCellStyle = null; checkBox_差分 = null; racerGridView = oddsDataGrid_3 = oddsDataGrid_2 = null;
        }
        public void 人気順初期化(out DataGridView racerGridView, out DataGridView popularityGridView, out DataGridViewCellStyle orderCellStyle, out DataGridViewCellStyle oddsCellStyle, out DataGridViewCellStyle redOddsCellStyle)
        {
            racerGridView = popularityGridView = null; orderCellStyle = oddsCellStyle = redOddsCellStyle = null;
        }
        public void 投票許可(bool enable, int count = 0) { }
        public void 投票不可(bool disable) { }
        public void Recalculation() { }
        public void COM予想(List<string> forcus) { }
        public void RedOrDefault(DataGridViewCell cell, object odds = null) { }
        public void OverDataGridView(DataGridView grid) { }
    }

    // Declared for the build only; filled by the race window issue.
    public class Form_引数 : Form
    {
        public Form_引数(投票 vote) { }
        public string GetArgument() { return null; }
    }
}
