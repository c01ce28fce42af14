using System;
using System.IO;
using Ralnedex.Common.FileSystem;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// Writes a FASTA file: each entry is a ">name" line followed by its sequence in lines of
    /// LineLength bases. The file is created, or overwritten, when the writer is made.
    /// </summary>
    public class FastaWriter : IDisposable
    {
        public const int LineLength = 60;
        private readonly StreamWriter _writer;

        public FastaWriter(IFileLocation fastaFile)
        {
            _writer = fastaFile.CreateText();
        }

        public void WriteEntry(string name, string sequence)
        {
            _writer.Write('>');
            _writer.Write(name);
            _writer.Write('\n');
            for (int start = 0; start < sequence.Length; start += LineLength)
            {
                _writer.Write(sequence.Substring(start, Math.Min(LineLength, sequence.Length - start)));
                _writer.Write('\n');
            }
        }

        public void Dispose()
        {
            _writer.Dispose();
        }
    }
}
