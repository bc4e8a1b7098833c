/*
 * Splits markup on '<' and drives the three abstract callbacks. For each piece holding '>', tag
 * receives the text before '>' and text receives what follows, or null when nothing follows.
 * Pieces without '>' are skipped. After the subclass reports a "script" tag, later pieces are
 * joined back with '<' into one content string until a piece starting with "/script" in any case.
 * As a result, '<' inside script code creates no elements.
 */
using System;

namespace Custom
{
    public abstract class SplitHtml
    {
        //<tag attribs >content</tag>
        protected abstract void init(int n);
        protected abstract string tag(string s);
        protected abstract void text(string s);

        protected void Split(string content)
        {
            int i;
            bool script = false;
            string scriptText = null;
            var strs = content.Split('<');
            init(strs.Length - 1);
            foreach (var s in strs)
            {
                if (script)
                {
                    if(!s.StartsWith("/script", StringComparison.OrdinalIgnoreCase))
                    {
                        scriptText += "<" + s;
                    }
                    else
                    {
                        script = false;
                        text(scriptText);

                        i = s.IndexOf('>');
                        // A closing script piece without '>' is passed whole as the tag text.
                        tag(i < 0 ? s : s.Substring(0, i));
                        text(0 <= i && i < s.Length - 1 ? s.Substring(i + 1) : null);
                    }
                }
                else
                {
                    i = s.IndexOf('>');
                    if (0 <= i)
                    {
                        // RCDATA対策
                        scriptText = (i < s.Length - 1) ? s.Substring(i + 1) : null;
                        if(tag(s.Substring(0, i)) == "script")
                        {
                            script = true;
                        }
                        else
                        {
                            text(scriptText);
                        }
                    }
                }
            }
            // Markup that ends inside a script still hands the script text on.
            if (script) text(scriptText);
        }
    }
}
