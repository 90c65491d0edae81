using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Valnerel.HTML
{
    /// <summary>
    /// Reads an HTML page one step at a time: Parse() gives the next text character,
    /// or (char)0 when it has read a tag, which GetTag() then returns.
    /// </summary>
    public class ParseHTML
    {
        string source = "";
        int pos;
        AttributeList tag;

        public string Source
        {
            set
            {
                source = value ?? "";
                pos = 0;
                tag = null;
            }
        }

        public bool Eof()
        {
            return pos >= source.Length;
        }

        public AttributeList GetTag()
        {
            return tag;
        }

        public char Parse()
        {
            char ch = source[pos++];
            if (ch != '<' || Eof()) return ch;
            char next = source[pos];
            if (!char.IsLetter(next) && next != '/' && next != '!' && next != '?') return ch;
            // script and style hold text up to their own closing tag
            if (tag != null && (tag.Name == "script" || tag.Name == "style")
                && string.Compare(source, pos, "/" + tag.Name, 0, tag.Name.Length + 1, StringComparison.OrdinalIgnoreCase) != 0)
                return ch;

            if (string.CompareOrdinal(source, pos, "!--", 0, 3) == 0)
            {
                int end = source.IndexOf("-->", pos + 3);
                pos = end < 0 ? source.Length : end + 3;
                tag = new AttributeList("!--");
                return (char)0;
            }

            int start = pos;
            if (next == '/') pos++;
            ReadWhile(c => !char.IsWhiteSpace(c) && c != '>' && c != '/');
            tag = new AttributeList(source.Substring(start, pos - start).ToLowerInvariant());
            while (!Eof())
            {
                ch = source[pos];
                if (ch == '>') { pos++; break; }
                if (char.IsWhiteSpace(ch) || ch == '/') { pos++; continue; }
                string name = ReadWhile(c => !char.IsWhiteSpace(c) && c != '=' && c != '>' && c != '/');
                if (name.Length == 0) { pos++; continue; }
                ReadWhile(char.IsWhiteSpace);
                string value = "";
                if (!Eof() && source[pos] == '=')
                {
                    pos++;
                    ReadWhile(char.IsWhiteSpace);
                    if (!Eof() && (source[pos] == '"' || source[pos] == '\''))
                    {
                        char quote = source[pos++];
                        value = ReadWhile(c => c != quote);
                        pos++;
                    }
                    else value = ReadWhile(c => !char.IsWhiteSpace(c) && c != '>');
                }
                tag.Add(name, value);
            }
            return (char)0;
        }

        /// <summary>The text of the element whose opening tag was just read.</summary>
        public static string GetTag(ParseHTML p, AttributeList tag)
        {
            bool tagEnded = false;
            return GetInnerText(p, tag, ref tagEnded);
        }

        /// <summary>
        /// Reads on to the element's closing tag and gives its text, tags left out and entities decoded;
        /// tagEnded tells whether the closing tag was found.
        /// </summary>
        public static string GetInnerText(ParseHTML p, AttributeList tag, ref bool tagEnded)
        {
            StringBuilder text = new StringBuilder();
            int depth = 1;
            tagEnded = false;
            while (!p.Eof())
            {
                char ch = p.Parse();
                if (ch != (char)0) { text.Append(ch); continue; }
                string name = p.GetTag().Name;
                if (name == tag.Name) depth++;
                else if (name == "/" + tag.Name && --depth == 0) { tagEnded = true; break; }
            }
            return Regex.Replace(WebUtility.HtmlDecode(text.ToString()), @"\s+", " ").Trim();
        }

        string ReadWhile(Predicate<char> match)
        {
            int start = pos;
            while (!Eof() && match(source[pos])) pos++;
            return source.Substring(start, pos - start);
        }
    }
}
