/*
 * Recursive-descent reader that turns JSON text from a TextReader into the JsonObject, JsonArray,
 * JsonString, JsonNumber, JsonBoolean and JsonNull types. ParseObject is the only entry point. It
 * calls ReadValue, which dispatches on the first non-whitespace character and recurses for nested
 * objects and arrays. ReadString handles quoted text, and NextChar and PeekChar skip whitespace.
 * The reader is the only state, so one parser reads one value, and anything after it stays unread.
 * Malformed input raises FormatException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace NetServ.Net.Json
{
    public class JsonParser
    {
        #region Constructors

        /// <summary>
        /// When ownsReader is true, ParseObject closes the reader once it finishes, whether parsing
        /// succeeded or threw.
        /// </summary>
        public JsonParser(TextReader reader, bool ownsReader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            _reader = reader;
            _ownsReader = ownsReader;
        }
        #endregion

        #region Public Methods

        public JsonObject ParseObject()
        {
            try
            {
                JsonObject o = ReadValue() as JsonObject;
                // A valid top-level array or scalar is rejected here as well, because only an
                // object is accepted.
                if (o == null) throw new FormatException("JSON object expected");
                return o;
            }
            finally
            {
                if (_ownsReader) _reader.Close();
            }
        }
        #endregion

        #region Private Methods

        IJsonType ReadValue()
        {
            int c = NextChar();
            switch (c)
            {
                case '{':
                    JsonObject obj = new JsonObject();
                    // An empty object needs this check; otherwise the loop below would demand a
                    // quoted name right after the brace.
                    if (PeekChar() == '}') { _reader.Read(); return obj; }
                    do
                    {
                        if (NextChar() != '"') throw new FormatException("JSON name expected");
                        string name = ReadString();
                        if (NextChar() != ':') throw new FormatException("':' expected after " + name);
                        // Each member is stored through the indexer, so what a repeated name does
                        // is up to JsonObject.
                        obj[name] = ReadValue();
                        // After a value, the next non-blank character must be ',' to continue or
                        // '}' to end. A trailing comma fails at the name check, because '}' is not
                        // a quote.
                        c = NextChar();
                    } while (c == ',');
                    if (c != '}') throw new FormatException("'}' expected");
                    return obj;
                case '[':
                    JsonArray array = new JsonArray();
                    if (PeekChar() == ']') { _reader.Read(); return array; }
                    do
                    {
                        array.Add(ReadValue());
                        c = NextChar();
                    } while (c == ',');
                    if (c != ']') throw new FormatException("']' expected");
                    return array;
                case '"':
                    string s = ReadString();
                    // Empty strings reuse the shared JsonString.Empty instead of allocating a new
                    // one.
                    return s.Length == 0 ? JsonString.Empty : new JsonString(s);
                case -1:
                    throw new FormatException("Unexpected end of JSON");
            }

            // Bare tokens gather characters until a delimiter, whitespace or end of input. The
            // delimiter is not consumed, so the caller's NextChar still sees it; e.g. in [12,true]
            // this reads "12" and stops before the comma.
            StringBuilder sb = new StringBuilder().Append((char)c);
            while (_reader.Peek() != -1 && "{}[],:\" \t\r\n".IndexOf((char)_reader.Peek()) < 0)
                sb.Append((char)_reader.Read());
            string token = sb.ToString();
            if (token == "true") return JsonBoolean.Get(true);
            if (token == "false") return JsonBoolean.Get(false);
            if (token == "null") return JsonNull.Null;
            double d;
            if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw new FormatException("Invalid JSON value: " + token);
            // Tokens with no '.', 'e' or 'E' keep their text so JsonNumber.ToString can return it
            // exactly; e.g. "12345678901234567890" keeps every digit, while "1.5" keeps only the
            // double.
            return new JsonNumber(d, token.IndexOfAny(new char[] { '.', 'e', 'E' }) < 0 ? token : null);
        }

        /// <summary>
        /// Called after the opening quote has been consumed; it returns on the closing quote, which
        /// is consumed too.
        /// </summary>
        string ReadString()
        {
            StringBuilder sb = new StringBuilder();
            for (;;)
            {
                int c = _reader.Read();
                if (c == '"') return sb.ToString();
                if (c == '\\')
                {
                    c = _reader.Read();
                    // Escapes other than b, f, n, r, t and u fall through unchanged, so \" gives a
                    // quote, \\ a backslash and \/ a slash.
                    switch (c)
                    {
                        case 'b': c = '\b'; break;
                        case 'f': c = '\f'; break;
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        case 'u':
                            char[] hex = new char[4];
                            if (_reader.ReadBlock(hex, 0, 4) != 4) c = -1;
                            else c = int.Parse(new string(hex), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                            break;
                    }
                }
                // End of input, whether raw or right after a backslash, fails here instead of
                // appending (char)-1.
                if (c == -1) throw new FormatException("Unterminated JSON string");
                sb.Append((char)c);
            }
        }

        /// <summary>
        /// Skips whitespace, then consumes and returns the next character, or -1 at end of input.
        /// </summary>
        int NextChar()
        {
            PeekChar();
            return _reader.Read();
        }

        /// <summary>
        /// Consumes leading whitespace but leaves the next significant character in the reader, so
        /// callers can test for '}' or ']' before committing to it.
        /// </summary>
        int PeekChar()
        {
            while (_reader.Peek() != -1 && char.IsWhiteSpace((char)_reader.Peek()))
                _reader.Read();
            return _reader.Peek();
        }
        #endregion

        #region Member Variables

        TextReader _reader;

        bool _ownsReader;

        #endregion
    }
}
