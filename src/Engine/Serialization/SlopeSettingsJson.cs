using System.Globalization;
using System.Text;
using SmartSlopeGenerator.Abstractions;

namespace SmartSlopeGenerator.Engine.Serialization;

/// <summary>
/// Minimal, dependency-free settings JSON: a flat object of name → value, where a
/// value is a double, a bool, a string, or an inline colour object.
///
/// <para><b>Why hand-rolled.</b> The schema here is fixed and tiny, so a narrow
/// reader and writer are the right tool rather than a general JSON library.</para>
///
/// <para><b>Colours keep their ACI.</b> A colour is written as its parts —
/// <c>IsTrueColor</c>, <c>ColorIndex</c> and <c>R</c>/<c>G</c>/<c>B</c> — so an
/// index colour such as ByLayer (256) is not confused with a true colour that
/// shares the same RGB.</para>
///
/// <para><b>The members are enumerable on purpose.</b>
/// <see cref="SlopeSettingsJson.SettingsDocument"/> exposes its write order and
/// its values per kind, so a consumer can look values up under the names it
/// writes itself.</para>
/// </summary>
public static class SlopeSettingsJson
{
    // ------------------------------------------------------------------ writer

    /// <summary>
    /// Serialises a document to indented JSON with members in the document's own
    /// write order.
    /// </summary>
    public static string Write(SettingsDocument doc)
    {
        var sb = new StringBuilder();
        sb.Append("{\n");
        for (int i = 0; i < doc.WriteOrder.Count; i++)
        {
            string name = doc.WriteOrder[i];
            sb.Append("  \"").Append(Escape(name)).Append("\": ");
            // Lookup order is doubles, bools, strings, colours; a name present in more than one
            // dictionary is written from the first that holds it.
            if (doc.Doubles.TryGetValue(name, out double d))
                sb.Append(FormatDouble(d));
            else if (doc.Bools.TryGetValue(name, out bool b))
                sb.Append(b ? "true" : "false");
            else if (doc.Strings.TryGetValue(name, out string? s))
                sb.Append(s is null ? "null" : "\"" + Escape(s) + "\"");
            else if (doc.Colors.TryGetValue(name, out CadColor? c))
                AppendColor(sb, c);
            else
                throw new InvalidOperationException(
                    $"WriteOrder names '{name}' but no value was supplied for it.");
            // There is no comma after the last member; an empty write order yields "{\n}".
            sb.Append(i == doc.WriteOrder.Count - 1 ? "\n" : ",\n");
        }
        sb.Append("}");
        return sb.ToString();
    }

    private static void AppendColor(StringBuilder sb, CadColor? c)
    {
        // A null colour means "no colour" and is written as JSON null.
        if (c is null)
        {
            sb.Append("null");
            return;
        }
        // The parts are written separately: ACI and RGB are independent fields,
        // and IsTrueColor says which of them applies.
        sb.Append("{\n");
        // The colour's inner indent is fixed at four spaces, as colours only appear as top-level
        // values.
        sb.Append("    \"IsTrueColor\": ").Append(c.IsTrueColor ? "true" : "false").Append(",\n");
        sb.Append("    \"ColorIndex\": ")
          .Append(c.ColorIndex.ToString(CultureInfo.InvariantCulture)).Append(",\n");
        sb.Append("    \"R\": ").Append(c.R.ToString(CultureInfo.InvariantCulture)).Append(",\n");
        sb.Append("    \"G\": ").Append(c.G.ToString(CultureInfo.InvariantCulture)).Append(",\n");
        sb.Append("    \"B\": ").Append(c.B.ToString(CultureInfo.InvariantCulture)).Append("\n");
        sb.Append("  }");
    }

    /// <summary>Full precision so the value round-trips bit-for-bit, and culture-invariant.</summary>
    public static string FormatDouble(double d)
    {
        // NaN and infinity have no JSON literal, so they are written as 0 and read back as 0, not
        // as the original value.
        if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
        // "R" gives the shortest text that parses back to the same double, and the invariant
        // culture fixes the decimal point as '.'.
        return d.ToString("R", CultureInfo.InvariantCulture);
    }

    public static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    // Everything outside printable ASCII, plus quotes and a few
                    // markup-sensitive characters, is written as a \uXXXX escape
                    // so the output stays plain ASCII and decodes back exactly.
                    if (c < 0x20 || c > 0x7E || c == '"' || c == '<' || c == '>' || c == '&'
                        || c == '\'' || c == '+')
                        sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                    else
                        sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------ reader

    /// <summary>The loosely-typed contents of a settings JSON object.</summary>
    public sealed class SettingsDocument
    {
        public Dictionary<string, double> Doubles { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, bool> Bools { get; } = new(StringComparer.Ordinal);
        /// <remarks>A JSON <c>null</c> is stored as <c>null</c> rather than dropped,
        /// so "no colour" survives the round trip. Distinguishing that from the key
        /// being absent is the consumer's job.</remarks>
        public Dictionary<string, string?> Strings { get; } = new(StringComparer.Ordinal);
        /// <summary>Colour objects are routed here rather than into <see cref="Strings"/>.</summary>
        public Dictionary<string, CadColor> Colors { get; } = new(StringComparer.Ordinal);
        public List<string> WriteOrder { get; } = new();
    }

