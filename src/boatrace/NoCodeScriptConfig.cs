/*
 * Keeps no-code script settings in an XML section: a JSON dictionary of user scripts, three
 * comma-separated string lists, and the window position, size and state. The constructor reads
 * each child element in a fixed order. It creates any missing element with an empty or default
 * value and rewrites any number it cannot parse. It saves once at the end, and only if something
 * changed. The dictionary and lists are handed out as live objects: callers change them, then call
 * the matching write method. userScriptsSave and recordedIDsSave write and save, while the two
 * ToXML methods and the geometry setters only update the XML node. Every node edit happens under
 * xmlFile.sync.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Custom;

namespace boatrace
{
    public class NoCodeScriptConfig : XmlSection
    {
        #region 変数
        /// <summary>
        /// Filled by parsing the element's JSON text and casting the result to a dictionary, so a
        /// top-level JSON value that is not an object makes the cast throw.
        /// </summary>
        protected Dictionary<string, object> __userScripts;
        protected List<string> __publishedBtMenu;
        protected List<string> __publishedRcMenu;
        protected List<string> __recordedIDs;

        /// <summary>
        /// Has no initializer, so it stays FormWindowState.Normal (0) until a valid number is read.
        /// </summary>
        protected FormWindowState __windowState;
        #endregion

        #region プロパティ
        public Dictionary<string, object> userScripts
        {
            // Returns the same instance each time; edits stay in memory until userScriptsSave is
            // called.
            get { return __userScripts; }
        }
        public void userScriptsSave()
        {
            var ns = SelectSingleNode(_userScripts);
            lock (xmlFile.sync)
            {
                // Serializes the whole dictionary again, replacing the element's previous JSON.
                ns.InnerText = JSON.Stringify(__userScripts, null);
            }
            Save();
        }
        public List<string> publishedBtMenu
        {
            get { return __publishedBtMenu; }
        }
        public void publishedBtMenuToXML()
        {
            var ns = SelectSingleNode(_publishedBtMenu);
            lock (xmlFile.sync)
            {
                // Writes the node only, with no Save. For example, ["a","b"] becomes "a,b". An
                // entry that contains a comma would be read back as two entries.
                ns.InnerText = string.Join(",", __publishedBtMenu);
            }
        }
        public List<string> publishedRcMenu
        {
            get { return __publishedRcMenu; }
        }
        public void publishedRcMenuToXML()
        {
            var ns = SelectSingleNode(_publishedRcMenu);
            lock (xmlFile.sync)
            {
                ns.InnerText = string.Join(",", __publishedRcMenu);
            }
        }
        public List<string> recordedIDs
        {
            get { return __recordedIDs; }
        }
        public void recordedIDsSave()
        {
            var ns = SelectSingleNode(_recordedIDs);
            lock (xmlFile.sync)
            {
                // Unlike the ToXML methods, this writes the node and then saves the file.
                ns.InnerText = string.Join(",", __recordedIDs);
            }
            Save();
        }

        public int left
        {
            get { return __left; }
            set
            {
                // Setting the same value returns early, so the XML node is not touched.
                if (__left == value)
                {
                    return;
                }
                var selectSingleNode = SelectSingleNode(_left);
                lock (xmlFile.sync)
                {
                    // The field and the node text change in one expression; setting 120 stores 120
                    // and writes "120". Nothing is saved here.
                    selectSingleNode.InnerText = (__left = value).ToString();
                }
            }
        }
        public int top
        {
            get { return __top; }
            set
            {
                if (__top == value)
                {
                    return;
                }
                var selectSingleNode = SelectSingleNode(_top);
                lock (xmlFile.sync)
                {
                    selectSingleNode.InnerText = (__top = value).ToString();
                }
            }
        }
        public int width
        {
            get { return __width; }
            set
            {
                if (__width == value)
                {
                    return;
                }
                var selectSingleNode = SelectSingleNode(_width);
                lock (xmlFile.sync)
                {
                    selectSingleNode.InnerText = (__width = value).ToString();
                }
            }
        }
        public int height
        {
            get { return __height; }
            set
            {
                if (__height == value)
                {
                    return;
                }
                var selectSingleNode = SelectSingleNode(_height);
                lock (xmlFile.sync)
                {
                    selectSingleNode.InnerText = (__height = value).ToString();
                }
            }
        }
        public FormWindowState windowState
        {
            get { return __windowState; }
            set
            {
                if (__windowState == value)
                {
                    return;
                }
                var selectSingleNode = SelectSingleNode(_windowState);
                lock (xmlFile.sync)
                {
                    // Stored as the enum's integer, so Maximized is written as "2".
                    selectSingleNode.InnerText = ((int)(__windowState = value)).ToString();
                }
            }
        }
        #endregion

        #region タグ名
        protected readonly string
            _userScripts = "userScripts",
            _publishedBtMenu = "publishedBtMenu",
            _publishedRcMenu = "publishedRcMenu",
            _recordedIDs = "recordedIDs";

        /// <summary>
        /// int.MinValue is the value written when the element's text is not an integer, so a new
        /// section holds "-2147483648".
        /// </summary>
        protected int __left = int.MinValue;
        protected readonly string _left = "left";
        protected int __top = int.MinValue;
        protected readonly string _top = "top";
        protected int __width = int.MinValue;
        protected readonly string _width = "width";
        protected int __height = int.MinValue;
        protected readonly string _height = "height";
        protected readonly string
            _windowState = "windowState";
        #endregion

        #region コンストラクタ
        public NoCodeScriptConfig(XmlSection xmlSection, string ID) : base(xmlSection, ID)
        {
            // Set by any step that creates an element or rewrites its text, so the file is saved
            // at most once.
            bool xmlSave = false;

            XmlNode ns;

            // With no element, an empty dictionary is created and stored as JSON text, and a save
            // is flagged.
            if ((ns = SelectSingleNode(_userScripts)) == null)
            {
                ns = CreateElement(_userScripts);
                lock (xmlFile.sync)
                {
                    ns.InnerText = JSON.Stringify(__userScripts = new Dictionary<string, object>(), null);
                }
                xmlSave = true;
            }
            else
            {
                lock (xmlFile.sync)
                {
                    using (StringReader sr = new StringReader(ns.InnerText)) { __userScripts = (Dictionary<string, object>)JSON.Parse(sr); }
                }
            }

            if ((ns = SelectSingleNode(_publishedBtMenu)) == null)
            {
                ns = CreateElement(_publishedBtMenu);
                lock (xmlFile.sync)
                {
                    ns.InnerText = string.Join(",", __publishedBtMenu = new List<string>());
                }
                xmlSave = true;
            }
            else
            {
                lock (xmlFile.sync)
                {
                    // Empty text gives an empty list rather than the single empty entry that Split
                    // would produce; "a,b" gives ["a","b"].
                    __publishedBtMenu = string.IsNullOrEmpty(ns.InnerText) ? new List<string>() : ns.InnerText.Split(',').ToList();
                }
            }

            if ((ns = SelectSingleNode(_publishedRcMenu)) == null)
            {
                ns = CreateElement(_publishedRcMenu);
                lock (xmlFile.sync)
                {
                    ns.InnerText = string.Join(",", __publishedRcMenu = new List<string>());
                }
                xmlSave = true;
            }
            else
            {
                lock (xmlFile.sync)
                {
                    __publishedRcMenu = string.IsNullOrEmpty(ns.InnerText) ? new List<string>() : ns.InnerText.Split(',').ToList();
                }
            }

            if ((ns = SelectSingleNode(_recordedIDs)) == null)
            {
                ns = CreateElement(_recordedIDs);
                lock (xmlFile.sync)
                {
                    ns.InnerText = string.Join(",", __recordedIDs = new List<string>());
                }
                xmlSave = true;
            }
            else
            {
                lock (xmlFile.sync)
                {
                    __recordedIDs = string.IsNullOrEmpty(ns.InnerText) ? new List<string>() : ns.InnerText.Split(',').ToList();
                }
            }

            // Text that is not an integer, such as "abc" or the empty text of a new element,
            // leaves the field at its default. That default is then written back.
            ns = SelectSingleNodeOrCreateElement(_left);
            lock (xmlFile.sync)
            {
                if (int.TryParse(ns.InnerText, out int left))
                {
                    __left = left;
                }
                else
                {
                    ns.InnerText = __left.ToString();
                    xmlSave = true;
                }
            }
            ns = SelectSingleNodeOrCreateElement(_top);
            lock (xmlFile.sync)
            {
                if (int.TryParse(ns.InnerText, out int top))
                {
                    __top = top;
                }
                else
                {
                    ns.InnerText = __top.ToString();
                    xmlSave = true;
                }
            }
            ns = SelectSingleNodeOrCreateElement(_width);
            lock (xmlFile.sync)
            {
                if (int.TryParse(ns.InnerText, out int width))
                {
                    __width = width;
                }
                else
                {
                    ns.InnerText = __width.ToString();
                    xmlSave = true;
                }
            }
            ns = SelectSingleNodeOrCreateElement(_height);
            lock (xmlFile.sync)
            {
                if (int.TryParse(ns.InnerText, out int height))
                {
                    __height = height;
                }
                else
                {
                    ns.InnerText = __height.ToString();
                    xmlSave = true;
                }
            }
            ns = SelectSingleNodeOrCreateElement(_windowState);
            lock (xmlFile.sync)
            {
                // Any integer is cast straight to FormWindowState; "2" gives Maximized.
                if (int.TryParse(ns.InnerText, out int windowState))
                {
                    __windowState = (FormWindowState)windowState;
                }
                else
                {
                    ns.InnerText = ((int)__windowState).ToString();
                    xmlSave = true;
                }
            }

            // When every element was already present and readable, the file is not written.
            if (xmlSave)
            {
                Save();
            }
        }
        #endregion
    }
}
