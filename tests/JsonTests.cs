/*
 * Tests the JSON parser on reply strings. Parse first drops everything before the first '{', which
 * skips a prefix such as "for (;;);". The first test walks a reply with nested objects, arrays,
 * escapes, large integers, booleans and null. The second test checks that truncated input raises
 * FormatException.
 */
using System;
using System.IO;
using NetServ.Net.Json;
using Xunit;

namespace Valnerel.Tests
{
    public class JsonTests
    {
        /// <summary>
        /// If the reply has no '{', IndexOf returns -1 and Substring throws
        /// ArgumentOutOfRangeException before the parser runs.
        /// </summary>
        static JsonObject Parse(string reply)
        {
            // as FacebookClient.ParseJSON does: drop what comes before the first '{'
            return new JsonParser(new StringReader(reply.Substring(reply.IndexOf('{'))), true).ParseObject();
        }

        [Fact]
        public void ParsesReplyWithNestingEscapesNumbersBooleansAndNull()
        {
            JsonObject o = Parse("for (;;);{\"error\":0,\"payload\":{\"seq\":42,\"uid\":100000123456789,"
                + "\"fbid\":10150123456789013,\"html\":\"\\u003cdiv class=\\\"x\\\">Caf\\u00e9\\u003c/div>\","
                + "\"buddy_list\":{\"listChanged\":true,\"fl\":[12, \"a\\/b\", null, false],\"empty\":{}}}}");

            Assert.Equal("0", o["error"].ToString());
            JsonObject p = (JsonObject)o["payload"];
            Assert.Equal(42L, long.Parse(p["seq"].ToString()));
            Assert.Equal(100000123456789L, long.Parse(p["uid"].ToString()));
            // 10150123456789013 is above 2^53, so ToString must keep every digit for long.Parse to
            // round-trip it.
            Assert.Equal(10150123456789013L, long.Parse(p["fbid"].ToString()));
            Assert.Equal("<div class=\"x\">Café</div>", ((JsonString)p["html"]).Value);

            JsonObject bl = (JsonObject)p["buddy_list"];
            Assert.True(((JsonBoolean)bl["listChanged"]).Value);
            JsonArray fl = (JsonArray)bl["fl"];
            Assert.Equal(4, fl.Count);
            Assert.Equal(12L, long.Parse(fl[0].ToString()));
            // The escaped slash "\/" decodes to '/', and the string's ToString gives the bare
            // value without quotes.
            Assert.Equal("a/b", fl[1].ToString());
            Assert.True(fl[2] is JsonNull);
            Assert.Equal("null", fl[2].ToString());
            Assert.False(((JsonBoolean)fl[3]).Value);
            Assert.Empty((JsonObject)bl["empty"]);
        }

        [Fact]
        public void TruncatedReplyIsRefused()
        {
            // The array and both objects are left unclosed.
            Assert.Throws<FormatException>(() => Parse("{\"ms\":[{\"type\":\"msg\""));
            // The string is never closed, so the final '}' is read as part of it.
            Assert.Throws<FormatException>(() => Parse("{\"text\":\"unterminated}"));
        }
    }
}