    public static SettingsDocument Read(string json)
    {
        // An empty string is not caught here; Expect('{') throws FormatException for it.
        if (json is null) throw new ArgumentNullException(nameof(json));
        var result = new SettingsDocument();

        var r = new Reader(json);
        r.SkipWs();
        r.Expect('{');
        r.SkipWs();
        // "{}" gives an empty document, so every setting keeps its default.
        if (r.TryConsume('}')) return result;

        do
        {
            r.SkipWs();
            string name = r.ReadString();
            r.SkipWs();
            r.Expect(':');
            r.SkipWs();
            // The reader goes by ref because it is a struct; a copy would leave the position
            // unchanged.
            ReadValueInto(result, name, ref r);
            r.SkipWs();
        }
        while (r.TryConsume(','));
        // Text after the closing brace is never checked and is ignored.
        r.Expect('}');
        return result;
    }

    private static void ReadValueInto(SettingsDocument doc, string name, ref Reader r)
    {
        // Peek returns '\0' at end of input, which falls to ReadNumber, and ReadNumber throws.
        char c = r.Peek();
        if (c == '"')
        {
            // A duplicate key overwrites the earlier value but adds its name to the write order a
            // second time.
            doc.Strings[name] = r.ReadString();
            doc.WriteOrder.Add(name);
        }
        else if (c == '{')
        {
            // A colour object, as Write produces it. Anything else inside braces
            // is skipped and the name left absent, so the consumer falls back to
            // its default.
            var colour = ReadColorOrSkip(ref r);
            if (colour is not null)
            {
                doc.Colors[name] = colour;
                doc.WriteOrder.Add(name);
            }
        }
        else if (c == '[')
        {
            // Arrays are not part of the schema and are skipped.
            r.SkipArray();
        }
        else if (r.TryConsumeWord("null"))
        {
            // Null is stored under Strings whatever the key's kind, which is how TryColor
            // recognises a null colour.
            doc.Strings[name] = null;
            doc.WriteOrder.Add(name);
        }
        else if (r.TryConsumeWord("true")) { doc.Bools[name] = true; doc.WriteOrder.Add(name); }
        else if (r.TryConsumeWord("false")) { doc.Bools[name] = false; doc.WriteOrder.Add(name); }
        else
        {
            // A same-named key of another kind is not removed, so a later double can sit beside an
            // earlier string.
            doc.Doubles[name] = r.ReadNumber();
            doc.WriteOrder.Add(name);
        }
    }

    /// <summary>
    /// Reads an object assuming — and checking — that it is a colour as
    /// <see cref="AppendColor"/> writes it. Returns null rather than throwing if
    /// a member is missing or malformed, so this stays tolerant of hand-edited or
    /// older files the way the rest of the reader is.
    /// </summary>
    private static CadColor? ReadColorOrSkip(ref Reader r)
    {
        r.Expect('{');
        bool? isTrueColor = null;
        long? aci = null, red = null, green = null, blue = null;
        bool malformed = false;
        r.SkipWs();
        // An empty colour object skips the loop and falls through to the missing-member check.
        if (!r.TryConsume('}'))
        {
            do
            {
                r.SkipWs();
                string member = r.ReadString();
                r.SkipWs();
                r.Expect(':');
                r.SkipWs();
                switch (member)
                {
                    case "IsTrueColor":
                        // A non-bool here is skipped and makes the colour fall
                        // back to the default rather than throwing.
                        if (r.TryConsumeWord("true")) isTrueColor = true;
                        else if (r.TryConsumeWord("false")) isTrueColor = false;
                        else { r.SkipValue(); malformed = true; }
                        break;
                    // Fractions are cut toward zero by the long cast, and wrong syntax throws
                    // instead of falling back.
                    case "ColorIndex": aci = (long)r.ReadNumber(); break;
                    case "R": red = (long)r.ReadNumber(); break;
                    case "G": green = (long)r.ReadNumber(); break;
                    case "B": blue = (long)r.ReadNumber(); break;
                    default:
                        // Unknown members are tolerated rather than rejected.
                        r.SkipValue();
                        break;
                }
                // Repeated members keep the last value read.
                r.SkipWs();
            } while (r.TryConsume(','));
            r.Expect('}');
        }
        // All five members are needed; a missing or malformed one falls back to
        // the consumer's default.
        if (malformed || isTrueColor is null || aci is null
            || red is null || green is null || blue is null)
            return null;
        // Out-of-range numbers are clamped, not refused: ColorIndex 40000 becomes 32767 and R -5
        // becomes 0.
        return new CadColor(isTrueColor.Value,
            (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, aci.Value)),
            ClampByte(red.Value), ClampByte(green.Value), ClampByte(blue.Value));
    }

