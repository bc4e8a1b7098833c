/*
 * Reads and writes delimited text records. Static helpers quote and join fields for output, and
 * split one record from a TextReader or a single line. The instance reader loads a byte array,
 * stream or string into source, and native routines fill destination with tagged codes that
 * ReadFields() turns into field arrays. ReadFields() calls ReadBlock when it meets a refill code,
 * and ReadBlock moves pos along source and tops up the stream buffer; pos, bytesread, unit, offset
 * and temp are shared by all of these. Calls go constructor, then a ReadFrom overload, then
 * ReadFields() until it returns null, then Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Custom
{
	public class CSV : IDisposable
	{
		/// <summary>
		/// Each routine is declared for NativeUtil.dll and NativeUtil64.dll under one entry point,
		/// and call sites pick by Environment.Is64BitProcess. Callers add the returned int to pos,
		/// so it counts source units consumed; chunk variants get unit units while more remain,
		/// final variants get the tail.
		/// </summary>
		[DllImport("NativeUtil.dll", EntryPoint = "AnIl2UjF8thP", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Unicode)]
		static extern int utf8_to_csv_chunk(byte[] source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil64.dll", EntryPoint = "AnIl2UjF8thP", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf8_to_csv_chunk64(byte[] source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil.dll", EntryPoint = "hScGOXx296cD", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf8_to_csv_final(byte[] source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil64.dll", EntryPoint = "hScGOXx296cD", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf8_to_csv_final64(byte[] source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil.dll", EntryPoint = "NJ2Leyj6YZve", CallingConvention=CallingConvention.Cdecl, CharSet=CharSet.Unicode)]
		static extern int utf16_to_csv_chunk(byte[] source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil64.dll", EntryPoint = "NJ2Leyj6YZve", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf16_to_csv_chunk64(byte[] source, int offset, int length, [Out]char[] destination, int option = 0);

		/// <summary>
		/// String overloads share the byte[] versions' entry points; ReadFrom(string) and ReadBlock
		/// use them when source is a string.
		/// </summary>
		[DllImport("NativeUtil.dll", EntryPoint = "NJ2Leyj6YZve", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf16_to_csv_chunk(string source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil64.dll", EntryPoint = "NJ2Leyj6YZve", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf16_to_csv_chunk64(string source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil.dll", EntryPoint = "rf8z8YeMf7OG", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf16_to_csv_final(byte[] source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil64.dll", EntryPoint = "rf8z8YeMf7OG", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf16_to_csv_final64(byte[] source, int offset, int length, [Out]char[] destination, int option = 0);

		[DllImport("NativeUtil.dll", EntryPoint = "rf8z8YeMf7OG", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf16_to_csv_final(string source, int offset, int length, [Out] char[] destination, int option = 0);

		[DllImport("NativeUtil64.dll", EntryPoint = "rf8z8YeMf7OG", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int utf16_to_csv_final64(string source, int offset, int length, [Out] char[] destination, int option = 0);

		/// <summary>
		/// Null gives an empty field. A value starting with a quote or holding the delimiter, CR or
		/// LF is wrapped with inner quotes doubled: x,y becomes "x,y" and "q becomes """q", while
		/// a"b passes unchanged.
		/// </summary>
		static public string WriteField(object column, char delim = ',')
		{
			if (column == null)
			{
				return "";
			}
			else
			{
				string s = column.ToString();
				return (s.StartsWith("\"") || s.Contains(delim) || s.Contains("\r") || s.Contains("\n")) ? ("\"" + s.Replace("\"", "\"\"") + "\"") : s;
			}
		}

		/// <summary>
		/// Adds no line ending; an empty record gives an empty string.
		/// </summary>
		static public string WriteFields(IEnumerable<object> record, char delim = ',')
		{
			var line = new List<string>();
			foreach (var column in record)
			{
				line.Add(WriteField(column, delim));
			}
			return string.Join(delim.ToString(), line);
		}

		/// <summary>
		/// Returns null only when the reader is already at its end; an empty line gives one empty
		/// field. Example: "a""b",c then LF yields a"b and c.
		/// </summary>
		static public string[] ReadFields(TextReader tr, char delim = ',')
		{
			var ch = tr.Peek();
			if (ch == -1)
			{
				return null;
			}
			var words = new List<string>();
			string temp = "";

		InsideComma:
			if ((ch = tr.Read()) == '"')
			{
				while (true)
				{
					// After a quote, another quote is kept as text; anything else leaves the loop
					// with ch holding it, so text after the closing quote is handled below. End of
					// input also leaves, and ch of -1 then ends the record.
					if ((ch = tr.Read()) == '"')
					{
						if ((ch = tr.Read()) != '"')
						{
							break;
						}
					}
					if (ch == -1)
					{
						break;
					}
					temp += ((char)ch).ToString();
				}
			}
			// Appends characters until the delimiter, which saves the field and restarts at the
			// label, or a line end or end of input.
			while (true)
			{
				if (ch == delim)
				{
					words.Add(temp);
					temp = "";
					goto InsideComma;
				}
				else if (ch == '\r')
				{
					// CRLF is consumed as one line end, so the next call starts on the next line.
					if (tr.Peek() == '\n')
					{
						tr.Read();
					}
					break;
				}
				else if (ch == '\n' || ch == -1)
				{
					break;
				}
				else
				{
					temp += ((char)ch).ToString();
					ch = tr.Read();
				}
			}
			words.Add(temp);
			return words.ToArray();
		}

		/// <summary>
		/// Splits on every delimiter, then rejoins parts of a quoted field. A part not starting
		/// with a quote is kept verbatim. Example: "x,y",z splits into "x, y" and z; the first part
		/// has no closing quote, so it gets the delimiter back and merges with y" to give x,y.
		/// </summary>
		static public string[] ReadFields(string line, char delim = ',')
		{
			if (line == null)
			{
				return null;
			}
			var words = new List<string>();
			var parts = line.Split(delim);
			for (int i = 0; i < parts.Length; i++)
			{
				if (parts[i].Length == 0 || parts[i][0] != '"')
				{
					words.Add(parts[i]);
					continue;
				}
				string temp = "";
				// Doubled quotes become U+FFFF for the scan, so a single quote marks the closing
				// quote; U+FFFF turns back into a quote afterwards, and a real line feed stays.
				var s = parts[i].Substring(1).Replace("\"\"", "\uFFFF");
				while (true)
				{
					int n;
					// Text before the closing quote gets single quotes back; text after it keeps
					// doubled quotes, so "ab"cd gives abcd.
					if (0 <= (n = s.IndexOf('"')))
					{
						if (n != s.Length)
						{
							temp += s.Substring(0, n).Replace('\uFFFF', '"') + s.Substring(n + 1).Replace("\uFFFF", "\"\"");
						}
						else
						{
							temp += s.Substring(0, n).Replace('\uFFFF', '"');
						}
						break;
					}
					// If the last part never closes, the field is returned with a trailing line
					// feed.
					if (i == parts.Length - 1)
					{
						temp += s.Replace('\uFFFF', '"') + "\n";
						break;
					}
					temp += s.Replace('\uFFFF', '"') + delim;
					// Advancing i here makes the outer loop skip the merged part.
					s = parts[++i].Replace("\"\"", "\uFFFF");
				}
				words.Add(temp);
			}
			return words.ToArray();
		}

		/// <summary>
		/// A byte-order mark found by _ReadFrom overrides isUtf8.
		/// </summary>
		bool isUtf8;
		protected int offset;
		protected char[] destination;
		/// <summary>
		/// temp holds field text kept across refills, so a field split between blocks is joined.
		/// </summary>
		protected string temp;
		int unit;
		/// <summary>
		/// pos counts bytes for UTF-8 and 16-bit units for UTF-16; bytesread counts valid bytes, or
		/// the string's length.
		/// </summary>
		int pos;
		int bytesread;
		Stream stream;
		bool needclose;
		byte[] buffer;
		/// <summary>
		/// source is a byte[] or string, set to null once all input is used.
		/// </summary>
		object source;

		/// <summary>
		/// Returns true only when no input is left; ch, the last code ReadFields() read, goes to
		/// the native routine as its option.
		/// </summary>
		protected bool ReadBlock(char ch)
		{
			if (source == null)
			{
				// 入力なし
				return true;
			}
			byte[] data;
			if (isUtf8)
			{
				// convert to csv string from utf8 string
				data = (byte[])source;
				if (unit < bytesread - pos)
				{
					pos += (Environment.Is64BitProcess ? utf8_to_csv_chunk64(data, pos, unit, destination, ch) : utf8_to_csv_chunk(data, pos, unit, destination, ch));
				}
				else if (stream == null)
				{
					if (bytesread <= pos)
					{
						source = null;
						return true;
					}
					pos += (Environment.Is64BitProcess ? utf8_to_csv_final64(data, pos, bytesread - pos, destination, ch) : utf8_to_csv_final(data, pos, bytesread - pos, destination, ch));
				}
				else
				{
					// The unconsumed tail moves to the buffer start and the rest is filled from
					// the stream. Example: 64 KiB buffer, pos 63000 keeps 2536 bytes and asks for
					// 63000 more.
					int n;
					// 途中でバッファの終端を超える場合に備える
					Array.Copy(data, pos, data, 0, bytesread -= pos);
					do
					{
						// pos briefly holds Read's count; zero means end of stream, so Close
						// forgets the stream and later calls take the stream-free branch.
						if ((pos = stream.Read(data, bytesread, data.Length - bytesread)) == 0)
						{
							Close(needclose);
							break;
						}
						bytesread = n = bytesread + pos;
					} while (n < data.Length);
					// pos is assigned, not added, since data now starts at index 0.
					pos = (unit < bytesread ?
						(Environment.Is64BitProcess ? utf8_to_csv_chunk64(data, 0, unit, destination, ch) : utf8_to_csv_chunk(data, 0, unit, destination, ch)) :
						(Environment.Is64BitProcess ? utf8_to_csv_final64(data, 0, bytesread, destination, ch) : utf8_to_csv_final(data, 0, bytesread, destination, ch)));
				}
			}
			else if (source.GetType() == typeof(string))
			{
				// convert to csv string from utf16 string
				var text = (string)source;
				if (unit < bytesread - pos)
				{
					pos += Environment.Is64BitProcess ? utf16_to_csv_chunk64(text, pos, unit, destination, ch) : utf16_to_csv_chunk(text, pos, unit, destination, ch);
				}
				else
				{
					if (bytesread <= pos)
					{
						source = null;
						return true;
					}
					pos += (Environment.Is64BitProcess ? utf16_to_csv_final64(text, pos, bytesread - pos, destination, ch) : utf16_to_csv_final(text, pos, bytesread - pos, destination, ch));
				}
			}
			else
			{
				// convert to csv string from utf16 string
				data = (byte[])source;
				int length = bytesread >> 1;
				if (unit < length - pos)
				{
					pos += (Environment.Is64BitProcess ? utf16_to_csv_chunk64(data, pos, unit, destination, ch) : utf16_to_csv_chunk(data, pos, unit, destination, ch));
				}
				else if (stream == null)
				{
					if (length <= pos)
					{
						source = null;
						return true;
					}
					pos += (Environment.Is64BitProcess ? utf16_to_csv_final64(data, pos, length - pos, destination, ch) : utf16_to_csv_final(data, pos, length - pos, destination, ch));
				}
				else
				{
					int n;
					// 途中でバッファの終端を超える場合に備える
					Array.Copy(data, pos <<= 1, data, 0, bytesread -= pos);
					do
					{
						if ((pos = stream.Read(data, bytesread, data.Length - bytesread)) == 0)
						{
							Close(needclose);
							break;
						}
						bytesread = n = bytesread + pos;
					} while (n < data.Length);
					// 未だに途中の場合は追加処理
					pos = (unit < (length = bytesread >> 1) ?
						(Environment.Is64BitProcess ? utf16_to_csv_chunk64(data, 0, unit, destination, ch) : utf16_to_csv_chunk(data, 0, unit, destination, ch)) :
						(Environment.Is64BitProcess ? utf16_to_csv_final64(data, 0, length, destination, ch) : utf16_to_csv_final(data, 0, length, destination, ch)));
				}
			}
			offset = 0;
			return false;
		}

		public string[] ReadFields()
		{
			char ch = '\0';
			var words = new List<string>();

			while (true)
			{
				// A code tagged 0x7000 in its top four bits sends the loop to ReadBlock first;
				// codes matching no case are skipped.
				if ((destination[offset] & 0xf000) == 0x7000 && ReadBlock(ch))
				{
					return null;
				}
				ch = destination[offset++];
				// Each code holds a tag in the top bits. 0x0000 closes a field after its text,
				// 0x8000 and 0xC000 only append text, 0x4000 closes the pending field and the
				// record, and 0x5000 closes the record without adding a field. A text code's
				// tag is its top two bits, as its length takes the low 14.
				switch ((ch & 0x8000) != 0 ? ch & 0xc000 : ch < 0x4000 ? 0 : ch & 0xf000)
				{
					case 0x0000: // ここで区切って temp に保存
					{
						// Here the code is below 0x4000, so cnt is the code itself: 0x0003 then a,
						// b, c appends abc and saves the field.
						var cnt = (destination[offset - 1] & 0x3fff);
						temp = temp + (new string(destination, offset, cnt));
						offset += cnt;
						words.Add(temp);
						temp = "";
						continue;
					}
					case 0x4000:
						words.Add(temp);
						temp = "";
						return words.ToArray();
					case 0x5000:
						return words.ToArray();
					case 0x8000: // そのまま temp に保存
					case 0xC000: // そのまま temp に保存
						{
							var cnt = (destination[offset - 1] & 0x3fff);
							temp = temp + (new string(destination, offset, cnt));
							offset += cnt;
							continue;
						}
				}
			}
		}

		/// <summary>
		/// FF FE selects UTF-16 with pos 1, one 16-bit unit; EF BB BF selects UTF-8 with pos 3;
		/// otherwise the caller's isUtf8 stands.
		/// </summary>
		void _ReadFrom()
		{
			var data = (byte[])source;
			if (2 <= bytesread && data[0] == 0xFF && data[1] == 0xFE)
			{
				isUtf8 = false;
				pos = 1;
			}
			else if (3 <= bytesread && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
			{
				isUtf8 = true;
				pos = 3;
			}
			else
			{
				pos = 0;
			}
			temp = "";
			offset = 0;
			if (isUtf8)
			{
				pos += (unit < bytesread - pos ?
					(Environment.Is64BitProcess ? utf8_to_csv_chunk64(data, pos, unit, destination) : utf8_to_csv_chunk(data, pos, unit, destination)) :
					(Environment.Is64BitProcess ? utf8_to_csv_final64(data, pos, bytesread - pos, destination) : utf8_to_csv_final(data, pos, bytesread - pos, destination)));
			}
			else
			{
				int length = bytesread >> 1;
				pos += (unit < length - pos ?
					(Environment.Is64BitProcess ? utf16_to_csv_chunk64(data, pos, unit, destination) : utf16_to_csv_chunk(data, pos, unit, destination)) :
					(Environment.Is64BitProcess ? utf16_to_csv_final64(data, pos, length - pos, destination) : utf16_to_csv_final(data, pos, length - pos, destination)));
			}
		}

		public void ReadFrom(byte[] source, bool isUtf8 = true)
		{
			this.source = source;
			this.isUtf8 = isUtf8;
			stream = null;
			bytesread = source.Length;
			_ReadFrom();
		}

		/// <summary>
		/// A buffer of at least 64 KiB is kept. The old stream is closed by its own needclose
		/// before replacement; a stream shorter than the buffer is read fully and released here.
		/// </summary>
		public void ReadFrom(Stream stream, bool isUtf8 = true, bool needclose = false)
		{
			int n;
			if (buffer == null || buffer.Length < 65536)
			{
				buffer = new byte[65536];
			}
			source = buffer;
			this.isUtf8 = isUtf8;
			Close(this.needclose);
			this.stream = stream;
			this.needclose = needclose;
			bytesread = 0;
			do
			{
				if ((pos = stream.Read(buffer, bytesread, buffer.Length - bytesread)) == 0)
				{
					Close(needclose);
					break;
				}
				bytesread = n = bytesread + pos;
			} while (n < buffer.Length);
			_ReadFrom();
		}

		/// <summary>
		/// No byte-order mark check is made for a string.
		/// </summary>
		public void ReadFrom(string source)
		{
			this.source = source;
			isUtf8 = false;
			stream = null;
			bytesread = source.Length;
			temp = "";
			offset = 0;
			pos = (unit < bytesread ?
				(Environment.Is64BitProcess ? utf16_to_csv_chunk64(source, 0, unit, destination) : utf16_to_csv_chunk(source, 0, unit, destination)) :
				(Environment.Is64BitProcess ? utf16_to_csv_final64(source, 0, bytesread, destination) : utf16_to_csv_final(source, 0, bytesread, destination)));
		}

		/// <summary>
		/// needclose is true, so the file closes at end of input, on Dispose or when another stream
		/// replaces it; on failure it is disposed before AppUtil.ThrowException gets the exception.
		/// </summary>
		public void ReadFromFile(string filepath, bool isUtf8 = true)
		{
			FileStream stream = null;
			try
			{
				ReadFrom(stream = new FileStream(filepath, FileMode.Open, FileAccess.Read), isUtf8, true);
			}
			catch (Exception e)
			{
				if (stream != null)
				{
					stream.Dispose();
				}
				AppUtil.ThrowException(e);
			}
		}

		/// <summary>
		/// Resize(4096) makes destination (4097 / 2) * 3 + 1 = 6145 chars; buffer stays null until
		/// a stream is read.
		/// </summary>
		public CSV()
		{
			stream = null;
			Resize(4096);
		}

		public void Dispose()
		{
			source = null;
			buffer = null;
			destination = null;
			Close(needclose);
		}

		/// <summary>
		/// The stream is always forgotten but closed only when isForce is true.
		/// </summary>
		public void Close(bool isForce)
		{
			if (isForce && stream != null)
			{
				stream.Close();
			}
			stream = null;
		}

		/// <summary>
		/// A negative buffersize keeps the current buffer; ReadFrom(Stream) still replaces any
		/// under 64 KiB.
		/// </summary>
		public void Resize(int unitsize, int buffersize = -1)
		{
			unit = unitsize;
			destination = new char[(unit + 1) / 2 * 3 + 1];
			if (0 <= buffersize)
			{
				buffer = new byte[buffersize];
			}
		}
	}
}
