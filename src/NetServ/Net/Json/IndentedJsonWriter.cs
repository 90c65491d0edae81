/*
 * Writes JSON with line breaks and indentation by hooking PreWrite, which runs before every token
 * the base writer emits. Array members and object names each start on a new line, while an object
 * value stays on its name's line after a single space. Opening brackets are indented and then
 * raise IndentLevel; closing brackets lower it first, so each closer lines up with its opener.
 */
using System;
using System.IO;
namespace NetServ.Net.Json
{
    public class IndentedJsonWriter : JsonWriter
    {
        #region Constructors

        public IndentedJsonWriter()
        {
        }

        public IndentedJsonWriter(TextWriter writer, bool ownsWriter) : base(writer, ownsWriter)
        {
        }
        #endregion

        #region Public Properties

        public string IndentString
        {
            get { return _indentString; }
            set
            {
                // Null is refused, but an empty string is accepted and removes indentation while
                // keeping the line breaks.
                if (value == null) throw new ArgumentNullException("value");
                _indentString = value;
            }
        }
        #endregion

        #region Protected Methods

        protected override void PreWrite(JsonTokenType token)
        {
            base.PreWrite(token);

            switch (CurrentStruct)
            {
                case JsonStructType.Array:
                    Writer.WriteLine();
                    break;
                case JsonStructType.Object:
                    if (token != JsonTokenType.Value)
                        Writer.WriteLine();
                    break;
            }

            switch (token)
            {
                case JsonTokenType.BeginArray:
                case JsonTokenType.BeginObject:
                    WriteIndent();
                    IndentLevel++;
                    return;
                case JsonTokenType.EndArray:
                case JsonTokenType.EndObject:
                    // Decrementing before writing puts the closing bracket at the same depth as
                    // its opening one; an unmatched end at level 0 makes the IndentLevel setter
                    // throw.
                    IndentLevel--;
                    WriteIndent();
                    return;
                case JsonTokenType.Name:
                    WriteIndent();
                    return;
                case JsonTokenType.Value:
                    if (CurrentStruct == JsonStructType.Object)
                        Writer.Write(" ");
                    else
                        WriteIndent();
                    return;
            }
        }

        /// <summary>
        /// Writes IndentString IndentLevel times, e.g. level 2 with the default tab gives two tabs.
        /// </summary>
        protected void WriteIndent()
        {
            for (int index = 0; index < IndentLevel; index++)
            {
                Writer.Write(_indentString);
            }
        }
        protected int IndentLevel
        {
            get { return _indentLevel; }
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                _indentLevel = value;
            }
        }
        #endregion
        #region Member Variables

        int _indentLevel = 0;

        string _indentString = "\t";

        #endregion

    }
}