    private static byte ClampByte(long v) => (byte)Math.Max(0, Math.Min(255, v));

    // ------------------------------------------------------------------ internals

    private struct Reader
    {
        private readonly string _s;
        private int _i;
        public Reader(string s) { _s = s; _i = 0; }

        /// <summary>
        /// '\0' means end of input; no JSON token starts with it, so Expect and the value tests
        /// fail there.
        /// </summary>
        public char Peek() => _i < _s.Length ? _s[_i] : '\0';

        public void SkipWs()
        {
            while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\r' || _s[_i] == '\n'))
                _i++;
        }

        public void Expect(char c)
        {
            if (Peek() != c) throw new FormatException(
                $"Expected '{c}' at offset {_i} in settings JSON.");
            _i++;
        }

        public bool TryConsume(char c)
        {
            if (Peek() == c) { _i++; return true; }
            return false;
        }

        public bool TryConsumeWord(string word)
        {
            // This matches a prefix only, so "nullx" consumes "null" and leaves "x" to break the
            // next Expect.
            if (string.CompareOrdinal(_s, _i, word, 0, word.Length) == 0)
            {
                _i += word.Length;
                return true;
            }
            return false;
        }

        public string ReadString()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (true)
            {
                // A string missing its closing quote throws here instead of running past the end.
                if (_i >= _s.Length) throw new FormatException("Unterminated string in settings JSON.");
                char c = _s[_i++];
                if (c == '"') break;
                if (c != '\\') { sb.Append(c); continue; }
                if (_i >= _s.Length) throw new FormatException("Bad escape in settings JSON.");
                char e = _s[_i++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        // This checks for four characters only; int.Parse throws FormatException
                        // if they are not hex.
                        if (_i + 4 > _s.Length) throw new FormatException("Bad \\u escape in settings JSON.");
                        sb.Append((char)int.Parse(_s.Substring(_i, 4),
                            NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        _i += 4;
                        break;
                    default: throw new FormatException(
                        "Unknown escape '\\" + e + "' in settings JSON.");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a JSON number with <see cref="NumberStyles.Float"/> and the
        /// invariant culture, so the decimal point is read the same on every machine.
        /// </summary>
        public double ReadNumber()
        {
            int start = _i;
            while (_i < _s.Length)
            {
                char c = _s[_i];
                // This scan is loose on purpose, and double.TryParse below settles validity; "1-2"
                // is scanned whole and then rejected.
                bool numeric = (c >= '0' && c <= '9') || c == '-' || c == '+'
                               || c == '.' || c == 'e' || c == 'E';
                if (!numeric) break;
                _i++;
            }
            if (start == _i) throw new FormatException(
                "Expected a value at offset " + start + " in settings JSON.");
            string token = _s.Substring(start, _i - start);
            // NumberStyles.Float allows a leading sign and exponent but no thousands separators.
            if (!double.TryParse(token, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double value))
                throw new FormatException("Bad number '" + token + "' in settings JSON.");
            return value;
        }

        /// <summary>Skips one JSON value of any kind — used for keys we do not know.</summary>
        public void SkipValue()
        {
            SkipWs();
            char c = Peek();
            if (c == '"') { ReadString(); return; }
            if (c == '{') { SkipObject(); return; }
            if (c == '[') { SkipArray(); return; }
            // These words are matched as prefixes, as in TryConsumeWord.
            if (TryConsumeWord("null") || TryConsumeWord("true") || TryConsumeWord("false")) return;
            ReadNumber();
        }

        /// <summary>
        /// Skips an object by counting braces. Strings are read whole, so a brace
        /// inside a string does not count.
        /// </summary>
        public void SkipObject()
        {
            Expect('{');
            int depth = 1;
            while (depth > 0)
            {
                if (_i >= _s.Length) throw new FormatException("Unterminated object in settings JSON.");
                char c = _s[_i];
                // ReadString moves past the closing quote itself, so the loop continues without
                // advancing again.
                if (c == '"') { ReadString(); continue; }   // a brace inside a string is inert
                _i++;
                // Only braces are counted; brackets inside the object are passed over as ordinary
                // characters.
                if (c == '{') depth++;
                else if (c == '}') depth--;
            }
        }

        /// <summary>
        /// Array counterpart to <see cref="SkipObject"/>.
        /// </summary>
        public void SkipArray()
        {
            Expect('[');
            int depth = 1;
            while (depth > 0)
            {
                if (_i >= _s.Length) throw new FormatException("Unterminated array in settings JSON.");
                char c = _s[_i];
                if (c == '"') { ReadString(); continue; }
                _i++;
                // Braces inside an array are ignored; only bracket nesting sets the depth.
                if (c == '[') depth++;
                else if (c == ']') depth--;
            }
        }
    }
}
