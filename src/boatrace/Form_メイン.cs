using System.Windows.Forms;

namespace boatrace
{
    // Declared for the build only; filled by the main window issue.
    public class Form_メイン : Form
    {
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

        public const string SCRIPT = "SCRIPT";

        public void PostMessage(int msg, int wParam, int lParam) { }
        public void SendMessage(int msg, int wParam, int lParam) { }
        public bool BootForm_レース(レース race) { return false; }
        public void PostRescheduled() { }
        public void PostLimitAmount() { }
        public void 投票失敗時_再生() { }
        public void 投票成立時_再生() { }
    }
}
