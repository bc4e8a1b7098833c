/*
 * Converts between JSON text and .NET values: Dictionary<string, object> for objects, List<object>
 * for arrays, string, bool, null, long or ulong for integers, and double for numbers with a
 * fraction or exponent. The static Stringify methods write such a tree recursively, either compact
 * or indented. The static Parse(TextReader) reads one value character by character with recursive
 * descent. The instance Parse overloads pass raw UTF-8 or UTF-16 input, at most unit source units
 * per call, to native routines that write a token stream into destination. Lex walks that stream,
 * refills it when it reaches a zero char, and leaves each decoded scalar in obj for the recursive
 * instance Parse; both parsers return punctuation as a boxed char.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Custom
{
    /// <summary>
    /// Static members serialize and parse without shared state. Instance members share the fields
    /// declared below, so one instance runs only one instance parse at a time.
    /// </summary>
    public class JSON
    {
        /// <summary>
        /// Header chars in destination have this bit set; chars without it are returned by Lex as
        /// single-character tokens.
        /// </summary>
        const char BLOCK_CHARS = '\x8000';
        /// <summary>
        /// Mask for the three kind bits of a header. The low 12 bits (ch &amp; 0xFFF) hold the
        /// number of payload chars that follow the header.
        /// </summary>
        const char BLOCK_KIND = '\x7000';
        /// <summary>
        /// Complete string: Lex joins temp with the payload into obj and returns the header.
        /// </summary>
        const char BLOCK_STRING = '\x4000';
        /// <summary>
        /// Zero kind: the payload is integer text converted by IntegerOf.
        /// </summary>
        const char BLOCK_INTEGER = '\x0000';
        /// <summary>
        /// Payload converted to double natively, with double.Parse as fallback when the result is
        /// NaN.
        /// </summary>
        const char BLOCK_FRACTION = '\x1000';
        /// <summary>
        /// Handled by the default branch in Lex, which uses double.Parse.
        /// </summary>
        const char BLOCK_EXPONENT = '\x2000';
        /// <summary>
        /// String piece that continues in a later header: Lex appends it to temp and keeps reading.
        /// </summary>
        const char BLOCK_CONT_STR = '\x5000';
        /// <summary>
        /// Equals the full BLOCK_KIND mask. Lex skips the payload, and on the next refill rewinds
        /// pos by its length so those characters are read again with the following input.
        /// </summary>
        const char BLOCK_CONT_NUM = '\x7000';

        /// <summary>
        /// Escapes a string as a quoted JSON literal. Chars at 32 and above, including non-ASCII,
        /// are copied unchanged.
        /// </summary>
        public static string Stringify( string obj )
        {
            string str = "";
            int i;
            char ch;

            for( i = 0; i < obj.Length; i++ ) {
                switch( ch = obj[i] ) {
                    case '"': str += "\\\""; break;
                    case '\\': str += "\\\\"; break;
                    case '\b': str += "\\b"; break;
                    case '\f': str += "\\f"; break;
                    case '\n': str += "\\n"; break;
                    case '\r': str += "\\r"; break;
                    case '\t': str += "\\t"; break;
                    default:
                        if (ch < 32) str += "\\u" + ((int)ch).ToString( "x4" );
                        else str += ch.ToString();
                        break;
                }
            }

            return '"' + str + '"';
        }

        /// <summary>
        /// Recursive worker for Stringify. A null ws gives compact output; otherwise each element
        /// goes on its own line, indented with ws repeated depth + 1 times.
        /// </summary>
        protected static string StringifyTab( object obj, string ws, int depth )
        {
            if (obj == null) return "null";
    
            Type t = obj.GetType();

            // Type tests use exact type equality, so a subclass of Dictionary<string, object> is
            // not treated as an object here.
            if (t == typeof( string )) return Stringify( (string)obj );

            if (t == typeof( Dictionary<string, object> )) {
                if (((Dictionary<string, object>)obj).Count == 0) return "{}";
                else {
                    // Builds one string per member, then attaches the opening brace to the first
                    // entry and the closing brace to the last, so joining with commas yields the
                    // whole object.
                    List<string> r = new List<string>();

                    if (ws != null) {
                        // With ws = "  " and depth 0, sp is "\r\n  "; each member starts on a new
                        // line indented two spaces.
                        string sp = "\r\n" + string.Concat( Enumerable.Repeat( ws, depth + 1 ) );

                        foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)obj) {
                            r.Add( sp + StringifyTab( p.Key, ws, depth + 1 ) + ": " + StringifyTab( p.Value, ws, depth + 1 ) );
                        }
                        // Dropping one ws from sp puts the closing brace on a new line at the
                        // parent's indentation: "\r\n}" for depth 0.
                        r[r.Count - 1] += sp.Substring( 0, sp.Length - ws.Length ) + "}";
                    } else {
                        foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)obj) {
                            r.Add( StringifyTab( p.Key, ws, depth + 1 ) + ":" + StringifyTab( p.Value, ws, depth + 1 ) );
                        }
                        r[r.Count - 1] += "}";
                    }
                    // r has at least one entry here because the empty dictionary returned "{}"
                    // above.
                    r[0] = '{' + r[0];
                    return string.Join( ",", r );
                }
            }

            // Matches List<object>, object[] and, through covariance, sequences of reference types
            // such as List<string>. Strings were already handled above.
            if (obj is IEnumerable<object>) {
                List<string> r;

                // Count() enumerates the sequence, so the sequence is walked once here and again
                // by the foreach loop below.
                if (((IEnumerable<object>)obj).Count() == 0) return "[]";
                r = new List<string>();
                if (ws != null) {
                    string sp = "\r\n" + string.Concat( Enumerable.Repeat( ws, depth + 1 ) );

                    foreach (object q in (IEnumerable<object>)obj) {
                        r.Add( sp + StringifyTab( q, ws, depth + 1 ) );
                    }
                    r[r.Count - 1] += sp.Substring( 0, sp.Length - ws.Length ) + "]";
                } else {
                    foreach (object q in (IEnumerable<object>)obj) {
                        r.Add( StringifyTab( q, ws, depth + 1 ) );
                    }
                    r[r.Count - 1] += "]";
                }
                r[0] = '[' + r[0];
                return string.Join( ",", r );
            }

            // Booleans must be tested before the fallback below, which would quote them.
            if (t == typeof( bool )) return (bool)obj ? "true" : "false";
            if (t == typeof( double ) || t == typeof( float )) {
                string s = ((IFormattable)obj).ToString( null, CultureInfo.InvariantCulture );
                // Appends ".0" to a whole floating value so it parses back as a double: 1.0 prints
                // "1" and becomes "1.0", while 1E+20 keeps its exponent.
                return s.Contains( "." ) || s.Contains( "E" ) ? s : s + ".0";
            }
            // Integer types print as bare digits.
            if (t == typeof( sbyte ) || t == typeof( byte ) ||
                t == typeof( short ) || t == typeof( ushort ) ||
                t == typeof( int ) || t == typeof( uint ) ||
                t == typeof( long ) || t == typeof( ulong )) return obj.ToString();

            // Every other type, for example decimal or char, is written as the quoted text of its
            // ToString().
            return Stringify( obj.ToString() );
        }

        /// <summary>
        /// Public entry point. Pass ws, such as "\t", for indented output.
        /// </summary>
        public static string Stringify( object obj, string ws = null )
        {
            return StringifyTab( obj, ws, 0 );
        }

        /// <summary>
        /// Reads one JSON value from tr and leaves any following text unread. Punctuation (',',
        /// ':', '}' and ']') comes back as a boxed char, which the object and array branches use to
        /// check separators. Leading whitespace is skipped; empty input throws.
        /// </summary>
        public static object Parse( TextReader tr )
        {
            int cr;

            while ((cr = tr.Peek()) != -1) {
                char c = (char)cr;

                if ( c == ' ' || c == '\t' || c == '\r' || c == '\n' ) {
                    tr.Read(); // ignore.
                } else if ( c == '"' ) { // string.
                    // String literal: reads until the closing quote. Raw control chars below 0x20
                    // and unknown escapes throw.
                    string s = "";
                    tr.Read(); // "
                    while ((cr = tr.Read()) != -1) {
                        if (cr == '"') return s;
                        if (cr < 0x20) throw new Exception( "Invalid JSON primitive: 0x" + cr.ToString("x2") + " ." );
                        if (cr == '\\') {
                            if ((cr = tr.Read()) == -1) break;
                            switch ((char)cr) {
                                case '"': s += '\"'; break;
                                case '\\': s += '\\'; break;
                                case '/': s += '/'; break;
                                case 'b': s += '\b'; break;
                                case 'f': s += '\f'; break;
                                case 'n': s += '\n'; break;
                                case 'r': s += '\r'; break;
                                case 't': s += '\t'; break;
                                case 'u': // utf16
                                    string csu = "";
                                    int h;

                                    for (h = 0; h < 4; h++) {
                                        if ((cr = tr.Read()) == -1) break;
                                        csu += (char)cr;
                                    }
                                    if (csu.Length < 4) throw new Exception( "digits of utf16 are short (" + csu + ") ." );
                                    // The four chars are parsed as a hex Int16, so "FFFF" gives
                                    // -1, and the cast back to char yields 0xFFFF.
                                    s += (char)Convert.ToInt16( csu, 16 );
                                    break;
                                default: throw new Exception( "Invalid escape primitive: 0x" + cr.ToString("x2") + " ." );
                            }
                        } else s += (char)cr;
                    }

                    throw new Exception( "Invalid EOF in string." );
                } else if ( c == '{' ) { // object.
                    // For a duplicate key, the assignment below keeps the last value.
                    Dictionary<string, object> o = new Dictionary<string, object>();
                    object k;

                    tr.Read();
                    // A '}' char straight after '{' means an empty object.
                    k = Parse( tr );
                    if (k != null && k.GetType() == typeof( char ) && (char)k == '}') return o;

                    while (true) {
                        // Each member needs a string key, then a ':' char, then a value that is
                        // not punctuation.
                        if (k == null || k.GetType() != typeof( string )) throw new Exception( "can't find a string key of the member." );
                        object po = Parse( tr );
                        if (po != null && po.GetType() == typeof( char )) {
                            if ((char)po != ':') throw new Exception( "Invalid separator : 0x" + cr.ToString("x2") + " in array." );
                        } else throw new Exception( "Can not find ':' in member." );
 
                        object pv = Parse( tr );
                        if (pv != null && pv.GetType() == typeof( char )) throw new Exception( "element next to character ':' cannot be found." );
                        o[(string)k] = pv;

                        // After a member, only ',' (read another key) or '}' (return) is accepted.
                        object p = Parse( tr );
                        if (p != null && p.GetType() == typeof( char )) {
                            if ((char)p == '}') return o;
                            if ((char)p != ',') throw new Exception( "Invalid separator : 0x" + cr.ToString("x2") + " in members." );
                        } else throw new Exception( "Can not find ',' in members." );

                        k = Parse( tr );
                    }
                } else if ( c == '[' ) { // array.
                    List< object > l = new List<object>();
                    object p;

                    tr.Read();
                    // A ']' char straight after '[' means an empty array.
                    p = Parse( tr );

                    if (p != null && p.GetType() == typeof( char ) && (char)p == ']') return l;

                    // The first element is added without a check; each later element follows a ','
                    // char.
                    l.Add( p );
                    while (true) {
                        p = Parse( tr );
                        if (p != null && p.GetType() == typeof( char )) {
                            if ((char)p == ']') return l;
                            if ((char)p != ',') throw new Exception( "Invalid separator : 0x" + cr.ToString("x2") + " in array." );
                        } else throw new Exception( "Can not find ',' in array." );

                        l.Add( Parse( tr ) );
                    }
                } else if ( c == 't' ) {
                    tr.Read();

                    // Literals are matched char by char after the first letter. Any other char or
                    // end of input throws, and nothing after the literal is checked.
                    foreach (char k in "rue") {
                        if ((cr = tr.Read()) == -1) throw new Exception( "Invalid EOF in token - true." );
                        if (cr != k) throw new Exception( "Invalid char (" + (char)cr + ") in token - true." );
                    }
                    return true;
                } else if ( c == 'f' ) {
                    tr.Read();

                    foreach (char k in "alse") {
                        if ((cr = tr.Read()) == -1) throw new Exception( "Invalid EOF in token - false." );
                        if (cr != k) throw new Exception( "Invalid char (" + (char)cr + ") in token - false." );
                    }
                    return false;
                } else if ( c == 'n' ) {
                    tr.Read();

                    foreach (char k in "ull") {
                        if ((cr = tr.Read()) == -1) throw new Exception( "Invalid EOF in token - null." );
                        if (cr != k) throw new Exception( "Invalid char (" + (char)cr + ") in token - null." );
                    }
                    return null;
                } else { // number.
                    // Number: i marks a leading minus and h marks a fraction or exponent; together
                    // they choose the result type at the end.
                    string s = "";
                    bool i = false, h = false;

                    if (cr == '-') {
                        i = true;
                        s += (char)tr.Read();
                        if ((cr = tr.Peek()) == -1) throw new Exception( "Invalid EOF in token - digits." );
                    }

                    // A leading 1-9 reads the whole digit run. The loop stops at the first char
                    // outside '0'..'9' or at end of input.
                    if ('0' < cr && cr <= '9') {
                        do {
                            s += (char)tr.Read();
                            if ((cr = tr.Peek()) == -1) break;
                            if ('0' > cr) break;
                        } while (cr <= '9');
                    } else if (cr == '0') {
                        // A leading 0 is taken alone: in "012" only "0" is read, and a 0 at end of
                        // input is returned as 0L at once.
                        s += (char)tr.Read();
                        if ((cr = tr.Peek()) == -1) return 0L;
                    } else {
                        // Any other char that does not start a value, such as ',' or '}', is
                        // consumed and returned as a char token. After a '-' it throws.
                        if (s.Length == 0) return (char)tr.Read();
                        throw new Exception( "Invalid char (" + (char)cr + ") in token - integer." );
                    }

                    // A fraction needs at least one digit after the dot. End of input right after
                    // the digits returns the double at once.
                    if (cr == '.') {
                        h = true;
                        s += (char)tr.Read();
                        if ((cr = tr.Peek()) == -1) throw new Exception( "Invalid EOF in token - integer." );
                        if ('0' <= cr && cr <= '9') {
                            s += (char)tr.Read();
                            if ((cr = tr.Peek()) == -1) return double.Parse( s, CultureInfo.InvariantCulture );
                        } else throw new Exception( "Invalid char (" + (char)cr + ") in token - integer." );
                        while ('0' <= cr && cr <= '9') {
                            s += (char)tr.Read();
                            if ((cr = tr.Peek()) == -1) return double.Parse( s, CultureInfo.InvariantCulture );
                        }
                    }

                    // Exponent with an optional sign. Reaching end of input inside its digits
                    // returns the double at once.
                    if (cr == 'e' || cr == 'E') {
                        h = true;
                        s += (char)tr.Read();
                        if ((cr = tr.Peek()) == -1) throw new Exception( "Invalid EOF in token - exponent." );
                        if (cr == '-' || cr == '+') {
                            s += (char)tr.Read();
                            if ((cr = tr.Peek()) == -1) throw new Exception( "Invalid EOF in token - exponent." );
                        }

                        while ('0' <= cr && cr <= '9') {
                            s += (char)tr.Read();
                            if ((cr = tr.Peek()) == -1) return double.Parse( s, CultureInfo.InvariantCulture );
                        }
                    }

                    if (h) return double.Parse( s, CultureInfo.InvariantCulture );

                    // Negative integers must fit in long; long.Parse throws otherwise.
                    if (i) {
                        return long.Parse( s, CultureInfo.InvariantCulture );
                    } else {
                        // Positive integers go through ulong, so 18446744073709551615 comes back
                        // as ulong while 42 comes back as long.
                        ulong u = ulong.Parse( s, CultureInfo.InvariantCulture );
                        return u > 0x7FFFFFFFFFFFFFFF ? (object)u : (long)u;
                    }
                }
            }

            // Reached when the input holds only whitespace.
            throw new Exception( "Invalid EOF." );
        }

        /// <summary>
        /// Most source units passed to one native conversion call.
        /// </summary>
        int unit;
        /// <summary>
        /// Next unconverted position in source: bytes for UTF-8, 16-bit units for UTF-16 bytes or
        /// string chars. Parse(Stream) and the stream refill in Lex also reuse it briefly to hold a
        /// Read count.
        /// </summary>
        int pos;
        /// <summary>
        /// Read index into destination; reset to 0 after each refill.
        /// </summary>
        int offset;
        /// <summary>
        /// Valid length of source: bytes for a byte array or stream buffer, chars for a string.
        /// </summary>
        int bytesread;
        /// <summary>
        /// Open input stream. Null means no more data will arrive; Close sets it to null when Read
        /// returns 0.
        /// </summary>
        Stream stream;
        /// <summary>
        /// Whether Close also closes the stream when the input is used up.
        /// </summary>
        bool needclose;
        /// <summary>
        /// Read buffer for stream input, allocated by Resize or by Parse(Stream).
        /// </summary>
        byte[] buffer;
        /// <summary>
        /// Token stream written by the native routines and read by Lex; a zero char marks its end.
        /// </summary>
        char[] destination;
        /// <summary>
        /// Collects the continuation pieces of a string that is split across headers.
        /// </summary>
        string temp;
        /// <summary>
        /// The byte[] or string being parsed. Lex sets it to null once all input is converted, and
        /// its end-of-input checks test for that.
        /// </summary>
        object source;
        /// <summary>
        /// Chooses the UTF-8 routines; otherwise source is treated as UTF-16.
        /// </summary>
        bool isUtf8;
        /// <summary>
        /// Value decoded from the last header. It is valid only until the next Lex call.
        /// </summary>
        object obj;
        /// <summary>
        /// Last char Lex read. It is passed as the option argument when destination is refilled.
        /// </summary>
        char ch;

        /// <summary>
        /// buffer stays null until Resize or Parse(Stream) allocates it.
        /// </summary>
        public JSON() { stream = null; Resize( 4095, -1 ); }
        /// <summary>
        /// Sizes destination from unitsize: with 4095 it holds (4095 + 1) / 2 * 3 + 1 = 6145 chars.
        /// A negative buffersize keeps the current buffer.
        /// </summary>
        public void Resize( int unitsize, int buffersize = -1 ) { unit = unitsize; destination = new char[(unit + 1) / 2 * 3 + 1]; if (0 <= buffersize) buffer = new byte[buffersize]; }

        /// <summary>
        /// Each native routine is bound twice, to the same entry point in a 32-bit and a 64-bit
        /// library. Every caller picks one with Environment.Is64BitProcess.
        /// </summary>
        [DllImport( "NativeUtil.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Be5FsBW77zBw" )]
        static extern int utf8_to_json_chunk( byte[] source, int offset, int length, [Out] char[] destination, int option = 0 );
        [DllImport( "NativeUtil64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Be5FsBW77zBw" )]
        static extern int utf8_to_json_chunk64( byte[] source, int offset, int length, [Out] char[] destination, int option = 0 );

        /// <summary>
        /// The final variants are used for the last piece of the input, the chunk variants for
        /// every earlier piece.
        /// </summary>
        [DllImport( "NativeUtil.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "UP6x4fo574XH" )]
        static extern int utf8_to_json_final( byte[] source, int offset, int length, [Out] char[] destination, int option = 0 );
        [DllImport( "NativeUtil64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "UP6x4fo574XH" )]
        static extern int utf8_to_json_final64( byte[] source, int offset, int length, [Out] char[] destination, int option = 0 );

        [DllImport( "NativeUtil.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cefZ3nqI8bht" )]
        static extern int utf16_to_json_chunk( byte[] source, int offset, int length, [Out] char[] destination, int option = 0 );
        [DllImport( "NativeUtil64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cefZ3nqI8bht" )]
        static extern int utf16_to_json_chunk64( byte[] source, int offset, int length, [Out] char[] destination, int option = 0 );
        /// <summary>
        /// Overload taking a string, used by Parse(string); offset and length count chars.
        /// </summary>
        [DllImport( "NativeUtil.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cefZ3nqI8bht" )]
        static extern int utf16_to_json_chunk( string source, int offset, int length, [Out] char[] destination, int option = 0 );
        [DllImport( "NativeUtil64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "cefZ3nqI8bht" )]
        static extern int utf16_to_json_chunk64( string source, int offset, int length, [Out] char[] destination, int option = 0 );

        [DllImport( "NativeUtil.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "o9VvpKhpUKKQ" )]
        static extern int utf16_to_json_final( byte[] source, int offset, int length, [Out] char[] destination, int option = 0 );
        [DllImport( "NativeUtil64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "o9VvpKhpUKKQ" )]
        static extern int utf16_to_json_final64( byte[] source, int offset, int length, [Out] char[] destination, int option = 0 );
        [DllImport( "NativeUtil.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "o9VvpKhpUKKQ" )]
        static extern int utf16_to_json_final( string source, int offset, int length, [Out] char[] destination, int option = 0 );
        [DllImport( "NativeUtil64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "o9VvpKhpUKKQ" )]
        static extern int utf16_to_json_final64( string source, int offset, int length, [Out] char[] destination, int option = 0 );

        /// <summary>
        /// Converts integer text from destination and reports overflow or signedness through
        /// status.
        /// </summary>
        [DllImport( "NativeUtil.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "F5sY9GQnEkpZ" )]
        static extern long wjson_integer_to_longlong( char[] source, int offset, int length, out int status );
        [DllImport( "NativeUtil64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "F5sY9GQnEkpZ" )]
        static extern long wjson_integer_to_longlong64( char[] source, int offset, int length, out int status );

        /// <summary>
        /// Converts fraction text from destination to a double.
        /// </summary>
        [DllImport( "NativeUtil.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "A82XPp646vvH" )]
        static extern double wjson_fraction_to_double( char[] source, int offset, int length );
        [DllImport( "NativeUtil64.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "A82XPp646vvH" )]
        static extern double wjson_fraction_to_double64( char[] source, int offset, int length );

        /// <summary>
        /// A status of -1 throws OverflowException with the digits in the message. A status of 1
        /// returns the same 64 bits as ulong; any other status returns long.
        /// </summary>
        object IntegerOf( char[] source, int offset, int length )
        {
            int status;
            long value = Environment.Is64BitProcess ?
                wjson_integer_to_longlong64( source, offset, length, out status ) :
                wjson_integer_to_longlong( source, offset, length, out status );
            if (status != -1) {
                return status == 1 ? (object)(ulong)value : value;
            } else {
                throw new OverflowException( "overflow of integer: " + new string( source, offset, length ) + " ." );
            }
        }

        /// <summary>
        /// Returns the next token: a plain char for punctuation or literals, a header char after
        /// setting obj, or (char)0 at the end of input. Whenever destination runs out, it first
        /// converts the next piece of source. Continuation string pieces and continued numbers are
        /// consumed here and never returned.
        /// </summary>
        private char Lex()
        {
            while (true) {
                // A zero at offset means destination is used up and must be refilled before
                // reading on.
                if (destination[offset] == 0) {
                    // Once source is null, every later call returns 0, the end-of-input token.
                    if (source == null) return (char)0;
                    // After a continued-number header, pos goes back by its payload length so
                    // those source units are converted again with the next piece.
                    if ((ch & BLOCK_CONT_NUM) == BLOCK_CONT_NUM) pos -= ch & 0xFFF;
                    if (isUtf8) {
                        byte[] u8 = (byte[])source;
                        // More than unit bytes remain, so convert one chunk and advance pos by the
                        // count the routine returns.
                        if (unit < bytesread - pos) {
                            pos += Environment.Is64BitProcess ?
                                utf8_to_json_chunk64( u8, pos, unit, destination, ch ) :
                                utf8_to_json_chunk( u8, pos, unit, destination, ch );
                        } else if (stream == null) {
                            // No stream: the array is the whole input. Convert the remainder with
                            // the final variant, or mark the end once pos reaches bytesread.
                            if (bytesread <= pos) {
                                source = null; return (char)0;
                            }
                            pos += Environment.Is64BitProcess ?
                                utf8_to_json_final64( u8, pos, bytesread - pos, destination, ch ) :
                                utf8_to_json_final( u8, pos, bytesread - pos, destination, ch );
                        } else {
                            // Stream input: move the unconsumed tail to the start of the buffer,
                            // then top it up until it is full or Read returns 0. Returning 0 calls
                            // Close, which sets stream to null.
                            System.Array.Copy( u8, pos, u8, 0, bytesread -= pos );
                            do {
                                if ((pos = stream.Read( u8, bytesread, u8.Length - bytesread )) == 0) { Close( needclose ); break; } 
                            } while ((bytesread += pos) < u8.Length);
                            // The piece now starts at buffer index 0, so pos becomes the converted
                            // count rather than being advanced.
                            pos = unit < bytesread ?
                                Environment.Is64BitProcess ? 
                                    utf8_to_json_chunk64( u8, 0, unit, destination, ch ) :
                                    utf8_to_json_chunk( u8, 0, unit, destination, ch ) :
                                Environment.Is64BitProcess ? 
                                    utf8_to_json_final64( u8, 0, bytesread, destination, ch ) :
                                    utf8_to_json_final( u8, 0, bytesread, destination, ch );
                        }
                    } else {
                        if (source.GetType() == typeof( string )) {
                            string u16 = (string)source;
                            // String input has no stream, so it only alternates between chunk and
                            // final conversion.
                            if (unit < bytesread - pos) {
                                pos += Environment.Is64BitProcess ?
                                    utf16_to_json_chunk64( u16, pos, unit, destination, ch ) :
                                    utf16_to_json_chunk( u16, pos, unit, destination, ch );
                            } else {
                                if (bytesread <= pos) {
                                    source = null; return (char)0;
                                }
                                pos += Environment.Is64BitProcess ?
                                    utf16_to_json_final64( u16, pos, bytesread - pos, destination, ch ) :
                                    utf16_to_json_final( u16, pos, bytesread - pos, destination, ch );
                            }
                        } else {
                            byte[] u16 = (byte[])source;
                            // Byte-array UTF-16 counts in 16-bit units, so bytesread is halved; an
                            // odd trailing byte is not counted.
                            int blength = bytesread >> 1;
                            if (unit < blength - pos) {
                                pos += Environment.Is64BitProcess ?
                                    utf16_to_json_chunk64( u16, pos, unit, destination, ch ) :
                                    utf16_to_json_chunk( u16, pos, unit, destination, ch );
                            } else if (stream == null) {
                                if (blength <= pos) {
                                    source = null; return (char)0;
                                }
                                pos += Environment.Is64BitProcess ?
                                    utf16_to_json_final64( u16, pos, blength - pos, destination, ch ) :
                                    utf16_to_json_final( u16, pos, blength - pos, destination, ch );
                            } else {
                                // pos is a unit index; doubling it gives the byte offset needed
                                // for the byte copy below.
                                pos <<= 1;
                                System.Array.Copy( u16, pos, u16, 0, bytesread -= pos );
                                do {
                                    if ((pos = stream.Read( u16, bytesread, u16.Length - bytesread )) == 0) { Close( needclose ); break; } 
                                } while ((bytesread += pos) < u16.Length);

                                blength = bytesread >> 1;
                                pos = unit < blength ?
                                    Environment.Is64BitProcess ? 
                                        utf16_to_json_chunk64( u16, 0, unit, destination, ch ) :
                                        utf16_to_json_chunk( u16, 0, unit, destination, ch ) :
                                    Environment.Is64BitProcess ? 
                                        utf16_to_json_final64( u16, 0, blength, destination, ch ) :
                                        utf16_to_json_final( u16, 0, blength, destination, ch );
                            }
                        }
                    }
                    // New tokens start at the beginning of destination.
                    offset = 0;
                }

                switch (ch = destination[this.offset++]) {
                    // If a refill produced no tokens, step back so the next pass refills again.
                    case (char)0:
                        offset--; break;
                    default:
                        // Chars without the header bit are returned as they are, for example '{',
                        // ',' or the codes \x01..\x03 that Parse maps to null, false and true.
                        if ((ch & BLOCK_CHARS) == 0) return ch;

                        int length = ch & 0xFFF;
                        int kind = ch & BLOCK_KIND;
                        // All three kinds with BLOCK_STRING set (string, continued string,
                        // continued number) are handled in this branch.
                        if ((kind & BLOCK_STRING) != 0) {
                            if (kind == BLOCK_STRING) {
                                obj = temp + new string( destination, offset, length ); temp = ""; offset += length; return ch;
                            }
                            if (kind == BLOCK_CONT_STR) temp += new string( destination, offset, length );
                            offset += length;
                            continue;
                        }
                        switch (kind) {
                            case BLOCK_INTEGER:
                                // INTEGER is zero, so a header with no kind bits is an integer.
                                obj = this.IntegerOf( destination, offset, length );
                                break;
                            case BLOCK_FRACTION:
                                obj = Environment.Is64BitProcess ?
                                        wjson_fraction_to_double64( destination, offset, length ) :
                                        wjson_fraction_to_double( destination, offset, length );
                                // A NaN from the native conversion makes the text go through
                                // double.Parse instead.
                                if (double.IsNaN( (double)obj )) {
                                    obj = double.Parse( new string( destination, offset, length ), CultureInfo.InvariantCulture );
                                }
                                break;
                            default:
                                obj = double.Parse( new string( destination, offset, length ), CultureInfo.InvariantCulture );
                                break;
                        }
                        // Moves past the payload so the next call starts at the following header.
                        offset += length;
                        return ch;
                }
            }
        }
        /// <summary>
        /// Recursive descent over the tokens from Lex. Scalars come from obj; punctuation,
        /// including the 0 end token, comes back as a boxed char.
        /// </summary>
        protected object Parse()
        {
            char chk = this.Lex();
            // A header means obj already holds a string or number.
            if ((chk & BLOCK_CHARS) != 0) return obj;
            else if (chk > '[') {
                // Every char above '[' except '{' is returned unchanged as a char, for example '}'
                // and ']'.
                if (chk == '{') {
                    Dictionary<string, object> o = new Dictionary<string, object>();
                    string s;

                    chk = Lex();
                    if (chk == '}') return o;

                    while (true) {
                        // The key must be a complete string header; a number header or punctuation
                        // here throws.
                        if ((chk & (BLOCK_CHARS | BLOCK_KIND)) != (BLOCK_CHARS | BLOCK_STRING)) throw new Exception( "can't find a string key of the member." );
                        // The key is taken from obj before the next Lex call overwrites it.
                        s = (string)obj;
                        if (Lex() != ':') throw new Exception( "':' next to the string key cannot be found." );
                        object po = Parse();
                        if (po != null && po.GetType() == typeof( char )) throw new Exception( "element next to character ':' cannot be found." );
                        // For a duplicate key, the later value replaces the earlier one.
                        o[s] = po;
                        chk = Lex();
                        if (chk == ',') {
                            chk = Lex(); // the string key of the next member.
                        } else if (chk == '}') {
                            return o;
                        } else throw new Exception( "',' or '}' next to element cannot be found." );
                    }
                }
                return chk;
            } else if (chk == '[') {
                List< object > l = new List<object>();
                object p = Parse();

                // A ']' as the first token means an empty array.
                if (p != null && p.GetType() == typeof( char ) && (char)p == ']') return l;

                do {
                    l.Add( p );
                    chk = Lex();

                    if (chk == ',') {
                        p = Parse();
                        // A char after ',' (for example ']' in "[1,]") leaves the loop and throws
                        // below.
                        if (p != null && p.GetType() == typeof( char )) break;
                    } else if (chk == ']') {
                        return l;
                    } else throw new Exception( "',' or ']' next to element cannot be found." );

                } while (true);

                throw new Exception( "element next to character ',' cannot be found." );
            } else {
                // The control codes stand for the literals; any other char, including 0 at the end
                // of input, is returned for the caller to reject.
                switch (chk) {
                    case '\x03': return true;
                    case '\x02': return false;
                    case '\x01': return null;
                    default: return chk;
                }
            }
        }

        /// <summary>
        /// Shared start for byte input. It detects a byte-order mark, converts the first piece and
        /// parses one value, then requires end of input.
        /// </summary>
        object _Parse()
        {
            byte[] u8;
            int length;

            u8 = (byte[])source;
            // An FF FE mark switches to UTF-16 and skips one 16-bit unit. An EF BB BF mark
            // switches to UTF-8 and skips three bytes. Either mark overrides the caller's isUtf8.
            if (2 <= bytesread && u8[0] == 0xFF && u8[1] == 0xFE) {
                isUtf8 = false;
                pos = 1;
            } else if (3 <= bytesread && u8[0] == 0xEF && u8[1] == 0xBB && u8[2] == 0xBF) {
                isUtf8 = true;
                pos = 3;
            } else {
                pos = 0;
            }
            // Clear the token state before the first conversion.
            temp = "";
            offset = 0;
            // The first conversion passes the default option of 0, since no token has been read
            // yet.
            if (isUtf8) {
                pos += unit < bytesread - pos ?
                    Environment.Is64BitProcess ?
                        utf8_to_json_chunk64( u8, pos, unit, destination ) :
                        utf8_to_json_chunk( u8, pos, unit, destination ) :
                    Environment.Is64BitProcess ?
                        utf8_to_json_final64( u8, pos, bytesread - pos, destination ) :
                        utf8_to_json_final( u8, pos, bytesread - pos, destination );
            } else {
                length = bytesread >> 1;
                pos += unit < length - pos ?
                    Environment.Is64BitProcess ?
                        utf16_to_json_chunk64( u8, pos, unit, destination ) :
                        utf16_to_json_chunk( u8, pos, unit, destination ) :
                    Environment.Is64BitProcess ?
                        utf16_to_json_final64( u8, pos, length - pos, destination ) :
                        utf16_to_json_final( u8, pos, length - pos, destination );
            }

            object o = Parse();
            // A char result means punctuation or empty input where a value was expected.
            if (o != null && o.GetType() == typeof( char )) throw new Exception( "element cannot be found." );
            // Lex returns 0 only after source is set to null, so this rejects trailing tokens and
            // also requires all input to be converted.
            if (Lex() != 0) throw new Exception( "EOF not found." );
            return o;
        }

        /// <summary>
        /// Releases the arrays and the stream. Parsing again needs Resize first, since destination
        /// is null afterwards.
        /// </summary>
        public void Dispose() { source = null; buffer = null; destination = null; Close( needclose ); }
        /// <summary>
        /// The stream reference is always dropped, which tells Lex no more data will come. The
        /// stream itself is closed only when isForce is true.
        /// </summary>
        public void Close( bool isForce ) { if (isForce && stream != null) stream.Close(); stream = null; }
        /// <summary>
        /// Parses a whole byte array; a byte-order mark at its start takes priority over isUtf8.
        /// </summary>
        public object Parse( byte[] source, bool isUtf8 = true )
        {
            this.source = source; this.isUtf8 = isUtf8; this.stream = null;
            bytesread = source.Length;
            return _Parse();
        }
        /// <summary>
        /// Reads from stream through buffer, growing it to at least 0x10000 bytes. needclose
        /// decides whether the stream is closed once Read returns 0.
        /// </summary>
        public object Parse( Stream stream, bool isUtf8 = true, bool needclose = false )
        {
            if (buffer == null || buffer.Length < 0x10000) buffer = new byte[0x10000];
            source = buffer; this.isUtf8 = isUtf8; this.stream = stream; this.needclose = needclose;
            bytesread = 0;
            // Fills the buffer before the first conversion, so _Parse can check for a byte-order
            // mark.
            do {
                if ((pos = stream.Read( buffer, bytesread, buffer.Length - bytesread )) == 0) { Close( needclose ); break; } 
            } while ((bytesread += pos) < buffer.Length);
            return _Parse();
        }
        /// <summary>
        /// Parses a string as UTF-16 with no byte-order mark check; pos and lengths count chars.
        /// </summary>
        public object Parse( string source )
        {
            this.source = source; this.isUtf8 = false; this.stream = null;

            bytesread = source.Length;
            temp = "";
            offset = 0;
            pos = 0;
            // The same chunk-or-final choice as in _Parse, with the default option of 0.
            pos = unit < bytesread ?
                Environment.Is64BitProcess ?
                    utf16_to_json_chunk64( source, pos, unit, destination ) :
                    utf16_to_json_chunk( source, pos, unit, destination ) :
                Environment.Is64BitProcess ?
                    utf16_to_json_final64( source, pos, bytesread, destination ) :
                    utf16_to_json_final( source, pos, bytesread, destination );

            // As in _Parse, the result must be a value, and Lex must then report the end of input.
            object o = Parse();
            if (o != null && o.GetType() == typeof( char )) throw new Exception( "element cannot be found." );
            if (Lex() != 0) throw new Exception( "EOF not found." );
            return o;
        }
        /// <summary>
        /// Opens the file and parses it with needclose true. A successful parse has reached the end
        /// of the stream, where Close closes the file.
        /// </summary>
        public object ParseFromFile( string filepath, bool isUtf8 = true )
        {
            FileStream fs = null;
            try {
                return this.Parse( fs = new FileStream( filepath, FileMode.Open, FileAccess.Read ), isUtf8, true );
            } catch (Exception e) {
                // On failure the file is disposed before the exception is passed to
                // AppUtil.ThrowException.
                if (fs != null) fs.Dispose();
                AppUtil.ThrowException( e ); // re-throw.
            }
            // Reached only if AppUtil.ThrowException returns normally.
            return null;
        }

    }
}
