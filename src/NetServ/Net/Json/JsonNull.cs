/*
 * The one JSON null value. The private constructor leaves Null as the only instance, and it writes
 * and prints the bare literal null.
 */
using System;

namespace NetServ.Net.Json
{
    public sealed class JsonNull : IJsonType
    {
        public static readonly JsonNull Null = new JsonNull();

        private JsonNull()
        {
        }

        public JsonTypeCode JsonTypeCode { get { return JsonTypeCode.Null; } }

        public void Write(IJsonWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            writer.WriteValue("null");
        }

        public override string ToString()
        {
            return "null";
        }
    }
}
