using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Kerbcast
{
    // A small JSON reader for what the viewers post. An object reads as a
    // Dictionary<string, object> (a repeated key wins last), an array as a List<object>, every
    // number as a double, and true, false and null as bool and null. Text that is not one whole
    // JSON value throws FormatException, with the offset it failed at.
    internal static class MiniJson
    {
        public static object Parse(string json)
        {
            // Null reads as empty text, which throws "unexpected end at offset 0".
            var r = new Reader(json ?? "");
            r.SkipSpace();
            object value = r.Value();
            r.SkipSpace();
            // "1 2" fails here at offset 2.
            if (!r.AtEnd) throw r.Fail("text after the value");
            return value;
        }

        private sealed class Reader
        {
            private readonly string _s;
            private int _i;

            public Reader(string s)
            {
                _s = s;
            }

            public bool AtEnd => _i >= _s.Length;

            public FormatException Fail(string what)
            {
                return new FormatException(what + " at offset " + _i.ToString(CultureInfo.InvariantCulture));
            }

            public void SkipSpace()
            {
                // JSON's whitespace is these four only.
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r')) _i++;
            }

            public object Value()
            {
                // Input that stops where a value is due, such as "[1,", fails here before the
                // index below is read.
                if (AtEnd) throw Fail("unexpected end");
                char c = _s[_i];
                switch (c)
                {
                    case '{': return Object();
                    case '[': return Array();
                    case '"': return String();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        // A leading '+' or '.' is not JSON and falls through to the error.
                        if (c == '-' || (c >= '0' && c <= '9')) return Number();
                        throw Fail("unexpected '" + c + "'");
                }
            }

            private Dictionary<string, object> Object()
            {
                // Ordinal comparison keeps keys case-sensitive, so "a" and "A" are two keys.
                var o = new Dictionary<string, object>(StringComparer.Ordinal);
                // Object and Array are only entered with the reader on their opening bracket; this
                // steps past it.
                _i++;
                SkipSpace();
                if (Take('}')) return o;
                while (true)
                {
                    SkipSpace();
                    // A trailing comma, as in {"a":1,}, fails here.
                    if (AtEnd || _s[_i] != '"') throw Fail("expected a key");
                    string key = String();
                    SkipSpace();
                    if (!Take(':')) throw Fail("expected ':'");
                    SkipSpace();
                    o[key] = Value();
                    SkipSpace();
                    if (Take('}')) return o;
                    if (!Take(',')) throw Fail("expected ',' or '}'");
                }
            }

            private List<object> Array()
            {
                var l = new List<object>();
                _i++;
                SkipSpace();
                if (Take(']')) return l;
                while (true)
                {
                    SkipSpace();
                    // A trailing comma, as in [1,], fails inside Value on the ']'.
                    l.Add(Value());
                    SkipSpace();
                    if (Take(']')) return l;
                    if (!Take(',')) throw Fail("expected ',' or ']'");
                }
            }

            private string String()
            {
                var b = new StringBuilder();
                _i++;
                while (true)
                {
                    if (AtEnd) throw Fail("unterminated string");
                    char c = _s[_i++];
                    if (c == '"') return b.ToString();
                    // Control characters must come escaped.
                    if (c < 0x20) { _i--; throw Fail("control character in a string"); }
                    if (c != '\\') { b.Append(c); continue; }
                    if (AtEnd) throw Fail("unterminated string");
                    char e = _s[_i++];
                    switch (e)
                    {
                        case '"': b.Append('"'); break;
                        case '\\': b.Append('\\'); break;
                        case '/': b.Append('/'); break;
                        case 'b': b.Append('\b'); break;
                        case 'f': b.Append('\f'); break;
                        case 'n': b.Append('\n'); break;
                        case 'r': b.Append('\r'); break;
                        case 't': b.Append('\t'); break;
                        case 'u':
                            // A surrogate pair comes as two escapes, each appended as it is.
                            if (_i + 4 > _s.Length
                                || !int.TryParse(_s.Substring(_i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int u))
                                throw Fail("bad \\u escape");
                            b.Append((char)u);
                            _i += 4;
                            break;
                        default:
                            // Steps back so the offset points at the bad escape letter.
                            _i--;
                            throw Fail("bad escape '\\" + e + "'");
                    }
                }
            }

            private double Number()
            {
                int start = _i;
                // Only reached on '-' or a digit. "-" alone, "1." and "1e" all fail for want of
                // digits.
                if (_s[_i] == '-') _i++;
                // One zero, or a digit run not starting with zero.
                if (_i < _s.Length && _s[_i] == '0') _i++;
                else if (Digits() == 0) throw Fail("expected a digit");
                // After a leading zero, a following digit stays unread, so "01" reads 0. The 1
                // then fails as trailing text or as a missing separator.
                if (_i < _s.Length && _s[_i] == '.')
                {
                    _i++;
                    if (Digits() == 0) throw Fail("expected a digit after '.'");
                }
                if (_i < _s.Length && (_s[_i] == 'e' || _s[_i] == 'E'))
                {
                    _i++;
                    if (_i < _s.Length && (_s[_i] == '+' || _s[_i] == '-')) _i++;
                    if (Digits() == 0) throw Fail("expected an exponent");
                }
                // TryParse refuses what overflows a double, which JSON has no value for.
                if (!double.TryParse(_s.Substring(start, _i - start), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out double d) || double.IsInfinity(d))
                {
                    // Resets to the number's start so the offset points at the number; 1e400 ends
                    // here.
                    _i = start;
                    throw Fail("number out of range");
                }
                return d;
            }

            private int Digits()
            {
                int n = 0;
                while (_i < _s.Length && _s[_i] >= '0' && _s[_i] <= '9') { _i++; n++; }
                return n;
            }

            private void Word(string word)
            {
                // A cut-off word, such as "tru" at the end of the text, compares shorter and fails
                // too. The message shows the word's first letter.
                if (string.CompareOrdinal(_s, _i, word, 0, word.Length) != 0) throw Fail("unexpected '" + _s[_i] + "'");
                _i += word.Length;
            }

            private bool Take(char c)
            {
                if (_i < _s.Length && _s[_i] == c) { _i++; return true; }
                return false;
            }
        }
    }
}
