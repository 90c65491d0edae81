/*
 * Contracts for the JSON model: every value reports its JsonTypeCode and writes itself through
 * IJsonWriter, a token-level writer whose calls line up with the JsonTokenType members.
 */
using System;

namespace NetServ.Net.Json
{
    public interface IJsonNumber : IJsonType, IComparable<IJsonNumber>, IEquatable<IJsonNumber>,
        IComparable<double>, IEquatable<double>, IFormattable
    {
        Double Value { get; }
    }

    public interface IJsonBoolean : IJsonType, IEquatable<IJsonBoolean>, IEquatable<Boolean>
    {
        Boolean Value { get; }
    }

    public interface IJsonString : IJsonType, IEquatable<IJsonString>, IEquatable<String>,
        IComparable<IJsonString>, IComparable<string>
    {
        String Value { get; }
    }

    public interface IJsonType
    {
        JsonTypeCode JsonTypeCode { get; }

        void Write(IJsonWriter writer);
    }

    /// <summary>
    /// Each call emits exactly one token; values are passed only as text through WriteValue, with
    /// no typed overload.
    /// </summary>
    public interface IJsonWriter
    {
        void WriteBeginArray();

        void WriteEndArray();

        void WriteBeginObject();

        void WriteEndObject();

        void WriteName(string value);

        void WriteValue(string value);
    }

    /// <summary>
    /// The kind of container being written; IndentedJsonWriter adds no line break before a token
    /// when this is None.
    /// </summary>
    public enum JsonStructType
    {
        None,
        Array,
        Object
    }

    public enum JsonTokenType
    {
        None,
        BeginArray,
        EndArray,
        BeginObject,
        EndObject,
        Name,
        Value
    }

    /// <summary>
    /// A value's JSON kind as reported by IJsonType; JsonObject always reports Object.
    /// </summary>
    public enum JsonTypeCode
    {
        String,
        Number,
        Boolean,
        Null,
        Object,
        Array
    }
}
