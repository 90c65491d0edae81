/*
 * A JSON object held as a dictionary from names to values, with ordinal key comparison, so "Id"
 * and "id" are separate entries. Write emits the begin token, then for each entry its name
 * followed by the value writing itself, then the end token, in the dictionary's enumeration order.
 * The typed Add overloads wrap plain strings, booleans and numbers into JSON values before storing
 * them.
 */
using System;
using System.Collections.Generic;

namespace NetServ.Net.Json
{
    public class JsonObject : Dictionary<string, IJsonType>, IJsonObject
    {
        #region Constructors

        public JsonObject()
            : base(StringComparer.Ordinal)
        {
        }

        public void Write(IJsonWriter writer)
        {
            // The argument is checked before any token is written, so a null writer produces no
            // partial output.
            if (writer == null) throw new ArgumentNullException("writer");

            writer.WriteBeginObject();
            foreach (var item in this)
            {
                writer.WriteName(item.Key);
                item.Value.Write(writer);
            }
            writer.WriteEndObject();
        }
        /// <summary>
        /// Like the dictionary's own Add, each overload throws ArgumentException when the key is
        /// already present.
        /// </summary>
        public void Add(string key, string item)
        {
            // Null and empty strings both map to the shared JsonString.Empty instead of a new
            // instance.
            if (string.IsNullOrEmpty(item)) {base.Add(key, JsonString.Empty);return;}
            base.Add(key, new JsonString(item));

        }
        public void Add(string key, bool item)
        {
            base.Add(key, JsonBoolean.Get(item));
        }
        public void Add(string key, byte item)
        {
            base.Add(key, new JsonNumber(item));
        }
        public void Add(string key, sbyte item)
        {
            base.Add(key, new JsonNumber(item));
        }
        public void Add(string key, short item)
        {
            base.Add(key, new JsonNumber(item));
        }
        public void Add(string key, ushort item)
        {
            base.Add(key, new JsonNumber(item));
        }
        public void Add(string key, int item)
        {
            base.Add(key, new JsonNumber(item));
        }
        public void Add(string key, uint item)
        {
            base.Add(key, new JsonNumber(item));
        }
        public void Add(string key, long item)
        {
            base.Add(key, new JsonNumber(item));
        }
        public void Add(string key, ulong item)
        {
            base.Add(key, new JsonNumber(item));
        }
        public void Add(string key, double item)
        {
            base.Add(key, new JsonNumber(item));
        }
        #endregion                                                 

        #region Public Properties

        public JsonTypeCode JsonTypeCode { get { return JsonTypeCode.Object; } }

        /// <summary>
        /// Converting a JsonNull to JsonObject always yields a null reference.
        /// </summary>
        public static implicit operator JsonObject (JsonNull value)
        {
            return null;
        }
        #endregion
    }
}
