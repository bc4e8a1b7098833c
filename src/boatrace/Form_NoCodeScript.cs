using System.Windows.Forms;

namespace boatrace
{
    // Declared for the build only; filled by the no-code script issue.
    public class Form_NoCodeScript : Form
    {
        public enum Category
        {
            レース条件,
            買い目条件,
        }

        public enum MSG
        {
            INITIALIZE_SCRIPT = 9200,
            INITIALIZE_UIMAP,
            TERMINATE_SCRIPT,
        }

        static Form_NoCodeScript instance;
        public static Form_NoCodeScript GetInstance()
        {
            if (instance == null) instance = new Form_NoCodeScript();
            return instance;
        }

        public NoCodeScriptConfig localConfig = new NoCodeScriptConfig(Config.GetInstance(), "NoCodeScript");
        public object noCodeScript;
        public bool noMenu;
        public bool isRunning;

        public void Prepare() { }
        public void PostMessage(int msg, int wParam, int lParam) { }
        public void SendMessage(int msg, int wParam, int lParam) { }
    }
}
