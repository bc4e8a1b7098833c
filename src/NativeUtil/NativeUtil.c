/*
 * NativeUtil: the lexers behind Custom.JSON and Custom.CSV.
 *
 * Each converter reads `length` units (bytes for UTF-8, 16-bit units for UTF-16) from `source`
 * at `offset`, writes codes into `destination` and returns how many units it consumed. A chunk
 * call stops before anything that the next chunk may complete; a final call consumes all.
 * `option` is the last code the caller read, which tells a call the state the previous one
 * ended in.
 *
 * JSON codes: structural characters as they are, 3/2/1 for true/false/null, 0 at the end, and
 * headers 0x8000 | kind | length followed by length characters: kind 0x4000 a string, 0x5000 a
 * piece of a string that goes on, 0x0000 an integer, 0x1000 a fraction, 0x2000 a number with an
 * exponent, 0x7000 a number cut at the end of the chunk (the caller reads it again).
 *
 * CSV codes: 0x0000 | n text closes a field, 0x8000 | n text appends to it, 0xC000 | n text
 * appends text of a quoted field that goes on, 0x4000 closes the field and the record, 0x7000
 * ends the block.
 */
#include <stdint.h>
#include <math.h>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

typedef uint16_t unit16;

#define MAXLEN 0xFFF

typedef struct {
    const uint8_t *u8;
    const unit16 *u16;
    int pos, end, final;
} input;

static int peek(const input *in, int at)
{
    return in->u8 ? in->u8[at] : in->u16[at];
}

/*
 * Decodes one character at in->pos into out (one or two UTF-16 units). Returns the units
 * written, or 0 when a UTF-8 sequence is cut at the end of a chunk; advances in->pos.
 */
static int decode(input *in, unit16 *out)
{
    if (!in->u8) {
        out[0] = in->u16[in->pos++];
        return 1;
    }
    const uint8_t *s = in->u8 + in->pos;
    int left = in->end - in->pos, need;
    uint32_t cp;
    if (s[0] < 0x80) { out[0] = s[0]; in->pos++; return 1; }
    else if ((s[0] & 0xE0) == 0xC0) { need = 2; cp = s[0] & 0x1F; }
    else if ((s[0] & 0xF0) == 0xE0) { need = 3; cp = s[0] & 0x0F; }
    else if ((s[0] & 0xF8) == 0xF0) { need = 4; cp = s[0] & 0x07; }
    else { out[0] = 0xFFFD; in->pos++; return 1; }
    if (left < need && !in->final) return 0;
    for (int i = 1; i < need; i++) {
        if (left <= i || (s[i] & 0xC0) != 0x80) { out[0] = 0xFFFD; in->pos += i; return 1; }
        cp = (cp << 6) | (s[i] & 0x3F);
    }
    in->pos += need;
    if (cp >= 0x10000) {
        cp -= 0x10000;
        out[0] = (unit16)(0xD800 | (cp >> 10));
        out[1] = (unit16)(0xDC00 | (cp & 0x3FF));
        return 2;
    }
    out[0] = (unit16)cp;
    return 1;
}

static int hexval(int c)
{
    if ('0' <= c && c <= '9') return c - '0';
    if ('a' <= c && c <= 'f') return c - 'a' + 10;
    if ('A' <= c && c <= 'F') return c - 'A' + 10;
    return -1;
}

static int is_number_char(int c)
{
    return ('0' <= c && c <= '9') || c == '-' || c == '+' || c == '.' || c == 'e' || c == 'E';
}

