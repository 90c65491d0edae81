/*
 * A JSON array held as a list of IJsonType values. Write emits the begin marker, lets each element
 * write itself in list order, then emits the end marker.
 */
using System;
using System.Collections.Generic;

namespace NetServ.Net.Json
{
    public class JsonArray : List<IJsonType>, IJsonType
    {
        public JsonTypeCode JsonTypeCode { get { return JsonTypeCode.Array; } }

        public void Write(IJsonWriter writer)
        {
            if (writer == null) throw new ArgumentNullException("writer");

            writer.WriteBeginArray();
            foreach (IJsonType item in this)
                item.Write(writer);
            writer.WriteEndArray();
        }
    }
}
