/*
 * Tests the HTML scanner: a string goes into Source, and each Parse call either returns one text
 * character or returns (char)0 after reading a tag, which GetTag then returns as an attribute list
 * with a name and a by-name indexer. The first test looks for an element by id and reads its text
 * through ParseHTML.GetTag(parser, tag). The second test records every tag and the text between
 * tags.
 */
using System.Collections.Generic;
using Valnerel.HTML;
using Xunit;

namespace Valnerel.Tests
{
    public class HtmlTests
    {
        [Fact]
        public void FindsElementByIdAndItsInnerText()
        {
            ParseHTML parser = new ParseHTML();
            parser.Source = "<html><script>if (a<b) x = '<div id=\"standard_error\">';</script><!-- <p id=standard_error> -->"
                + "<div class=\"box\"><div id=\"standard_error\" class=\"err\"><h2>Incorrect   Email</h2>\n<div>You can&#039;t <b>log in</b>.</div></div>"
                + "<p>after</p></div></html>";
            string message = null;
            // message is overwritten on every match, so the assertion checks what the last element
            // with that id yields.
            while (!parser.Eof())
            {
                // A nonzero result is a text character, which this test does not need.
                if (parser.Parse() != (char)0) continue;
                AttributeList tag = parser.GetTag();
                // The indexer gives null for a missing attribute, so it is checked before Value is
                // read.
                if (tag["id"] != null && tag["id"].Value == "standard_error")
                    message = ParseHTML.GetTag(parser, tag);
            }
            // The expected text shows that inner tags are dropped, &#039; is decoded, and the
            // newline and the run of spaces each become one space.
            Assert.Equal("Incorrect Email You can't log in.", message);
        }

        [Fact]
        public void ReadsTagNamesAndAttributesAsWritten()
        {
            ParseHTML parser = new ParseHTML();
            parser.Source = "<FORM><IMG class=\"profilePic img\" SRC='http://x/q123_456_q.jpg' alt=Bob><br/>"
                + "<input type=hidden name=\"feedback_params\" value=\"{&quot;target_fbid&quot;:&quot;1&quot;}\"/> a < b</form>";
            List<string> names = new List<string>();
            List<AttributeList> tags = new List<AttributeList>();
            string text = "";
            while (!parser.Eof())
            {
                char ch = parser.Parse();
                if (ch != (char)0) { text += ch; continue; }
                names.Add(parser.GetTag().Name);
                tags.Add(parser.GetTag());
            }
            // Names come back lowercased, a closing tag keeps its leading '/', and "br/" is
            // reported as "br".
            Assert.Equal(new[] { "form", "img", "br", "input", "/form" }, names);
            // A '<' followed by a space stays plain text.
            Assert.Equal(" a < b", text);
            Assert.Equal("profilePic img", tags[1]["class"].Value);
            Assert.Equal("http://x/q123_456_q.jpg", tags[1]["src"].Value);
            Assert.Equal("Bob", tags[1]["alt"].Value);
            Assert.Null(tags[1]["id"]);
            // Entities inside attribute values are kept as written, not decoded.
            Assert.Equal("{&quot;target_fbid&quot;:&quot;1&quot;}", tags[3]["value"].Value);
        }
    }
}
