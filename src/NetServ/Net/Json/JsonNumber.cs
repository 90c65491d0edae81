/*
 * JSON number kept as a double, optionally with the exact text the parser read. ToString prefers
 * that text, so integers too long for a double come back unchanged; comparisons and equality
 * always use the double.
 */
using System;
using System.Globalization;

namespace NetServ.Net.Json
{
    public class JsonNumber : IJsonNumber
    {
        readonly double _value;
        // The number as the parser read it, so that long ids come back digit for digit.
        readonly string _text;

        /// <summary>
        /// Built in code, so there is no source text and ToString formats the double.
        /// </summary>
        public JsonNumber(double value)
        {
            _value = value;
        }

        internal JsonNumber(double value, string text)
        {
            _value = value;
            _text = text;
        }

        public double Value { get { return _value; } }

        public JsonTypeCode JsonTypeCode { get { return JsonTypeCode.Number; } }

        public void Write(IJsonWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            writer.WriteValue(ToString());
        }

        public int CompareTo(IJsonNumber other) { return other == null ? 1 : _value.CompareTo(other.Value); }

        public bool Equals(IJsonNumber other) { return other != null && _value == other.Value; }

        public int CompareTo(double other) { return _value.CompareTo(other); }

        public bool Equals(double other) { return _value == other; }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return _value.ToString(format, formatProvider);
        }

        public override string ToString()
        {
            if (_text != null) return _text;
            // Whole values under 1e17 in magnitude print through long, with no exponent or
            // decimals; e.g. 42.0 gives "42". Anything else uses round-trip format; e.g. 0.1 gives
            // "0.1".
            if (Math.Floor(_value) == _value && Math.Abs(_value) < 1e17)
                return ((long)_value).ToString(CultureInfo.InvariantCulture);
            return _value.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
