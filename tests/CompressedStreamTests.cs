/*
 * Xunit tests that write UTF-8 text through a CompressedStream wrapping a MemoryStream and compare
 * the decoded bytes that reach it. Most go through Filter, which does a single Write. The tests
 * near the end call Write directly to cover offsets, characters split across writes, and calls
 * passed through to the wrapped stream.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace ValviZo
{
    public class CompressedStreamTests
    {
        /// <summary>
        ///   Writes <paramref name="input"/> through a <see cref="CompressedStream"/> and returns what reached the wrapped stream.
        /// </summary>
        private static string Filter(string input, object replacements, bool compressHtml, bool removeHtmlComments)
        {
            var wrapped = new MemoryStream();
            var bytes = Encoding.UTF8.GetBytes(input);
            // A single Write of the whole input, so these cases never split a character or a token
            // across calls.
            new CompressedStream(wrapped, replacements, compressHtml, removeHtmlComments).Write(bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(wrapped.ToArray());
        }

        [Fact]
        public void RemovesTokensInArrayOrder()
        {
            // Order matters: removing "xy" first turns "AxxyyB" into "AxyB", which only then
            // contains "xyB", leaving "A".
            Assert.Equal("<p>A</p>", Filter("<p>AxxyyB</p>", new[] { "xy", "xyB" }, false, false));
        }

        [Fact]
        public void ReplacesTokensRowByRow()
        {
            // Rows apply in sequence, so the second row sees the first row's output: "a" becomes
            // "b", which then becomes "c".
            Assert.Equal("<i>c</i>", Filter("<i>a</i>", new[,] { { "a", "b" }, { "b", "c" } }, false, false));
        }

        [Fact]
        public void ReplacementsOfAnyOtherTypeLeaveContent()
        {
            // A List is neither string[] nor string[,], so the expected output is the input
            // unchanged.
            Assert.Equal("<p>a</p>", Filter("<p>a</p>", new List<string> { "a" }, false, false));
        }

        [Fact]
        public void CompressesHtmlWhitespace()
        {
            // The expected output shows whitespace runs that contain a newline ("\r\n    ")
            // becoming "\n", while other runs (the tab, "  \t") become one space, inside script as
            // well.
            Assert.Equal(" <p>a\nb</p>\n<script>// c d\ne()</script>\n",
                Filter("\t<p>a\r\n    b</p>\n<script>// c  \td\ne()</script>\n", null, true, false));
        }

        /// <summary>
        /// The conditional comment starting "&lt;!--[" is expected to stay, while a comment with a
        /// space after "&lt;!--" is removed, including one spanning lines when compressHtml is set.
        /// </summary>
        [Theory]
        [InlineData("<p><!-- x --></p>", false, "<p></p>")]
        [InlineData("<!--[if IE]>a<![endif]--><p/>", false, "<!--[if IE]>a<![endif]--><p/>")]
        [InlineData("<p><!-- a\n b --></p>", true, "<p></p>")]
        public void RemovesSpacedCommentsAfterCompression(string input, bool compressHtml, string expected)
        {
            Assert.Equal(expected, Filter(input, null, compressHtml, true));
        }

        [Fact]
        public void WritesOnlyCountBytesFromOffset()
        {
            var wrapped = new MemoryStream();
            var bytes = Encoding.UTF8.GetBytes("xx <p>a</p> yy");
            // Bytes 2 through 11 are " <p>a</p> ", so the surrounding "xx" and "yy" must never
            // reach the wrapped stream, and "a" is removed.
            new CompressedStream(wrapped, new[] { "a" }).Write(bytes, 2, 10);
            Assert.Equal(" <p></p> ", Encoding.UTF8.GetString(wrapped.ToArray()));
        }

        [Fact]
        public void KeepsCharactersAndSpacesSplitAcrossWrites()
        {
            var wrapped = new MemoryStream();
            var stream = new CompressedStream(wrapped, false);
            var bytes = Encoding.UTF8.GetBytes("<p>a \u00e9</p>");
            // The splits cut after "a " and then inside the two-byte é, so the stream has to carry
            // the trailing space and the lone first byte into the next Write.
            stream.Write(bytes, 0, 5);
            stream.Write(bytes, 5, 1);
            stream.Write(bytes, 6, bytes.Length - 6);
            Assert.Equal("<p>a \u00e9</p>", Encoding.UTF8.GetString(wrapped.ToArray()));
        }

        [Fact]
        public void PassesOtherCallsToWrappedStream()
        {
            var wrapped = new MemoryStream();
            var stream = new CompressedStream(wrapped, false);
            var bytes = Encoding.UTF8.GetBytes("abc");
            stream.Write(bytes, 0, 3);
            stream.Flush();
            // SetLength, Seek and Read all act on the MemoryStream: after truncation to 2 bytes,
            // the read returns only "ab".
            stream.SetLength(2);
            Assert.Equal(0, stream.Seek(0, SeekOrigin.Begin));
            var read = new byte[3];
            Assert.Equal(2, stream.Read(read, 0, 3));
            Assert.Equal("ab", Encoding.UTF8.GetString(read, 0, 2));
            stream.Close();
            Assert.False(wrapped.CanRead);
        }
    }
}
