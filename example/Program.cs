/*
 * Builds the replacement argument for a CompressedStream from the command line, then copies FILE
 * through that stream to standard output. Arguments after FILE other than the two flags become
 * tokens: a string[,] of FROM/TO rows if any token holds '=', a plain string[] otherwise, and null
 * when there are none.
 */
using System;
using System.IO;
using System.Linq;

namespace ValviZo
{
    /// <summary>
    ///   Copies a file to standard output through a <see cref="CompressedStream"/>, as a web application filters its response.
    /// </summary>
    public static class Program
    {
        /// <summary>
        ///   Arguments: FILE [--compress] [--remove-comments] [TOKEN | FROM=TO]...
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example FILE [--compress] [--remove-comments] [TOKEN | FROM=TO]...");
                return 1;
            }

            // Everything after FILE, so the flags may appear in any position and in any order
            // among the tokens.
            var options = args.Skip(1).ToArray();
            var tokens = options.Where(a => a != "--compress" && a != "--remove-comments").ToArray();
            object replacements = null;
            // One '=' switches every token to a row, so "a b=c" yields {{"a",""},{"b","c"}}, which
            // makes a plain token a row whose replacement is empty.
            if (tokens.Any(t => t.Contains("=")))
            {
                var rows = new string[tokens.Length, 2];
                for (var i = 0; i < tokens.Length; i++)
                {
                    // A limit of two parts keeps later '=' in the replacement, so "a=b=c" maps "a"
                    // to "b=c".
                    var parts = tokens[i].Split(new[] { '=' }, 2);
                    rows[i, 0] = parts[0];
                    rows[i, 1] = parts.Length > 1 ? parts[1] : string.Empty;
                }
                replacements = rows;
            }
            else if (tokens.Length > 0)
            {
                replacements = tokens;
            }

            using (var input = File.OpenRead(args[0]))
            {
                var output = new CompressedStream(Console.OpenStandardOutput(), replacements,
                    options.Contains("--compress"), options.Contains("--remove-comments"));
                input.CopyTo(output);
                // Output is outside the using block, so this Close is its only disposal; the tests
                // expect it to close the wrapped standard output as well.
                output.Close();
            }
            return 0;
        }
    }
}