static int json_convert(input *in, unit16 *dst, int option)
{
    int start = in->pos, o = 0;
    int instr = (option & 0xF000) == 0xD000;
    unit16 units[2];

    for (;;) {
        if (instr) {
            int head = o++, n = 0, cut = 0;
            while (in->pos < in->end) {
                int c = peek(in, in->pos), w;
                if (c == '"') {
                    in->pos++;
                    instr = 0;
                    break;
                }
                if (c == '\\') {
                    int left = in->end - in->pos;
                    if (left < 2 || (peek(in, in->pos + 1) == 'u' && left < 6)) {
                        if (!in->final) { cut = 1; break; }
                        in->pos = in->end;
                        break;
                    }
                    int e = peek(in, in->pos + 1);
                    in->pos += 2;
                    w = 1;
                    switch (e) {
                        case 'b': units[0] = '\b'; break;
                        case 'f': units[0] = '\f'; break;
                        case 'n': units[0] = '\n'; break;
                        case 'r': units[0] = '\r'; break;
                        case 't': units[0] = '\t'; break;
                        case 'u': {
                            int v = 0;
                            for (int i = 0; i < 4; i++) {
                                int h = hexval(peek(in, in->pos + i));
                                v = v * 16 + (h < 0 ? 0 : h);
                            }
                            in->pos += 4;
                            units[0] = (unit16)v;
                            break;
                        }
                        default: units[0] = (unit16)e; break;
                    }
                } else if ((w = decode(in, units)) == 0) {
                    cut = 1;
                    break;
                }
                if (n + w > MAXLEN) {
                    dst[head] = (unit16)(0xD000 | n);
                    head = o++;
                    n = 0;
                }
                for (int i = 0; i < w; i++) dst[o + i] = units[i];
                o += w;
                n += w;
            }
            if (instr || cut) {
                /* The string goes on in the next chunk. */
                dst[head] = (unit16)(0xD000 | n);
                break;
            }
            dst[head] = (unit16)(0xC000 | n);
            continue;
        }

        while (in->pos < in->end) {
            int c = peek(in, in->pos);
            if (c != ' ' && c != '\t' && c != '\r' && c != '\n') break;
            in->pos++;
        }
        if (in->end <= in->pos) break;

        int c = peek(in, in->pos);
        if (c == '"') {
            in->pos++;
            instr = 1;
        } else if (c == '-' || ('0' <= c && c <= '9')) {
            int q = in->pos, kind = 0x0000;
            while (q < in->end && is_number_char(peek(in, q))) {
                int d = peek(in, q++);
                if (d == 'e' || d == 'E') kind = 0x2000;
                else if (d == '.' && kind == 0x0000) kind = 0x1000;
            }
            if (q == in->end && !in->final) kind = 0x7000;
            int n = q - in->pos;
            if (n > MAXLEN) n = MAXLEN;
            dst[o++] = (unit16)(0x8000 | kind | n);
            for (int i = 0; i < n; i++) dst[o++] = (unit16)peek(in, in->pos + i);
            in->pos = q;
            if (kind == 0x7000) break;
        } else if (c == 't' || c == 'f' || c == 'n') {
            const char *word = c == 't' ? "true" : c == 'f' ? "false" : "null";
            int len = c == 'f' ? 5 : 4, i;
            if (in->end - in->pos < len && !in->final) break;
            for (i = 0; i < len && in->pos + i < in->end && peek(in, in->pos + i) == word[i]; i++) { }
            if (i == len) {
                dst[o++] = (unit16)(c == 't' ? 3 : c == 'f' ? 2 : 1);
                in->pos += len;
            } else {
                dst[o++] = '?';
                in->pos++;
            }
        } else if (c == '{' || c == '}' || c == '[' || c == ']' || c == ',' || c == ':') {
            dst[o++] = (unit16)c;
            in->pos++;
        } else {
            /* Anything else is no token; the parser rejects it. */
            if (decode(in, units) == 0) break;
            dst[o++] = '?';
        }
    }
    dst[o] = 0;
    return in->pos - start;
}

static int csv_convert(input *in, unit16 *dst, int option)
{
    int start = in->pos, o = 0;
    int tag = option & 0xF000;
    int inquote = tag == 0xC000;
    int fieldstart = tag == 0x0000 || tag == 0x4000;
    int pending = option != 0 && tag != 0x4000 && tag != 0x7000;
    unit16 units[2];

    while (in->pos < in->end) {
        int head = o++, n = 0, code = -1;
        if (inquote) {
            while (in->pos < in->end) {
                int c = peek(in, in->pos), w;
                if (c == '"') {
                    if (in->pos + 1 >= in->end && !in->final) { code = 0xC000; break; }
                    if (in->pos + 1 < in->end && peek(in, in->pos + 1) == '"') {
                        in->pos += 2;
                        units[0] = '"';
                        w = 1;
                    } else {
                        in->pos++;
                        inquote = 0;
                        code = 0x8000;
                        break;
                    }
                } else if ((w = decode(in, units)) == 0) {
                    code = 0xC000;
                    break;
                }
                if (n + w > MAXLEN) { dst[head] = (unit16)(0xC000 | n); head = o++; n = 0; }
                for (int i = 0; i < w; i++) dst[o + i] = units[i];
                o += w;
                n += w;
            }
            dst[head] = (unit16)((code < 0 ? 0xC000 : code) | n);
            pending = 1;
            if (code == 0xC000 || (code < 0 && in->pos >= in->end)) break;
            continue;
        }
        if (fieldstart && peek(in, in->pos) == '"') {
            o--;
            in->pos++;
            inquote = 1;
            fieldstart = 0;
            pending = 1;
            continue;
        }
        while (in->pos < in->end) {
            int c = peek(in, in->pos), w;
            if (c == ',') {
                in->pos++;
                code = 0x0000;
                break;
            }
            if (c == '\n' || c == '\r') {
                if (c == '\r') {
                    if (in->pos + 1 >= in->end && !in->final) { code = -2; break; }
                    if (in->pos + 1 < in->end && peek(in, in->pos + 1) == '\n') in->pos++;
                }
                in->pos++;
                code = 0x4000;
                break;
            }
            if ((w = decode(in, units)) == 0) { code = -2; break; }
            if (n + w > MAXLEN) { dst[head] = (unit16)(0x8000 | n); head = o++; n = 0; }
            for (int i = 0; i < w; i++) dst[o + i] = units[i];
            o += w;
            n += w;
        }
        if (code == 0x0000) {
            dst[head] = (unit16)n;
            fieldstart = 1;
            pending = 1;
        } else if (code == 0x4000) {
            if (n == 0) o--; else dst[head] = (unit16)(0x8000 | n);
            dst[o++] = 0x4000;
            fieldstart = 1;
            pending = 0;
        } else {
            /* The text goes on in the next block, or the input ends. */
            if (n == 0) o--; else { dst[head] = (unit16)(0x8000 | n); pending = 1; fieldstart = 0; }
            if (code == -2) break;
        }
    }
    if (in->final && pending && in->pos >= in->end) dst[o++] = 0x4000;
    dst[o] = 0x7000;
    return in->pos - start;
}

