/*
 * Reads delimited text one non-empty field at a time across lines and can report where a token
 * sits in its raw line. The constructor trims every line and parses the first. NextToken moves
 * through that line's fields and parses the next line only when the current one runs out,
 * returning null after the last line. Before each call it saves its position, so LastField
 * describes the token from the call before and CurrentField describes the token just returned.
 */
using System;
using System.IO;
using System.Linq;

namespace Custom
{
    public class FieldLexer
    {
        private string[] lines;
        private int lineNo;
        private int lineLastNo;
        public char delim { get; private set; }

        public FieldLexer(string source, char delim = '\0')
        {
            // A '\0' delimiter means auto-detect: tab if the text has any tab, otherwise space if
            // it has any space, otherwise comma. So "a b,c" splits on spaces.
            this.delim = delim == '\0' ? source.Contains('\t') ? '\t' : source.Contains(' ') ? ' ' : ',' : delim;
            var list = new System.Collections.Generic.List<string>();
            string line;
            using (StringReader reader = new StringReader(source))
            {
                while ((line = reader.ReadLine()) != null) list.Add(line.Trim());
            }
            lines = list.ToArray();
            fields = lines.Length == 0 ? new string[0] : CSV.ReadFields(lines[0], this.delim);
        }

        private string[] fields;
        private int fieldNo;
        private int fieldLastNo;

        public string NextToken()
        {
            lineLastNo = lineNo;
            fieldLastNo = fieldNo;
            string token;
            for (; ; )
            {
                // Blank lines and empty fields are skipped by looping until a non-empty trimmed
                // field is found.
                if(fields.Length <= fieldNo)
                {
                    ++lineNo;
                    fieldNo = 0;
                    if (lines.Length <= lineNo) return null;
                    fields = CSV.ReadFields(lines[lineNo], delim);
                }
                else
                {
                    token = fields[fieldNo++].Trim();
                    if (!string.IsNullOrEmpty(token)) break;
                }
            }
            return token.Trim();
        }

        /// <summary>
        /// Rebuilds raw widths from the parsed values. A quoted field counts its doubled inner
        /// quotes, its two quotes and a delimiter. For "\"a\"\"b\",c", field 0 is a"b, re-quoted as
        /// length 4 plus 3, so field 1 starts at column 7. Returns the field's raw length.
        /// </summary>
        private int GetFieldInfo(int lineNo, int fieldNo, out int columnNo)
        {
            columnNo = 0;
            // A negative field (no token taken yet on the line) or a line past the end gives
            // length 0 at column 0.
            if (fieldNo < 0 || lines.Length <= lineNo) return 0;
            var fields = CSV.ReadFields(lines[lineNo], delim);
            for (int i = 0; i < fieldNo; ++i)
                columnNo += lines[lineNo][columnNo] == '"' ? fields[i].Replace("\"", "\"\"").Length + 3 : fields[i].Length + 1;
            return lines[lineNo][columnNo] != '"' ? fields[fieldNo].Length : fields[fieldNo].Replace("\"", "\"\"").Length + 2;
        }

        public int LastField(out int lineNo, out int fieldNo,out int columnNo)
        {
            return GetFieldInfo(lineNo = lineLastNo, fieldNo = fieldLastNo - 1,out columnNo);
        }

        public int CurrentField(out int lineNo, out int fieldNo, out int columnNo)
        {
            return GetFieldInfo(lineNo = this.lineNo, fieldNo = this.fieldNo - 1, out columnNo);
        }
    }
}
