/*
 * Flattens HTML markup into a table of rows and offers index lookups and linear searches over that
 * table. The base Split calls init once with the number of '<' pieces, then calls tag and text in
 * turn for each tag it finds. tag fills a row's name and attribute columns, and text fills its
 * content column and advances Length, so a row is counted only after its text call. Each row holds
 * a lowercased tag name (closing tags keep their leading '/'), the raw attribute text or null, and
 * the text that follows up to the next tag. Search methods return a row index or -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Custom
{
    public class CheatHtml : SplitHtml
    {
        /// <summary>
        /// Rows of [tag name, attribute text, following content], filled in order; only rows below
        /// Length are valid.
        /// </summary>
        protected string[,] Elements;
        public CheatHtml(string content)
        {
            Split(content);
        }
        public int Length { get; private set; }
        protected override void init(int n)
        {
            Length = 0;
            // n is the '<' count of the markup, because each tag begins with '<'.
            Elements = new string[n, 3];
        }
        protected override string tag(string s)
        {
            // The name ends at the first space and everything after it is attribute text, so "a
            // href=x" gives name "a" and attributes "href=x".
            int i = s.IndexOf(' ');
            if (0 <= i)
            {
                // A self-closing tag with attributes has "/" appended to its name and its last
                // character dropped: "img src=x /" gives name "img/" and attributes "src=x ".
                if (0 < s.Length && s[s.Length - 1] == '/')
                {
                    Elements[Length, 0] = s.Substring(0, i).ToLower() + "/";
                    Elements[Length, 1] = s.Substring(i + 1, s.Length - i - 2);
                }
                else
                {
                    Elements[Length, 0] = s.Substring(0, i).ToLower();
                    Elements[Length, 1] = s.Substring(i + 1);
                }
            }
            else
            {
                Elements[Length, 0] = s.ToLower();
                Elements[Length, 1] = null;
            }
            // The stored name is returned so Split can recognise "script" and switch into script
            // mode.
            return Elements[Length, 0];
        }
        protected override void text(string s)
        {
            // This call completes the row. A tag call with no following text call would be
            // overwritten by the next tag.
            Elements[Length++, 2] = s;
        }
        /// <summary>
        /// Takes only the first occurrence of name and accepts it only at the start or after a
        /// space; a later occurrence is not searched for. A bare attribute returns the name itself,
        /// and name=value returns the value. For example, on "href=\"a b\" id=c" with name "id",
        /// the match is at 11, '=' follows, the value starts at 14 and runs to the end, giving "c".
        /// A prefix match such as "idx" falls through to null.
        /// </summary>
        public static string getAttrib(string elem, string name)
        {
            int i = elem.IndexOf(name);
            if ( i < 0 ) { return null;}
			if (i == 0 || elem[i - 1] == ' ')
            {
                if(i + name.Length == elem.Length) { return name;}
				char c = elem[i + name.Length];
                switch (c)
				{
				case ' ':
					return name;
				case '=':
					if ((i = i + (name.Length + 1)) == elem.Length)
					{
						return null;
					}
					int j;
					// A quoted value runs to the next quote, so it may contain spaces; with no
					// closing quote it runs to the end of the string.
					if (elem[i] == '\"')
					{
						if ((i = i + 1) == elem.Length)
						{
							return null;
						}
						j = elem.IndexOf('\"', i);
						if (j < 0)
						{
							return elem.Substring(i);
						}
						return elem.Substring(i, j - i);
					}
					// An unquoted value stops at the next space or at the end of the string.
					int space = elem.IndexOf(' ', i);
					return elem.Substring(i, ((space < 0) ? elem.Length : space) - i);
				}
			}
			return null;
        }
        /// <summary>
        /// Null when the row is beyond Length or has no attribute text; otherwise the static parser
        /// reads that row's attributes.
        /// </summary>
        public string getAttrib(int index, string name)
        {
            if (Length <= index || Elements[index, 1] == null) return null;
            return getAttrib(Elements[index,1],name);
        }
        public string getTag(int index)
        {
            return 0 <= index && Length>index ? Elements[index, 0] : null;
        }
        public string getAttribs(int index)
        {
            return (0<=index && Length>index && Elements[index, 1] != null) ? Elements[index, 1] : null;
        }
        public string getContent(int index)
        {
            return (0 <= index && Length > index && Elements[index, 2] != null) ? Elements[index, 2] : null;
        }
        /// <summary>
        /// Joins the content of the row at index and of every later row until the tag opened at
        /// index is closed, tracking nesting on a stack. For rows div "a", b "x", /b "y", /div "z",
        /// the result is "axy": /div empties the stack before its own content is added.
        /// </summary>
        public string getContents(int index)
        {
            if (index < 0 || Length <= index) return null;
            var last = new Stack<string>();
            var tag = Elements[index, 0];
            // A closing tag opens no element, so there is nothing to collect.
            if (tag[0] == '/') return null;
            last.Push(tag);
            var content = Elements[index, 2];
            ++index;
            for(;index<Length;++index)
            {
                tag = Elements[index, 0];
                if(tag.StartsWith("/"))
                {
                    // A closing tag pops until its matching name, which also discards unclosed
                    // inner tags. Popping an empty stack throws; the exception is swallowed and
                    // the zero count below ends the walk.
                    try
                    {
                        var str = tag.Substring(1);
                        while (last.Pop() != str);
                    }
                    catch { }
                    if (last.Count == 0) return content;
                }
                else
                {
                    last.Push(tag);
                }
                content += Elements[index,2];
            }
            return content;
        }
        /// <summary>
        /// Matches the tags in sequence. It finds the first row from startIndex named tags[0], then
        /// searches after that row for tags[1], and so on, returning the row of the last match or
        /// -1. The comparison is exact and stored names are lowercase, so ("table","td") finds the
        /// first td after the first table.
        /// </summary>
        public int nextElementByTagName(int startIndex, params string[] tags)
        {
            if (startIndex < 0 || Length <= startIndex) return -1;
            int i = startIndex;
            foreach (var tag in tags)
                while (Length <= i || Elements[i++, 0] != tag)
                    if (Length <= i) return -1;
            return i - 1;
        }
        /// <summary>
        /// The backward form of nextElementByTagName: each later tag is searched before the
        /// previous match, so ("td","tr") from a row gives the nearest tr above the nearest td.
        /// </summary>
        public int prevElementByTagName(int startIndex, params string[] tags)
        {
            if (startIndex < 0 || Length <= startIndex) return -1;
            int i = startIndex;
            foreach (var tag in tags)
                while (i < 0 || Elements[i--, 0] != tag)
                    if (i < 0) return -1;
            return i + 1;
        }
        /// <summary>
        /// Case-sensitive substring test on the content column; the row at startIndex is included.
        /// </summary>
        public int nextElementByContent(int startIndex, string key)
        {
            if (startIndex < 0 || Length <= startIndex) return -1;

            for (int i = startIndex; i < Length; ++i)
                if (Elements[i, 2] != null && Elements[i, 2].Contains(key)) return i;
            return -1;
        }
        /// <summary>
        /// Searches backwards from startIndex inclusive for raw attribute text containing key,
        /// case-sensitively.
        /// </summary>
        public int prevElementByAttrib(int startIndex, string key)
        {
            if (startIndex < 0 || Length <= startIndex) return -1;

            for (int i = startIndex; 0 <= i; --i)
                if (Elements[i, 1] != null && Elements[i, 1].Contains(key)) return i;
            return -1;
        }
        /// <summary>
        /// Searches forwards from startIndex inclusive for raw attribute text containing key.
        /// </summary>
        public int nextElementByAttrib(int startIndex, string key)
        {
            if (startIndex < 0 || Length <= startIndex) return -1;

            for (int i = startIndex; i < Length; ++i)
                if (Elements[i, 1] != null && Elements[i, 1].Contains(key)) return i;
            return -1;
        }
        /// <summary>
        /// Searches backwards from startIndex inclusive for content containing key.
        /// </summary>
        public int prevElementByContent(int startIndex, string key)
        {
            if (startIndex < 0 || Length <= startIndex) return -1;

            for (int i = startIndex; 0 <= i; --i)
                if (Elements[i, 2] != null && Elements[i, 2].Contains(key)) return i;
            return -1;
        }
    }
}
