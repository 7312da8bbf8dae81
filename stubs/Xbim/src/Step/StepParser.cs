// Stand-in for the Xbim toolkit's STEP (ISO 10303-21) file parser, written for this project; not the toolkit's code.
using System.Globalization;
using System.Text;
using Xbim.Common;

namespace Xbim.IO.Step21
{
    /// <summary>
    /// Reads an ISO 10303-21 exchange file: the HEADER entities and the DATA instances
    /// (#n=TYPE(...); and complex instances #n=(A(...)B(...));). Values are returned as the
    /// objects described in <see cref="StepDerived"/>.
    /// </summary>
    internal sealed class StepParser
    {
        static StepParser() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        readonly Stream _stream;
        readonly long _total;
        readonly byte[] _buffer = new byte[1 << 20];
        int _pos, _len;
        long _consumed;
        int _line = 1;
        byte[] _scratch = new byte[256];
        int _scratchLength;
        readonly ReportProgressDelegate? _progress;
        int _lastPercent = -1;

        internal StepParser(Stream stream, ReportProgressDelegate? progress)
        {
            _stream = stream;
            _total = stream.CanSeek ? Math.Max(1, stream.Length) : 0;
            _progress = progress;
        }

        /// <summary>Parses the whole file, calling back per header entity and per data instance.</summary>
        internal void Parse(Action<string, List<object?>> onHeader, Action<int, string, List<object?>> onEntity)
        {
            // A UTF-8 byte order mark before the first keyword is skipped.
            if (Peek() == 0xEF) { Next(); Next(); Next(); }
            ExpectKeyword("ISO-10303-21");
            Expect(';');
            ExpectKeyword("HEADER");
            Expect(';');
            while (true)
            {
                var name = ReadKeyword();
                if (name == "ENDSEC") { Expect(';'); break; }
                var args = ReadList();
                Expect(';');
                onHeader(name, args);
            }
            while (true)
            {
                var section = ReadKeyword();
                if (section == "END-ISO-10303-21") break;
                if (section != "DATA") throw Error($"DATA expected, found '{section}'");
                // A parameterised DATA section (edition 3) carries its own name and schema.
                if (SkipSpace() == '(') ReadList();
                Expect(';');
                while (true)
                {
                    int c = SkipSpace();
                    if (c != '#')
                    {
                        var end = ReadKeyword();
                        if (end != "ENDSEC") throw Error($"instance or ENDSEC expected, found '{end}'");
                        Expect(';');
                        break;
                    }
                    Next();
                    int label = checked((int)ReadInteger());
                    Expect('=');
                    if (SkipSpace() == '(')
                    {
                        // Complex instance: a list of partial entity values.
                        Next();
                        var names = new List<string>();
                        var all = new List<object?>();
                        while (SkipSpace() != ')')
                        {
                            var part = ReadKeyword();
                            names.Add(part);
                            all.Add(new StepTyped(part, ReadList()));
                        }
                        Next();
                        Expect(';');
                        onEntity(label, string.Join("+", names), all);
                    }
                    else
                    {
                        var type = ReadKeyword();
                        var args = ReadList();
                        Expect(';');
                        onEntity(label, type, args);
                    }
                    Report();
                }
            }
            _progress?.Invoke(100, "IFC gelezen");
        }

        void Report()
        {
            if (_progress is null || _total == 0) return;
            int percent = (int)((_consumed + _pos) * 100 / _total);
            if (percent == _lastPercent || percent >= 100) return;
            _lastPercent = percent;
            _progress(percent, "IFC lezen");
        }

        FormatException Error(string message) => new($"STEP parse error at line {_line}: {message}");

        int Peek()
        {
            if (_pos < _len) return _buffer[_pos];
            _consumed += _len;
            _len = _stream.Read(_buffer, 0, _buffer.Length);
            _pos = 0;
            return _len > 0 ? _buffer[0] : -1;
        }

        int Next()
        {
            int c = Peek();
            if (c < 0) return -1;
            _pos++;
            if (c == '\n') _line++;
            return c;
        }

        /// <summary>Skips whitespace and comments; returns the next character without taking it.</summary>
        int SkipSpace()
        {
            while (true)
            {
                int c = Peek();
                if (c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == '\f' || c == '\v') { Next(); continue; }
                if (c == '/')
                {
                    Next();
                    if (Peek() != '*') throw Error("'/' outside a comment");
                    Next();
                    int prev = 0;
                    while (true)
                    {
                        int d = Next();
                        if (d < 0) throw Error("unterminated comment");
                        if (prev == '*' && d == '/') break;
                        prev = d;
                    }
                    continue;
                }
                return c;
            }
        }

