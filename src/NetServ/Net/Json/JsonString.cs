using System;
using System.Text;

namespace NetServ.Net.Json
{
    public class JsonString : IJsonString
    {
        public static readonly JsonString Empty = new JsonString(string.Empty);

        readonly string _value;

        public JsonString(string value)
        {
            // Null is rejected, so Value and ToString never return null.
            if (value == null) throw new ArgumentNullException("value");
            _value = value;
        }

        public string Value { get { return _value; } }

        public JsonTypeCode JsonTypeCode { get { return JsonTypeCode.String; } }

        public void Write(IJsonWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in _value)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            writer.WriteValue(sb.Append('"').ToString());
        }

        public bool Equals(IJsonString other) { return other != null && Equals(other.Value); }

        public bool Equals(string other) { return string.Equals(_value, other, StringComparison.Ordinal); }

        public int CompareTo(IJsonString other) { return other == null ? 1 : CompareTo(other.Value); }

        public int CompareTo(string other) { return string.CompareOrdinal(_value, other); }

        public override string ToString()
        {
            return _value;
        }
    }
}
