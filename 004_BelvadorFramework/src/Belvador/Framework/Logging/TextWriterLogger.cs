using System;
using System.IO;

namespace Belvador.Framework.Logging
{
    /// <summary>
    /// Writes one "LEVEL message" line per call to a TextWriter, the console by default.
    /// </summary>
    public class TextWriterLogger : ILogger
    {
        private readonly TextWriter _writer;

        public TextWriterLogger() : this(Console.Out)
        {
        }

        public TextWriterLogger(TextWriter writer)
        {
            _writer = writer;
        }

        public void Info(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public void Warn(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        /// <summary>
        /// A message given without arguments is written as is, so braces in it need no escaping.
        /// </summary>
        private void Write(string level, string format, object[] args)
        {
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (_writer)
                _writer.WriteLine($"{level} {message}");
        }
    }
}
