using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Ralnedex.Common.Parsing
{
    /// <summary>
    /// Splits text lines into tokens at a delimiter. A token that starts with the quote character
    /// runs to the closing quote (a doubled quote inside stands for one quote), so it may hold
    /// delimiters. Tokens are not trimmed and empty tokens are kept: "" gives [""], ";" gives ["", ""].
    /// </summary>
    public class DelimitedReader
    {
        private readonly char _delimiter;
        private readonly char _quote;
        private readonly char _comment;

        public DelimitedReader(char delimiter, char quote, char comment)
        {
            _delimiter = delimiter;
            _quote = quote;
            _comment = comment;
        }

        public static DelimitedReader CreateTabDelimitedReader()
        {
            return new DelimitedReader('\t', '"', '#');
        }

        public static DelimitedReader CreateCommaDelimitedReader()
        {
            return new DelimitedReader(',', '"', '#');
        }

        /// <summary>
        /// Tokenizes every line of the reader, skipping empty lines and lines that start with the
        /// comment character. Lines holding only white space or delimiters are kept.
        /// </summary>
        public IEnumerable<string[]> EnumerateTokenizedLines(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length == 0 || line[0] == _comment) continue;
                yield return ParseDelimitedLine(line);
            }
        }

        public string[] ParseDelimitedLine(string line)
        {
            var tokens = new List<string>();
            var token = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c != _quote)
                    {
                        token.Append(c);
                    }
                    else if (i + 1 < line.Length && line[i + 1] == _quote)
                    {
                        token.Append(c);
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else if (c == _delimiter)
                {
                    tokens.Add(token.ToString());
                    token.Clear();
                }
                else if (c == _quote && token.Length == 0)
                {
                    inQuotes = true;
                }
                else
                {
                    token.Append(c);
                }
            }
            tokens.Add(token.ToString());
            return tokens.ToArray();
        }
    }
}
