/*
 * A single window lets the user assemble named scripts from condition tabs, and an inner
 * ImitationScript runs those scripts for the kernel. The main window's NOCODE_SCRIPT_START calls
 * Prepare to register the condition types. INITIALIZE_UIMAP then builds the menus and loads the
 * script list, INITIALIZE_SCRIPT reloads the list, and TERMINATE_SCRIPT stops the scripts running.
 * Saving stores each tab as a list of category name, key and ToText line in
 * localConfig.userScripts, and both showing and running a script read them back through
 * Conditions. A user close only hides the window, so the runner and the saved scripts outlive it.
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
    /// The window in which the user puts scripts together from conditions, and the script object
    /// that runs them. A script is saved in the settings file as its list of conditions, each the
    /// condition's kind, key and text.
    /// </summary>
    public class Form_NoCodeScript : MessageForm
    {
        public enum Category
        {
            レース条件,
            買い目条件,
        }

        public enum MSG
        {
            /// <summary>
            /// These are posted to this window and numbered from 9200, apart from the main window's
            /// message numbers.
            /// </summary>
            INITIALIZE_SCRIPT = 9200,
            INITIALIZE_UIMAP,
            TERMINATE_SCRIPT,
        }

        static Form_NoCodeScript instance;

        /// <summary>The one instance, made on the window thread at start.</summary>
        public static Form_NoCodeScript GetInstance()
        {
            if (instance == null) instance = new Form_NoCodeScript();
            return instance;
        }

        public NoCodeScriptConfig localConfig;
        public readonly ImitationScript noCodeScript;
        /// <summary>True while no condition is registered.</summary>
        public bool noMenu = true;
        /// <summary>Set by the kernel while it runs the scripts.</summary>
        public bool isRunning;

        readonly List<ConditionMenuItem> menuItems = new List<ConditionMenuItem>();
        readonly MenuStrip menu = new MenuStrip();
        readonly ListBox listBox_スクリプト = new ListBox();
        readonly TextBox textBox_名前 = new TextBox();
        readonly TabControl tabControl = new TabControl();

        Form_NoCodeScript()
        {
            localConfig = new NoCodeScriptConfig(Config.GetInstance(), "NoCodeScript");
            // The runner gets this form, so it reads the saved scripts and isRunning live.
            noCodeScript = new NoCodeScript(this);
            Text = "ノーコードスクリプト";
            Size = new Size(720, 520);

            listBox_スクリプト.Location = new Point(12, 36);
            listBox_スクリプト.Size = new Size(180, 380);
            // Selecting a name loads its conditions into tabs, replacing whatever tabs were open.
            listBox_スクリプト.SelectedIndexChanged += (s, e) => { if (listBox_スクリプト.SelectedItem != null) 表示((string)listBox_スクリプト.SelectedItem); };
            textBox_名前.Location = new Point(12, 424);
            textBox_名前.Width = 180;
            var save = new Button { Text = "保存", Location = new Point(12, 452) };
            save.Click += (s, e) => 保存();
            var delete = new Button { Text = "削除", Location = new Point(96, 452) };
            delete.Click += (s, e) => 削除();
            var removeCondition = new Button { Text = "条件を外す", Location = new Point(204, 452), AutoSize = true };
            // The removed tab is disposed. The change reaches the settings only when the script is
            // saved again.
            removeCondition.Click += (s, e) => { if (tabControl.SelectedTab != null) { var tab = tabControl.SelectedTab; tabControl.TabPages.Remove(tab); tab.Dispose(); } };
            tabControl.Location = new Point(204, 36);
            tabControl.Size = new Size(490, 408);

            Controls.AddRange(new Control[] { listBox_スクリプト, textBox_名前, save, delete, removeCondition, tabControl, menu });
            MainMenuStrip = menu;

            if (localConfig.left != int.MinValue && localConfig.width > 0)
            {
                // StartPosition must be Manual for the Bounds set next to be used when the window
                // is first shown.
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(localConfig.left, localConfig.top, localConfig.width, localConfig.height);
                WindowState = localConfig.windowState;
            }
            ResizeEnd += (s, e) => 位置保存();
            FormClosing += (s, e) =>
            {
                // The window stays for the kernel's script; closing only hides it.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    位置保存();
                    localConfig.Save();
                    Hide();
                }
            };
            // Creating the handle here lets the window receive posted messages before it is ever
            // shown.
            CreateHandle();
        }

        void 位置保存()
        {
            localConfig.windowState = WindowState;
            // A maximized or minimized window keeps the last normal bounds, so restoring it brings
            // back its earlier size.
            if (WindowState != FormWindowState.Normal) return;
            localConfig.left = Left;
            localConfig.top = Top;
            localConfig.width = Width;
            localConfig.height = Height;
        }

        /// <summary>
        /// Registers the conditions the program has (NOCODE_SCRIPT_START).
        /// </summary>
        public void Prepare()
        {
            if (TabPage_レース条件.Register(TabPage_会場条件.KEY, typeof(TabPage_会場条件)))
                menuItems.Add(new ConditionMenuItem(Category.レース条件, true, typeof(TabPage_会場条件), TabPage_会場条件.KEY, "会場が含まれる/含まれないレース"));
            if (TabPage_買い目条件.Register(TabPage_組番条件.KEY, typeof(TabPage_組番条件)))
                menuItems.Add(new ConditionMenuItem(Category.買い目条件, true, typeof(TabPage_組番条件), TabPage_組番条件.KEY, "組番を金額付きで追加/除去"));
            // noMenu is true only when the two registries' counts add up to zero.
            noMenu = TabPage_レース条件.Count + TabPage_買い目条件.Count == 0;
        }

        protected override void OnMessage(int msg, int wParam, int lParam)
        {
            switch (msg)
            {
                case (int)MSG.INITIALIZE_UIMAP:
                    // Only INITIALIZE_UIMAP rebuilds the menus. Both messages clear the tabs and
                    // reload the script names.
                    メニュー作成();
                    スクリプト読込();
                    break;
                case (int)MSG.INITIALIZE_SCRIPT:
                    スクリプト読込();
                    break;
                case (int)MSG.TERMINATE_SCRIPT:
                    // With isRunning false, the runner answers every race with the stopped reason
                    // until the kernel sets it again.
                    isRunning = false;
                    条件クリア();
                    break;
            }
        }

        /// <summary>
        /// The condition menus, one a category, from the registered conditions; their keys are
        /// published and recorded in the settings.
        /// </summary>
        void メニュー作成()
        {
            menu.Items.Clear();
            // The published lists are rebuilt from scratch each time, while recordedIDs only
            // grows, so a key stays recorded after its condition stops being effective.
            localConfig.publishedRcMenu.Clear();
            localConfig.publishedBtMenu.Clear();
            foreach (Category category in Enum.GetValues(typeof(Category)))
            {
                var top = new ToolStripMenuItem(category + "追加");
                foreach (var item in menuItems.Where(m => m.Category == category && m.isEffective))
                {
                    var entry = new ToolStripMenuItem(item.Name) { ToolTipText = item.Description };
                    // C# scopes the foreach variable to each iteration, so each handler adds its
                    // own condition.
                    entry.Click += (s, e) => 条件追加(item.Category, item.Name);
                    top.DropDownItems.Add(entry);
                    (category == Category.レース条件 ? localConfig.publishedRcMenu : localConfig.publishedBtMenu).Add(item.Name);
                    if (!localConfig.recordedIDs.Contains(item.Name)) localConfig.recordedIDs.Add(item.Name);
                }
                menu.Items.Add(top);
            }
            localConfig.publishedRcMenuToXML();
            localConfig.publishedBtMenuToXML();
            localConfig.recordedIDsSave();
        }

        void スクリプト読込()
        {
            条件クリア();
            listBox_スクリプト.Items.Clear();
            listBox_スクリプト.Items.AddRange(localConfig.userScripts.Keys.Cast<object>().ToArray());
            スクリプト一覧更新();
        }

        /// <summary>The main window lists the script names, these included.</summary>
        static void スクリプト一覧更新() => Form_メイン.Instance?.PostMessage((int)Form_メイン.MSG.UPDATE_SCRIPT_DETAIL, 0, 0);

        void 条件クリア()
        {
            // ToList takes a copy so that tabs can be removed while iterating, and Dispose frees
            // each removed page's controls.
            foreach (TabPage tab in tabControl.TabPages.Cast<TabPage>().ToList())
            {
                tabControl.TabPages.Remove(tab);
                tab.Dispose();
            }
        }

        ConditionTab 条件追加(Category category, string key)
        {
            return category == Category.レース条件 ? TabPage_レース条件.AddPage(tabControl, key) : TabPage_買い目条件.AddPage(tabControl, key);
        }

        /// <summary>Shows the script's conditions as tabs, in order.</summary>
        void 表示(string name)
        {
            条件クリア();
            textBox_名前.Text = name;
            foreach (var condition in Conditions(name))
            {
                // Categories are stored through ToString, so Enum.Parse turns them back. A null
                // page from 条件追加 is skipped by the null-conditional call.
                var page = 条件追加((Category)Enum.Parse(typeof(Category), condition[0]), condition[1]);
                page?.FromText(CSV.ReadFields(condition[2]));
            }
        }

        void 保存()
        {
            string name = textBox_名前.Text.Trim();
            if (name.Length == 0) return;
            // Saving replaces any script of the same name. Tabs are written in their current
            // order, which is the order the runner applies them. Every tab must be a ConditionTab
            // for the cast to succeed.
            localConfig.userScripts[name] = tabControl.TabPages.Cast<ConditionTab>().Select(tab => (object)new List<object>
            {
                (tab is TabPage_レース条件 ? Category.レース条件 : Category.買い目条件).ToString(), tab.key, tab.ToText()
            }).ToList();
            localConfig.userScriptsSave();
            if (!listBox_スクリプト.Items.Contains(name)) listBox_スクリプト.Items.Add(name);
            スクリプト一覧更新();
        }

        void 削除()
        {
            string name = textBox_名前.Text.Trim();
            // A false result from Remove means there is no such script, and then nothing changes.
            if (!localConfig.userScripts.Remove(name)) return;
            localConfig.userScriptsSave();
            listBox_スクリプト.Items.Remove(name);
            条件クリア();
            スクリプト一覧更新();
        }

        /// <summary>The script's conditions: kind, key and text.</summary>
        List<string[]> Conditions(string name)
        {
            if (!localConfig.userScripts.TryGetValue(name, out object list)) return null;
            // Each stored condition is a list of three strings; for example, a venue condition
            // reads レース条件, 会場 and its CSV line.
            return ((List<object>)list).Select(c => ((List<object>)c).Cast<string>().ToArray()).ToList();
        }

        /// <summary>
        /// The user's scripts as the kernel runs them: the race conditions in order, the first
        /// that fails giving its reason, then the bet conditions into the 買い目.
        /// </summary>
        class NoCodeScript : ImitationScript
        {
            readonly Form_NoCodeScript form;
            public NoCodeScript(Form_NoCodeScript form) { this.form = form; }

            public override List<string> GetNames() => form.localConfig.userScripts.Keys.ToList();

            public override string RaceCondition(string スクリプト名, レースビュー 選択レース)
            {
                // Every script fails while the kernel is not running them, so no bet comes from a
                // stopped window.
                if (!form.isRunning) return "ノーコードスクリプト停止中";
                foreach (var condition in form.Conditions(スクリプト名).Where(c => c[0] == Category.レース条件.ToString()))
                {
                    var page = TabPage_レース条件.GetPage(condition[1]);
                    if (page == null) return $"{condition[1]} 未登録";
                    // Each page from GetPage serves one condition and is disposed right away.
                    using (page)
                    {
                        string reason = page.RaceCondition(CSV.ReadFields(condition[2]), 選択レース);
                        if (reason != null) return reason;
                    }
                }
                return null;
            }

            public override string ExecScript(string スクリプト名, レースビュー 選択レース, 買い目 買い目リスト, ScriptSystem ss, string 引数)
            {
                // A failing race condition stops the run before any bet condition touches the
                // lists.
                string reason = RaceCondition(スクリプト名, 選択レース);
                if (reason != null) return reason;
                var 買い目s = new List<string>();
                var 資金s = new List<int>();
                // The bet conditions share 買い目s and 資金s, so each one sees what the earlier ones
                // added. For example, 追加 of 1-2-3 at 100 followed by 除去 of 1-2-3 leaves both lists
                // empty.
                foreach (var condition in form.Conditions(スクリプト名).Where(c => c[0] == Category.買い目条件.ToString()))
                {
                    var page = TabPage_買い目条件.GetPage(condition[1]);
                    if (page == null) return $"{condition[1]} 未登録";
                    using (page)
                    {
                        reason = page.TicketCreator(true, CSV.ReadFields(condition[2]), 選択レース, 買い目s, 資金s);
                        if (reason != null) return reason;
                    }
                }
                // Only now do the gathered combinations reach 買い目リスト. A refused one is noted in
                // ss.list while the rest still go in, and the run still returns null.
                for (int i = 0; i < 買い目s.Count; i++)
                {
                    if (!買い目リスト.追加(買い目s[i], 資金s[i])) ss.list.Add($"{買い目s[i]} {資金s[i]}円 追加不可");
                }
                ss.comment = スクリプト名;
                return null;
            }
        }
    }
}