        void Expect(char ch)
        {
            int c = SkipSpace();
            if (c != ch) throw Error($"'{ch}' expected, found {Describe(c)}");
            Next();
        }

        static string Describe(int c) => c < 0 ? "end of file" : $"'{(char)c}'";

        void ExpectKeyword(string keyword)
        {
            var k = ReadKeyword();
            if (k != keyword) throw Error($"'{keyword}' expected, found '{k}'");
        }

        string ReadKeyword()
        {
            int c = SkipSpace();
            if (!IsKeywordChar(c)) throw Error($"keyword expected, found {Describe(c)}");
            _scratchLength = 0;
            while (IsKeywordChar(Peek())) AddScratch((byte)char.ToUpperInvariant((char)Next()));
            return Encoding.ASCII.GetString(_scratch, 0, _scratchLength);
        }

        static bool IsKeywordChar(int c)
            => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-' or '!';

        void AddScratch(byte b)
        {
            if (_scratchLength == _scratch.Length) Array.Resize(ref _scratch, _scratch.Length * 2);
            _scratch[_scratchLength++] = b;
        }

        long ReadInteger()
        {
            SkipSpace();
            _scratchLength = 0;
            while (Peek() is >= '0' and <= '9') AddScratch((byte)Next());
            if (_scratchLength == 0) throw Error("integer expected");
            return long.Parse(_scratch.AsSpan(0, _scratchLength), NumberStyles.None, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads "( value, value, ... )".</summary>
        List<object?> ReadList()
        {
            Expect('(');
            var list = new List<object?>();
            if (SkipSpace() == ')') { Next(); return list; }
            while (true)
            {
                list.Add(ReadValue());
                int c = SkipSpace();
                Next();
                if (c == ')') return list;
                if (c != ',') throw Error($"',' or ')' expected, found {Describe(c)}");
            }
        }

        object? ReadValue()
        {
            int c = SkipSpace();
            switch (c)
            {
                case '$': Next(); return null;
                case '*': Next(); return StepDerived.Instance;
                case '#': Next(); return new StepRef(checked((int)ReadInteger()));
                case '\'': Next(); return ReadString();
                case '"': return ReadBinary();
                case '(': return ReadList();
                case '.':
                {
                    Next();
                    if (Peek() is >= '0' and <= '9') return ReadNumber('.');
                    _scratchLength = 0;
                    while (IsKeywordChar(Peek())) AddScratch((byte)Next());
                    Expect('.');
                    return new StepEnum(Encoding.ASCII.GetString(_scratch, 0, _scratchLength).ToUpperInvariant());
                }
            }
            if (c is >= '0' and <= '9' or '+' or '-') return ReadNumber(null);
            if (IsKeywordChar(c))
            {
                var type = ReadKeyword();
                Expect('(');
                var value = SkipSpace() == ')' ? null : ReadValue();
                Expect(')');
                return new StepTyped(type, value);
            }
            throw Error($"value expected, found {Describe(c)}");
        }

        object ReadNumber(char? first)
        {
            _scratchLength = 0;
            if (first is { } f) AddScratch((byte)f);
            bool real = first == '.';
            while (true)
            {
                int c = Peek();
                if (c is >= '0' and <= '9' or '+' or '-') AddScratch((byte)Next());
                else if (c is '.' or 'E' or 'e') { real = true; AddScratch((byte)Next()); }
                else break;
            }
            var span = _scratch.AsSpan(0, _scratchLength);
            if (!real && long.TryParse(span, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l))
                return l;
            // "1." is a valid STEP real; a trailing dot is dropped for the parser.
            if (span.Length > 1 && span[^1] == '.') span = span[..^1];
            if (double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                return d;
            throw Error($"invalid number '{Encoding.ASCII.GetString(span)}'");
        }

        StepBinary ReadBinary()
        {
            Next();
            _scratchLength = 0;
            while (true)
            {
                int c = Next();
                if (c < 0) throw Error("unterminated binary");
                if (c == '"') break;
                AddScratch((byte)c);
            }
            return new StepBinary(Encoding.ASCII.GetString(_scratch, 0, _scratchLength));
        }

        /// <summary>Reads the raw bytes of a string up to its closing quote ('' is a quote), then decodes it.</summary>
        string ReadString()
        {
            _scratchLength = 0;
            while (true)
            {
                int c = Next();
                if (c < 0) throw Error("unterminated string");
                if (c == '\'')
                {
                    if (Peek() == '\'') { Next(); AddScratch((byte)'\''); continue; }
                    break;
                }
                if (c is '\n' or '\r') continue; // line breaks inside strings are not part of the value
                AddScratch((byte)c);
            }
            return DecodeString(_scratch.AsSpan(0, _scratchLength));
        }

        /// <summary>
        /// ISO 10303-21 string decoding: \\ is a backslash, \S\c is c+128 in the code page chosen
        /// by \P?\ (default ISO 8859-1), \X\hh one 8-bit character, \X2\...\X0\ UTF-16 and
        /// \X4\...\X0\ UCS-4 runs. Bytes above 127 that the standard does not allow are read as
        /// UTF-8 when they form valid UTF-8, otherwise as ISO 8859-1.
        /// </summary>
        internal static string DecodeString(ReadOnlySpan<byte> s)
        {
            if (s.IndexOf((byte)'\\') < 0 && !HasHighBytes(s)) return Encoding.ASCII.GetString(s);
            var sb = new StringBuilder(s.Length);
            Encoding page = Encoding.Latin1;
            int i = 0;
            while (i < s.Length)
            {
                byte b = s[i];
                if (b >= 0x80)
                {
                    int start = i;
                    while (i < s.Length && s[i] >= 0x80) i++;
                    var run = s[start..i];
                    try { sb.Append(StrictUtf8.GetString(run)); }
                    catch (DecoderFallbackException) { sb.Append(Encoding.Latin1.GetString(run)); }
                    continue;
                }
                if (b != '\\' || i + 1 >= s.Length) { sb.Append((char)b); i++; continue; }
                byte n = s[i + 1];
                if (n == '\\') { sb.Append('\\'); i += 2; continue; }
                if (n == 'S' && i + 3 < s.Length && s[i + 2] == '\\')
                {
                    sb.Append(page.GetString(new[] { (byte)(s[i + 3] + 128) }));
                    i += 4;
                    continue;
                }
                if (n == 'P' && i + 3 < s.Length && s[i + 3] == '\\' && s[i + 2] is >= (byte)'A' and <= (byte)'I')
                {
                    page = s[i + 2] == 'A' ? Encoding.Latin1 : Encoding.GetEncoding(28591 + (s[i + 2] - 'A'));
                    i += 4;
                    continue;
                }
                if (n == 'X' && i + 2 < s.Length)
                {
                    if (s[i + 2] == '\\' && i + 4 < s.Length && IsHex(s[i + 3]) && IsHex(s[i + 4]))
                    {
                        sb.Append((char)(Hex(s[i + 3]) * 16 + Hex(s[i + 4])));
                        i += 5;
                        continue;
                    }
                    if ((s[i + 2] == '2' || s[i + 2] == '4') && i + 3 < s.Length && s[i + 3] == '\\')
                    {
                        int width = s[i + 2] == '2' ? 4 : 8;
                        int j = i + 4;
                        while (j + width <= s.Length && IsHexRun(s.Slice(j, width)))
                        {
                            int code = 0;
                            for (int k = 0; k < width; k++) code = code * 16 + Hex(s[j + k]);
                            if (width == 4) sb.Append((char)code);
                            else sb.Append(char.ConvertFromUtf32(code));
                            j += width;
                        }
                        // The run ends with \X0\.
                        if (j + 3 < s.Length && s[j] == '\\' && s[j + 1] == 'X' && s[j + 2] == '0' && s[j + 3] == '\\') j += 4;
                        i = j;
                        continue;
                    }
                }
                sb.Append('\\');
                i++;
            }
            return sb.ToString();
        }

        static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        static bool HasHighBytes(ReadOnlySpan<byte> s)
        {
            foreach (var b in s) if (b >= 0x80) return true;
            return false;
        }

        static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9' or >= (byte)'A' and <= (byte)'F' or >= (byte)'a' and <= (byte)'f';

        static bool IsHexRun(ReadOnlySpan<byte> s)
        {
            foreach (var b in s) if (!IsHex(b)) return false;
            return true;
        }

        static int Hex(byte b) => b <= '9' ? b - '0' : (b | 0x20) - 'a' + 10;
    }
}
