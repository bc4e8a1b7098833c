/*
 * Keeps one XML settings document in memory and hands out sections, each of which finds or creates
 * its element under a parent section or under the document itself. Root sections share a static
 * XmlFile, which is reloaded only when the static path changes. Child sections take their parent's
 * XmlFile. Every access to the document, and every Save, goes through that file's sync lock.
 */
using System;
using System.IO;
using System.Xml;

namespace Custom
{
    /// <summary>
    /// One element of the settings file. A section without a parent is the file's root element;
    /// the others are child elements named by their ID. Every section of the file shares one
    /// XmlFile and its lock.
    /// </summary>
    public class XmlSection
    {
        public class XmlFile
        {
            public readonly object sync = new object();
            public readonly string path;
            public XmlDocument document { get; private set; } = new XmlDocument();

            public XmlFile(string path)
            {
                this.path = path;
                if (File.Exists(path))
                {
                    try
                    {
                        document.Load(path);
                    }
                    catch (Exception e)
                    {
                        // A file that fails to load is logged and replaced by an empty document,
                        // so the settings start over instead of the constructor throwing.
                        AppUtil.Put(AppUtil.caution, path + " " + e.Message);
                        document = new XmlDocument();
                    }
                }
            }

            public void Save()
            {
                lock (sync)
                {
                    document.Save(path);
                }
            }
        }

        /// <summary>
        /// The settings file beside the program.
        /// </summary>
        public static string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "boatrace.xml");
        static XmlFile file;
        static readonly object fileSync = new object();

        public XmlFile xmlFile { get; private set; }
        public string key { get; private set; }
        protected XmlElement element;

        public XmlSection(XmlSection parent, string ID)
        {
            if (parent == null)
            {
                lock (fileSync)
                {
                    // Reusing the cached file keeps all root sections on one document and one
                    // lock. Changing the static path makes the next root section load the new
                    // file.
                    if (file == null || file.path != path) file = new XmlFile(path);
                    xmlFile = file;
                }
            }
            else
            {
                xmlFile = parent.xmlFile;
            }
            key = ID;
            lock (xmlFile.sync)
            {
                XmlNode owner = parent == null ? xmlFile.document : parent.element;
                // With a plain name, the lookup finds the first child element of that name. When
                // none exists, one is appended, so element is never null after construction.
                element = owner.SelectSingleNode(ID) as XmlElement;
                if (element == null) element = (XmlElement)owner.AppendChild(xmlFile.document.CreateElement(ID));
            }
        }

        public XmlNode SelectSingleNode(string name)
        {
            lock (xmlFile.sync)
            {
                return element.SelectSingleNode(name);
            }
        }

        public XmlNode CreateElement(string name)
        {
            lock (xmlFile.sync)
            {
                return element.AppendChild(xmlFile.document.CreateElement(name));
            }
        }

        public XmlNode SelectSingleNodeOrCreateElement(string name)
        {
            lock (xmlFile.sync)
            {
                // C# locks are reentrant, so the inner locks taken by the two calls do not block.
                // Holding this lock keeps another thread from appending the same name between the
                // lookup and the append.
                return SelectSingleNode(name) ?? CreateElement(name);
            }
        }

        public void Save()
        {
            xmlFile.Save();
        }
    }
}
