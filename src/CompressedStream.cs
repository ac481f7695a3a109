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
        ///  Runs of tabs, spaces and returns shrink to one space or line break; as such html pages will no longer be
        ///  human readable. Html comments are also removed when <see cref="_removeHtmlComments"/> is true.
        /// </summary>
        private readonly bool _compressHtml;

        /// <summary>
        /// Keeps the bytes of a character split across two Write calls until the rest arrives.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();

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
        /// CanRead and CanSeek report what the wrapped stream supports; CanWrite always reports true.
        /// </summary>
        public override bool CanRead
        {
            get { return _stream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _stream.CanSeek; }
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
        /// not matched.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // read the current buffer
            var currentBuffer = new byte[count];
            Buffer.BlockCopy(buffer, offset, currentBuffer, 0, count);

            // get the string representation of the current buffer
            var chars = new char[_decoder.GetCharCount(currentBuffer, 0, count)];
            var content = new string(chars, 0, _decoder.GetChars(currentBuffer, 0, count, chars, 0));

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
                // A run of whitespace holding a carriage return or line feed becomes one line feed, so
                // words stay apart and a script line comment still ends; any other run of tabs and
                // spaces becomes one space. For example, "a\r\n    b" becomes "a\nb".
                content = Regex.Replace(Regex.Replace(content, "[ \t]*[\r\n][ \t\r\n]*", "\n"), "[ \t]+", " ");
            }

            // remove html comments
            if (_removeHtmlComments)
            {
                // Only comments with a space after "<!--" and before "-->" match, and since "."
                // does not cross line breaks, a comment spanning lines stays unless compression
                // ran first. For example, "<!-- x -->" is removed but "<!--x-->" is not.
                content = Regex.Replace(content, "<!-- .*? -->", string.Empty,
                    _compressHtml ? RegexOptions.Singleline : RegexOptions.None);
            }

            // get the bytes back from the string content
            currentBuffer = Encoding.UTF8.GetBytes(content);

            // write it out
            _stream.Write(currentBuffer, 0, currentBuffer.Length);
        }
    }
}