static input make8(const uint8_t *s, int offset, int length, int final)
{
    input in = { s, 0, offset, offset + length, final };
    return in;
}

static input make16(const unit16 *s, int offset, int length, int final)
{
    input in = { 0, s, offset, offset + length, final };
    return in;
}

/* utf8_to_json_chunk */
EXPORT int Be5FsBW77zBw(const uint8_t *source, int offset, int length, unit16 *destination, int option)
{
    input in = make8(source, offset, length, 0);
    return json_convert(&in, destination, option);
}

/* utf8_to_json_final */
EXPORT int UP6x4fo574XH(const uint8_t *source, int offset, int length, unit16 *destination, int option)
{
    input in = make8(source, offset, length, 1);
    return json_convert(&in, destination, option);
}

/* utf16_to_json_chunk */
EXPORT int cefZ3nqI8bht(const unit16 *source, int offset, int length, unit16 *destination, int option)
{
    input in = make16(source, offset, length, 0);
    return json_convert(&in, destination, option);
}

/* utf16_to_json_final */
EXPORT int o9VvpKhpUKKQ(const unit16 *source, int offset, int length, unit16 *destination, int option)
{
    input in = make16(source, offset, length, 1);
    return json_convert(&in, destination, option);
}

/* utf8_to_csv_chunk */
EXPORT int AnIl2UjF8thP(const uint8_t *source, int offset, int length, unit16 *destination, int option)
{
    input in = make8(source, offset, length, 0);
    return csv_convert(&in, destination, option);
}

/* utf8_to_csv_final */
EXPORT int hScGOXx296cD(const uint8_t *source, int offset, int length, unit16 *destination, int option)
{
    input in = make8(source, offset, length, 1);
    return csv_convert(&in, destination, option);
}

/* utf16_to_csv_chunk */
EXPORT int NJ2Leyj6YZve(const unit16 *source, int offset, int length, unit16 *destination, int option)
{
    input in = make16(source, offset, length, 0);
    return csv_convert(&in, destination, option);
}

/* utf16_to_csv_final */
EXPORT int rf8z8YeMf7OG(const unit16 *source, int offset, int length, unit16 *destination, int option)
{
    input in = make16(source, offset, length, 1);
    return csv_convert(&in, destination, option);
}

/*
 * wjson_integer_to_longlong: status 0 for a value that fits a signed 64-bit integer, 1 for one
 * that only fits unsigned, -1 for an overflow.
 */
EXPORT long long F5sY9GQnEkpZ(const unit16 *source, int offset, int length, int *status)
{
    const unit16 *s = source + offset;
    int negative = 0 < length && s[0] == '-';
    unsigned long long value = 0;
    for (int i = negative; i < length; i++) {
        unsigned d = (unsigned)(s[i] - '0');
        if (9 < d || value > (18446744073709551615ULL - d) / 10) { *status = -1; return 0; }
        value = value * 10 + d;
    }
    if (negative) {
        if (value > 9223372036854775808ULL) { *status = -1; return 0; }
        *status = 0;
        return (long long)(0 - value);
    }
    *status = value > 9223372036854775807ULL ? 1 : 0;
    return (long long)value;
}

/*
 * wjson_fraction_to_double: exact where the digits fit a double's mantissa and the power of ten
 * is exact (the result is then correctly rounded); NaN otherwise.
 */
EXPORT double A82XPp646vvH(const unit16 *source, int offset, int length)
{
    static const double pow10[] = { 1e0, 1e1, 1e2, 1e3, 1e4, 1e5, 1e6, 1e7, 1e8, 1e9, 1e10, 1e11,
        1e12, 1e13, 1e14, 1e15, 1e16, 1e17, 1e18, 1e19, 1e20, 1e21, 1e22 };
    const unit16 *s = source + offset;
    int i = 0, digits = 0, scale = 0, point = 0, negative = 0;
    unsigned long long mantissa = 0;
    if (i < length && s[i] == '-') { negative = 1; i++; }
    for (; i < length; i++) {
        if (s[i] == '.' && !point) { point = 1; continue; }
        unsigned d = (unsigned)(s[i] - '0');
        if (9 < d) return NAN;
        if (mantissa != 0 || d != 0) digits++;
        if (15 < digits) return NAN;
        mantissa = mantissa * 10 + d;
        if (point) scale++;
    }
    if (22 < scale) return NAN;
    double value = (double)mantissa / pow10[scale];
    return negative ? -value : value;
}
