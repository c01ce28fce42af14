using System;
using System.Collections.Generic;
using System.Linq;
using Ralnedex.Common;

namespace Belvador.SequencingFiles.Vcf
{
    /// <summary>
    /// Writes a VCF file: the header (written before the first record, or on Dispose when no
    /// record is written), then one line per variant. Added header lines go before #CHROM.
    /// </summary>
    public class VcfWriter : IDisposable
    {
        private readonly BgzipOrStreamWriter _writer;
        private readonly VcfReader _ownedReader;
        private readonly List<string> _headerLines;
        private bool _headerWritten;
        private bool _disposed;

        /// <summary>
        /// A new header: ##fileformat, the lines added later, then #CHROM with one column per sample
        /// in the order given.
        /// </summary>
        public VcfWriter(BgzipOrStreamWriter writer, IEnumerable<string> sampleIds)
        {
            _writer = writer;
            var samples = sampleIds.ToList();
            var columnHeader = "#CHROM\tPOS\tID\tREF\tALT\tQUAL\tFILTER\tINFO";
            if (samples.Count > 0)
                columnHeader += "\tFORMAT\t" + string.Join("\t", samples);
            _headerLines = new List<string> { "##fileformat=VCFv4.1", columnHeader };
        }

        /// <summary>
        /// Starts from the header of the reader.
        /// </summary>
        public VcfWriter(BgzipOrStreamWriter writer, VcfReader reader)
        {
            _writer = writer;
            _headerLines = new List<string>(reader.HeaderLines);
        }

        /// <summary>
        /// Writes to the path (overwriting it) and starts from the header of the reader, which this
        /// writer then owns and disposes.
        /// </summary>
        public VcfWriter(string path, VcfReader reader) : this(new BgzipOrStreamWriter(path), reader)
        {
            _ownedReader = reader;
        }

        /// <summary>
        /// The whole header as it stands, from ##fileformat to the #CHROM line.
        /// </summary>
        public IReadOnlyList<string> ReadOnlyHeaderLines => _headerLines.AsReadOnly();

        public void AddHeaderLine(string line, AddHeader mode = AddHeader.Yes)
        {
            if (mode != AddHeader.Yes)
            {
                var key = GetHeaderKey(line);
                var existing = _headerLines.FindIndex(headerLine => headerLine.StartsWith("##") && GetHeaderKey(headerLine) == key);
                if (existing >= 0)
                {
                    if (mode == AddHeader.OverrideIfExisting)
                        _headerLines[existing] = line;
                    else if (_headerLines[existing] != line)
                        throw new RalnedexException($"VCF header already has '{_headerLines[existing]}', which differs from '{line}'");
                    return;
                }
            }
            var columnHeader = _headerLines.FindIndex(headerLine => !headerLine.StartsWith("##"));
            _headerLines.Insert(columnHeader < 0 ? _headerLines.Count : columnHeader, line);
        }

        /// <summary>
        /// The text before the first '=', with the ID added for lines such as ##INFO=&lt;ID=DP,...&gt;.
        /// </summary>
        private static string GetHeaderKey(string line)
        {
            var equals = line.IndexOf('=');
            if (equals < 0)
                return line;
            var key = line.Substring(0, equals);
            var value = line.Substring(equals + 1);
            if (!value.StartsWith("<ID="))
                return key;
            var idEnd = value.IndexOfAny(new[] { ',', '>' });
            return key + "=" + (idEnd < 0 ? value : value.Substring(0, idEnd));
        }

        public void WriteVariant(VcfVariant variant)
        {
            WriteHeader();
            _writer.WriteLine(variant.ToString());
        }

        private void WriteHeader()
        {
            if (_headerWritten)
                return;
            _headerWritten = true;
            foreach (var line in _headerLines)
                _writer.WriteLine(line);
        }

        /// <summary>
        /// Writes the header if no record was written, then closes the output (and an owned reader).
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            WriteHeader();
            _writer.Dispose();
            _ownedReader?.Dispose();
        }
    }
}
