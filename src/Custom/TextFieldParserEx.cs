/*
 * Extends the Visual Basic TextFieldParser for comma-delimited input with quoted fields and
 * untrimmed values, reading Shift_JIS when no encoding is given. ReadFields stores the last record
 * in fields so the GetField overloads can index it. Parse reads one record as a header and maps
 * each name to its column. It must run before the first data ReadFields and before GetIndex or
 * GetField by name, which use that map.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace Custom
{
    internal class TextFieldParserEx : TextFieldParser
    {
        public string[] fields;
        public Dictionary<string, int> dicIndex;

        /// <summary>
        /// Virtual so a subclass can change delimiters or quoting; every constructor calls it after
        /// the base is built.
        /// </summary>
        protected virtual void DefaultSetting()
        {
            base.TextFieldType = FieldType.Delimited;
            base.SetDelimiters(new string[] { "," });
            base.HasFieldsEnclosedInQuotes = true;
            base.TrimWhiteSpace = false;
        }
        public TextFieldParserEx(string path, Encoding defaultEncoding = null, bool detectEncoding = true)
            : base(path, defaultEncoding==null ? Encoding.GetEncoding("shift_jis") : defaultEncoding, detectEncoding)
        {
            DefaultSetting();
        }
        public TextFieldParserEx(Stream stream, Encoding defaultEncoding = null, bool detectEncoding = true, bool leaveOpen = false)
            : base(stream, defaultEncoding == null ? Encoding.GetEncoding("shift_jis") : defaultEncoding, detectEncoding, leaveOpen)
        {
            DefaultSetting();
        }

        public TextFieldParserEx(TextReader reader)
            : base(reader)
        {
            DefaultSetting();
        }

        /// <summary>
        /// Hides rather than overrides the base method, so calls made through a TextFieldParser
        /// reference skip storing fields.
        /// </summary>
        public new string[] ReadFields()
        {
            return fields = base.ReadFields();
        }

        public string GetField(int index)
        {
            // Null for an index outside the current record.
            if (index < 0 || fields.Length <= index) return null;
            return fields[index];
        }

        public void Parse()
        {
            int i=0;
            dicIndex = new Dictionary<string, int>();
            foreach (var key in base.ReadFields())
            {
                // For a duplicate header name, the first column is kept, while the index still
                // advances for every column.
                if (!dicIndex.ContainsKey(key)) dicIndex.Add(key, i);
                ++i;
            }
        }
        /// <summary>
        /// -1 when the header has no such name.
        /// </summary>
        public int GetIndex(string key)
        {
            int i;
            if (!dicIndex.TryGetValue(key, out i)) return -1;
            return i;
        }

        public string GetField(string key)
        {
            int i;
            if (!dicIndex.TryGetValue(key, out i)) return null;
            // Null when the current record is shorter than the header.
            if (fields.Length <= i) return null;
            return fields[i];
        }
    }
}
