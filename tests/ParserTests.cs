/*
 * Checks the program's text readers against fixed inputs. It covers JSON parsing of nested values,
 * escapes, number kinds and overflow, text longer than one read, and input that starts with a byte
 * order mark. It also covers CheatHtml's tag searches, FtpWeb's listing dates, and CSV quoting
 * across lines and blocks. Each test builds its own reader, except the byte order mark test, which
 * reuses one JSON so that a later short input goes into a buffer a longer input already filled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Custom;
using Xunit;

namespace boatrace.Tests
{
    public class ParserTests
    {
        [Fact]
        public void JsonReadsNestedValues()
        {
            var root = (Dictionary<string, object>)new JSON().Parse(
                "{\"a\":[1,-2,{\"b\":true,\"c\":false,\"d\":null}],\"s\":\"x\\\"y\\\\z\\n\\u3042/\",\"f\":-0.25,\"e\":1.5e3,\"u\":18446744073709551615,\"k\":\"日本\"}");
            var a = (List<object>)root["a"];
            // Integers come back boxed as long, so the expected values carry the L suffix.
            // Assert.Equal compares the boxed objects here, so a boxed int would not match.
            Assert.Equal(1L, a[0]);
            Assert.Equal(-2L, a[1]);
            var inner = (Dictionary<string, object>)a[2];
            Assert.Equal(true, inner["b"]);
            Assert.Equal(false, inner["c"]);
            Assert.Null(inner["d"]);
            Assert.Equal("x\"y\\z\nあ/", root["s"]);
            // Numbers with a fraction or an exponent come back as double: 1.5e3 is 1.5 × 1000 =
            // 1500.0.
            Assert.Equal(-0.25, root["f"]);
            Assert.Equal(1500.0, root["e"]);
            // A value above long.MaxValue that still fits in ulong comes back as ulong instead of
            // overflowing.
            Assert.Equal(18446744073709551615UL, root["u"]);
            Assert.Equal("日本", root["k"]);
        }

        [Fact]
        public void JsonIntegerOverflowIsAnError()
        {
            // One past ulong.MaxValue, and one below long.MinValue, must throw OverflowException
            // rather than wrap or turn into a double.
            Assert.Throws<OverflowException>(() => new JSON().Parse("[18446744073709551616]"));
            Assert.Throws<OverflowException>(() => new JSON().Parse("-9223372036854775809"));
        }

        [Fact]
        public void JsonLongerThanOneChunkReadsWhole()
        {
            // With 3000 objects, growing strings, a non-ASCII character and an escaped quote, the
            // stringified text is far longer than one read, so values and escapes straddle the
            // edges between reads.
            var list = Enumerable.Range(0, 3000).Select(i => (object)new Dictionary<string, object>
            {
                { "n", (long)i * 1234567 }, { "t", "値" + new string('x', i % 50) + "\\\"" }, { "d", i + 0.5 }
            }).ToList();
            string text = JSON.Stringify(list);
            Assert.True(4095 * 10 < text.Length);
            var back = (List<object>)new JSON().Parse(text);
            // Stringifying the parsed result again and comparing the text also checks that long
            // and double stay distinct: n stays long and i + 0.5 stays double.
            Assert.Equal(text, JSON.Stringify(back));
        }

        [Fact]
        public void JsonRejectsBrokenText()
        {
            // A trailing comma, text after the value and an unclosed string must each be rejected;
            // any exception type passes.
            Assert.ThrowsAny<Exception>(() => new JSON().Parse("{\"a\":1,}"));
            Assert.ThrowsAny<Exception>(() => new JSON().Parse("[1] 2"));
            Assert.ThrowsAny<Exception>(() => new JSON().Parse("\"open"));
        }

        [Fact]
        public void JsonAfterAByteOrderMarkReadsOnlyItsData()
        {
            // A short text with a mark, read into the buffer that a longer one filled before.
            var json = new JSON();
            Assert.Equal(5, ((List<object>)json.Parse(new MemoryStream(Encoding.UTF8.GetBytes("[1,2,3,4,5]")))).Count);
            // The three-byte UTF-8 mark must be skipped so that only [7] is read; bytes left over
            // from the five-element text would make the list longer.
            Assert.Equal(new List<object> { 7L }, json.Parse(new MemoryStream(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("[7]")).ToArray())));
            // This UTF-16 text has no mark and is read with false as the second argument; the next
            // call, whose text starts with a mark, uses the default.
            Assert.Equal(3, ((List<object>)json.Parse(new MemoryStream(Encoding.Unicode.GetBytes("[1,2,3]")), false)).Count);
            Assert.Equal(new List<object> { 7L }, json.Parse(new MemoryStream(new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("[7]")).ToArray())));
        }

        [Fact]
        public void HtmlScriptsAndTagSearches()
        {
            // Tag names match regardless of case. Script content is taken raw up to its closing
            // tag, so the a<b inside it is not a tag. The last script has no closing tag and runs
            // to the end of the text.
            var html = new CheatHtml("<td>a</td><SCRIPT>if (a<b) x();</SCRIPT><p>text</p><script>late<b>");
            // A search returns an element index that getContent reads, and the index can start a
            // later search.
            int p = html.nextElementByTagName(0, "p");
            Assert.Equal("text", html.getContent(p));
            Assert.Equal("if (a<b) x();", html.getContent(html.nextElementByTagName(0, "script")));
            // Starting from p skips the first script, so the search finds the unclosed one after
            // p.
            Assert.Equal("late<b>", html.getContent(html.nextElementByTagName(p, "script")));
            // A hit on the first or the last row ends the search for the next name.
            Assert.Equal(-1, html.prevElementByTagName(p, "td", "tr"));
            Assert.Equal(-1, new CheatHtml("<a>x<b>y").nextElementByTagName(0, "b", "a"));
        }

        [Fact]
        public void FtpListingTimeOfTodayIsThisYear()
        {
            var today = DateTime.Today;
            // The fields follow an ls -l line: permissions, links, owner, group, size, month name,
            // day, time and file name. The month name is looked up from FtpWeb.months by today's
            // month number.
            var fields = new[] { "-rw-r--r--", "1", "u", "g", "10", FtpWeb.months.First(m => m.Value == today.Month).Key, today.Day.ToString(), "23:59", "a.log" };
            // A listing with a time instead of a year must resolve to today at 23:59, that is
            // today plus 23 hours and 59 minutes, rather than to a date in another year.
            Assert.Equal(today.AddHours(23).AddMinutes(59), FtpWeb.Details2DateTime(fields));
        }

        [Fact]
        public void CsvReadsQuotedFields()
        {
            var csv = new CSV();
            // Quoted fields keep commas and line breaks, a doubled quote inside quotes reads as
            // one quote, and both CRLF and LF end a record.
            csv.ReadFrom(Encoding.UTF8.GetBytes("a,\"b,c\",\"say \"\"hi\"\"\"\r\n\"two\nlines\",,x\n"));
            Assert.Equal(new[] { "a", "b,c", "say \"hi\"" }, csv.ReadFields());
            Assert.Equal(new[] { "two\nlines", "", "x" }, csv.ReadFields());
            // Past the last record ReadFields returns null, not an empty array.
            Assert.Null(csv.ReadFields());
        }

        [Fact]
        public void CsvReadsAcrossBlocks()
        {
            // The 2000 rows make the text long enough for records to cross the reader's blocks.
            // The quoted third field holds a comma and a doubled quote, and it reads back as q, a
            // comma, one quote and the row number. Here ReadFrom takes a string rather than bytes.
            var rows = Enumerable.Range(0, 2000).Select(i => new[] { i.ToString(), "名前" + i, "\"q,\"\"" + i + "\"" }).ToList();
            var text = string.Join("\n", rows.Select(r => string.Join(",", r)));
            var csv = new CSV();
            csv.ReadFrom(text);
            foreach (var r in rows)
            {
                Assert.Equal(new[] { r[0], r[1], "q,\"" + r[0] }, csv.ReadFields());
            }
            Assert.Null(csv.ReadFields());
        }
    }
}
