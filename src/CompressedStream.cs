using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValviZo
{
    /// <summary>
    /// 	An HTTP response compression stream that optionally performs string replacements and html compression operations.
    /// </summary>
    public class CompressedStream : Stream
    {
        /// <summary>
        ///   Version string information, in the form "YEAR.MONTH.DAY.RELEASE".
        /// </summary>
        public const string Version = "2011.12.24.3";
        /// <summary>
        /// Every stream operation other than Write is passed to this wrapped stream unchanged.
        /// </summary>
        private readonly Stream _stream;

        /// <summary>
        /// An object containing "token replacement" content, either in the form of a two-dimensional array of [X,Y] where X = the token to replace and Y is the token to replace X with ("<code>[A, B]</code>") or an array of content to remove ("<code>{ "c", "d" }</code>").
        /// </summary>
        private readonly object _replacements;
        /// <summary>
        /// Applied after the replacements and after the whitespace compression in Write.
        /// </summary>
        private readonly bool _removeHtmlComments;

        /// <summary>
        /// When true <see cref="CompressedStream"/> performs a number of regular expression operations on the html markup (<see cref="Stream.Write"/>).
        ///  Tabs, spaces and returns are removed; as such html pages will no longer be
        ///  human readable. Html comments are also removed when <see cref="_removeHtmlComments"/> is true.
        /// </summary>
        private readonly bool _compressHtml;

        /// <summary>
        /// CompressedStream constructor.  Entire list of arguments can be sent.
        /// </summary>
        /// <param name="stream">Stream to wrap.</param>                
        /// <param name="compressHtml">Whether to use a regular expression to remove tabs, spaces and returns in the html.</param>
        /// <param name="removeHtmlComments">Whether to use a regular expression to remove html comments.</param>
        /// <param name="replacements">An object containing "token replacement" content, either in the form of a two-dimensional array of [X,Y] where X = the token to replace and Y is the token to replace X with ("<code>[A, B]</code>") or an array of content to remove ("<code>{ "c", "d" }</code>").</param>
        public CompressedStream(Stream stream, object replacements, bool compressHtml, bool removeHtmlComments)
        {
            // The stream is stored without a null check; a null stream fails only on first use.
            _stream = stream;
            _replacements = replacements;
            _compressHtml = compressHtml;
            _removeHtmlComments = removeHtmlComments;
        }

        /// <summary>
        ///   CompressedStream constructor.
        /// </summary>
        /// <param name="stream">Stream to wrap.</param>       
        /// <param name="replacements">An object containing "token replacement" content, either in the form of a two-dimensional array of [X,Y] where X = the token to replace and Y is the token to replace X with ("<code>[A, B]</code>") or an array of content to remove ("<code>{ "c", "d" }</code>").</param>
        /// <param name="compressHtml">Whether to use a regular expression to remove tabs, spaces and returns in the html.</param>
        public CompressedStream(Stream stream, object replacements, bool compressHtml) :
            this(stream, replacements, compressHtml, false)
        {
        }

        /// <summary>
        ///   CompressedStream constructor.
        /// </summary>
        /// <param name="stream"> Stream to wrap. </param>  
        /// <param name="replacements">An object containing "token replacement" content, either in the form of a two-dimensional array of [X,Y] where X = the token to replace and Y is the token to replace X with ("<code>[A, B]</code>") or an array of content to remove ("<code>{ "c", "d" }</code>").</param>
        public CompressedStream(Stream stream, object replacements) :
            this(stream, replacements, false, false)
        {
        }

        /// <summary>
        ///   CompressedStream constructor.
        /// </summary>
        /// <param name="stream"> Stream to wrap. </param>     
        /// <param name="compressHtml">Whether to use a regular expression to remove tabs, spaces and returns in the html.</param>
        /// <param name="removeHtmlComments">Whether to use a regular expression to remove html comments.</param>
        public CompressedStream(Stream stream, bool compressHtml, bool removeHtmlComments) :
            this(stream, null, compressHtml, removeHtmlComments)
        {
        }

        /// <summary>
        ///   CompressedStream constructor.
        /// </summary>
        /// <param name="stream"> Stream to wrap. </param>     
        /// <param name="compressHtml">Whether to use a regular expression to remove tabs, spaces and returns in the html.</param>
        public CompressedStream(Stream stream, bool compressHtml) :
            this(stream, null, compressHtml, false)
        {
        }

        /// <summary>
        /// CanRead, CanSeek and CanWrite always report true, whatever the wrapped stream supports.
        /// </summary>
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// Length always reports 0 and does not reflect the wrapped stream.
        /// </summary>
        public override long Length
        {
            get { return 0; }
        }

        /// <summary>
        /// Position is an auto-property kept only here, separate from the wrapped stream's
        /// position.
        /// </summary>
        public override long Position { get; set; }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _stream.SetLength(value);
        }

        public override void Close()
        {
            _stream.Close();
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        /// <summary>
        /// Each call is processed on its own, so a token or comment split across two Write calls is
        /// not matched. Leading and trailing whitespace is trimmed from every chunk.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // read the current buffer
            var countBytes = count;
            var currentBuffer = new byte[countBytes];
            Buffer.BlockCopy(buffer, offset, currentBuffer, 0, countBytes);

            // get the string representation of the current buffer
            var content = Encoding.UTF8.GetString(currentBuffer).Trim();

            // perform any replacements
            if (_replacements != null)
            {
                // The replacement mode is chosen from the runtime type name, lowercased, so only a
                // string[] (remove each item) or a string[,] (replace column 0 with column 1) has
                // any effect; any other object is ignored.
                var type = _replacements.GetType().Name.Trim().ToLower();
                switch (type)
                {
                    case "string[]":
                        var arrayOfContentToReplace = (string[])_replacements;
                        // Removals run in array order over the growing result, so a later item can
                        // match text left behind by an earlier removal.
                        content = arrayOfContentToReplace.Aggregate(content, (current, item) => 
                            current.Replace(item, string.Empty));
                        break;
                    case "string[,]":
                        var arrayOfContentToReplaceWith = (string[,])_replacements;
                        // Each row is applied in turn, so a replacement written by one row can
                        // itself be replaced by a later row.
                        for (int i = 0, upperBound = arrayOfContentToReplaceWith.GetUpperBound(0); i <= upperBound; i++)
                            content = content.Replace(arrayOfContentToReplaceWith[i, 0], arrayOfContentToReplaceWith[i, 1]);
                        break;
                }
            }
            
            // compress html
            if (_compressHtml) 
            {
                // Carriage returns and line feeds become tabs first so that the single tab removal
                // deletes all three; runs of two or more spaces then collapse to one. For example,
                // "a\r\n    b" becomes "a b".
                content = Regex.Replace(content.Replace('\r', '\t').Replace('\n', '\t').Replace("\t", string.Empty), "[ ]{2,}", " ");
            }

            // remove html comments
            if (_removeHtmlComments)
            {
                // Only comments with a space after "<!--" and before "-->" match, and since "."
                // does not cross line breaks, a comment spanning lines stays unless compression
                // ran first. For example, "<!-- x -->" is removed but "<!--x-->" is not.
                content = Regex.Replace(content, "<!-- .*? -->", string.Empty);
            }

            // get the bytes back from the string content
            currentBuffer = Encoding.UTF8.GetBytes(content.Trim());

            // write it out
            _stream.Write(currentBuffer, 0, currentBuffer.Length);
        }
    }
}
