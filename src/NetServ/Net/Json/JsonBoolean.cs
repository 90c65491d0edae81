/*
 * Immutable JSON boolean with exactly two shared instances. Get hands out True or False, and the
 * constructor is private, so equal values always share one object.
 */
using System;

namespace NetServ.Net.Json
{
    public sealed class JsonBoolean : IJsonBoolean
    {
        static readonly JsonBoolean True = new JsonBoolean(true);
        static readonly JsonBoolean False = new JsonBoolean(false);

        readonly bool _value;

        private JsonBoolean(bool value)
        {
            _value = value;
        }

        public static JsonBoolean Get(bool value)
        {
            return value ? True : False;
        }

        public bool Value { get { return _value; } }

        public JsonTypeCode JsonTypeCode { get { return JsonTypeCode.Boolean; } }

        public void Write(IJsonWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            // Writes the literal from ToString, so the output is always the unquoted text true or
            // false.
            writer.WriteValue(ToString());
        }

        public bool Equals(IJsonBoolean other) { return other != null && other.Value == _value; }

        public bool Equals(bool other) { return other == _value; }

        public override string ToString()
        {
            return _value ? "true" : "false";
        }
    }
}
