/*
 * Builds condition tab pages that carry a registry key and write their settings to and from text.
 * TabPage_買い目条件 and TabPage_レース条件 each keep their own static registry, which maps a key to a
 * type's constructor that takes one string. GetPage calls that constructor with the key to make a
 * new page. AddPage then attaches the page to a TabControl and runs InitializeComponent and then
 * AfterInitializeComponent. The two registries are separate fields, so the same key can be
 * registered in both.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace boatrace
{
    public abstract class ConditionTab : TabPage
    {
        #region 定数
        public const string REMOVE = "除去";
        public const string ADD = "追加";

        public const string INCLUDED = "含まれる";
        public const string NOT_INCLUDED = "含まれない";
        #endregion

        #region プロパティ
        /// <summary>
        /// The key the page was built from; GetPage passes the registry key straight into the
        /// constructor, so it ends up here.
        /// </summary>
        public string key { get; protected set; }
        public TabControl parent { get; set; }
        #endregion

        #region コンストラクタ
        public ConditionTab(string key)
        {
            this.key = key;
        }
        #endregion

        #region 基底メソッド
        // 子インスタンスのプロパティ設定と、イベント登録は入れ物の中で行う。
        protected static void AddPage(TabControl parent, ConditionTab tabPage)
        {
            // The page gets parent and joins parent.Controls before InitializeComponent runs, so a
            // subclass's initialization can already use both.
            tabPage.parent = parent;
            parent.Controls.Add(tabPage);
            tabPage.InitializeComponent();
            tabPage.AfterInitializeComponent();
        }
        /// <summary>
        /// Empty by default; an override runs after InitializeComponent, when the page's controls
        /// already exist.
        /// </summary>
        public virtual void AfterInitializeComponent()
        {
        }
        #endregion

        #region 抽象メソッド
        // インスタンスのUniqueなプロパティ設定。子インスタンスの初期化メソッド内でイベント登録。
        public abstract void InitializeComponent();
        public abstract string ToText();
        /// <summary>
        /// Each subclass decides how its settings map onto the string produced by ToText and the
        /// array given to FromText.
        /// </summary>
        public abstract void FromText(string[] ary);
        #endregion
    }

    public abstract class TabPage_買い目条件 : ConditionTab
    {
        #region ファクトリーメソッド
        /// <summary>
        /// Shared by every TabPage_買い目条件 subclass; each public member locks on this dictionary,
        /// except Clear.
        /// </summary>
        static Dictionary<string, System.Reflection.ConstructorInfo> dic = new Dictionary<string, System.Reflection.ConstructorInfo>();
        public static int Count
        {
            get
            {
                lock (dic)
                {
                    return dic.Count;
                }
            }
        }

        // 登録済みKeyが入ってたら、falseを返す。
        public static bool Register(string key, Type type)
        {
            lock (dic)
            {
                // result is true only for a new key. Registering the same key twice returns true
                // and then false, and the first constructor is kept.
                bool result;
                if (result = !dic.ContainsKey(key))
                {
                    dic[key] = type.GetConstructor(new Type[] { typeof(string) });
                }
                return result;
            }
        }

        public static bool isRegister(string key)
        {
            lock (dic)
            {
                return dic.ContainsKey(key);
            }
        }

        public static TabPage_買い目条件 GetPage(string key)
        {
            lock (dic)
            {
                // Each call invokes the stored constructor, so every call returns a new page
                // instance; an unregistered key returns null.
                return (dic.ContainsKey(key)) ? (TabPage_買い目条件)dic[key].Invoke(new object[] { key }) : null;
            }
        }

        public static TabPage_買い目条件 AddPage(TabControl parent, string key)
        {
            var result = GetPage(key);
            if (result != null)
            {
                // This calls the protected ConditionTab.AddPage, so parent is set and both
                // initialization steps run. For an unknown key the TabControl is left untouched
                // and null is returned.
                AddPage(parent, result);
            }
            return result;
        }

        public static void Clear()
        {
            // After this, GetPage returns null for every key until types are registered again.
            dic.Clear();
        }
        #endregion

        public TabPage_買い目条件(string key) : base(key) { }
        /// <summary>
        /// Each subclass gets a mode flag, the stored text fields, the selected レースビュー and two
        /// lists passed by reference. The returned string's meaning is up to the subclass.
        /// </summary>
        public abstract string TicketCreator(bool mode, string[] ary, レースビュー 選択レース, List<string> 買い目s, List<int> 資金s);
        public virtual bool is直接資金指定(string[] ary, out bool is資金配分)
        {
            // Default: reports no direct amount and sets is資金配分 to true; subclasses override both.
            is資金配分 = true;
            return false;
        }
    }

    public abstract class TabPage_レース条件 : ConditionTab
    {
        #region ファクトリーメソッド
        /// <summary>
        /// Same registry pattern as TabPage_買い目条件, but held in a separate static dictionary.
        /// </summary>
        static Dictionary<string, System.Reflection.ConstructorInfo> dic = new Dictionary<string, System.Reflection.ConstructorInfo>();
        public static int Count
        {
            get
            {
                lock (dic)
                {
                    return dic.Count;
                }
            }
        }

        // 登録済みKeyが入ってたら、falseを返す。
        public static bool Register(string key, Type type)
        {
            lock (dic)
            {
                bool result;
                if (result = !dic.ContainsKey(key))
                {
                    dic[key] = type.GetConstructor(new Type[] { typeof(string) });
                }
                return result;
            }
        }

        public static bool isRegister(string key)
        {
            lock (dic)
            {
                return dic.ContainsKey(key);
            }
        }

        public static TabPage_レース条件 GetPage(string key)
        {
            lock (dic)
            {
                return (dic.ContainsKey(key)) ? (TabPage_レース条件)dic[key].Invoke(new object[] { key }) : null;
            }
        }

        public static TabPage_レース条件 AddPage(TabControl parent, string key)
        {
            var result = GetPage(key);
            if (result != null)
            {
                AddPage(parent, result);
            }
            return result;
        }

        public static void Clear()
        {
            dic.Clear();
        }
        #endregion

        public TabPage_レース条件(string key) : base(key) { }

        /// <summary>
        /// Each subclass builds its result from its stored text fields and the selected レースビュー.
        /// </summary>
        public abstract string RaceCondition(string[] ary, レースビュー 選択レース);
    }
}
