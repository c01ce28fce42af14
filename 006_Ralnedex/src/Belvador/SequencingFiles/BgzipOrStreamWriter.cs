using System;
using System.IO;
using System.Text;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// Writes text lines: bgzip-compressed (BGZF, ready for tabix) when the path ends in ".gz",
    /// plain text otherwise, or into a given TextWriter.
    /// </summary>
    public class BgzipOrStreamWriter : IDisposable
    {
        private readonly TextWriter _writer;
        private bool _disposed;

        /// <summary>
        /// Creates the file, or overwrites an existing one.
        /// </summary>
        public BgzipOrStreamWriter(string path)
        {
            Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            if (path.EndsWith(".gz"))
                stream = new BgzfStream(stream);
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n" };
        }

        /// <summary>
        /// Writes into the given writer, which is disposed with this one.
        /// </summary>
        public BgzipOrStreamWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public void WriteLine(string line)
        {
            _writer.WriteLine(line);
        }

        /// <summary>
        /// Flushes and closes the output; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _writer.Dispose();
        }
    }
}
