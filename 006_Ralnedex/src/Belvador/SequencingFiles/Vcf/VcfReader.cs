using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace Belvador.SequencingFiles.Vcf
{
    /// <summary>
    /// Reads a VCF file, plain or gzip/bgzip-compressed (told from the first bytes, not the name).
    /// The header is read when the reader is created; records follow with GetNextVariant.
    /// </summary>
    public class VcfReader : IDisposable
    {
        private readonly TextReader _reader;
        private readonly bool _requireGenotypes;
        private string _pendingLine;
        private bool _disposed;

        /// <param name="vcfPath">The VCF file.</param>
        /// <param name="requireGenotypes">When true, a record without sample columns is an error;
        /// when false, such a record gets an empty GenotypeColumns list.</param>
        /// <param name="allowMissingHeader">When false, a header without the #CHROM line is an error;
        /// when true, HeaderLines then hold the ## lines found.</param>
        public VcfReader(string vcfPath, bool requireGenotypes, bool allowMissingHeader)
        {
            _requireGenotypes = requireGenotypes;
            Stream stream = new FileStream(vcfPath, FileMode.Open, FileAccess.Read);
            var first = stream.ReadByte();
            var second = stream.ReadByte();
            stream.Position = 0;
            if (first == 0x1f && second == 0x8b)
                stream = new GZipStream(stream, CompressionMode.Decompress);
            _reader = new StreamReader(stream);

            string line;
            while ((line = _reader.ReadLine()) != null)
            {
                if (!line.StartsWith("#"))
                {
                    _pendingLine = line;
                    break;
                }
                HeaderLines.Add(line);
                if (!line.StartsWith("##"))
                    break;
            }
            if (!allowMissingHeader && (HeaderLines.Count == 0 || HeaderLines[HeaderLines.Count - 1].StartsWith("##")))
            {
                _reader.Dispose();
                throw new FormatException($"VCF file '{vcfPath}' has no #CHROM header line");
            }
        }

        /// <summary>
        /// The header lines as read, the ## lines followed by the #CHROM line.
        /// </summary>
        public List<string> HeaderLines { get; } = new List<string>();

        /// <summary>
        /// Reads the next record into variant (created when null) and its text into line; false at
        /// the end of the file.
        /// </summary>
        public bool GetNextVariant(ref VcfVariant variant, ref string line)
        {
            var text = _pendingLine ?? _reader.ReadLine();
            _pendingLine = null;
            while (text != null && text.Length == 0)
                text = _reader.ReadLine();
            if (text == null)
                return false;

            var columns = text.Split('\t');
            if (columns.Length < 8)
                throw new FormatException($"VCF record has {columns.Length} columns, 8 or more expected: {text}");
            if (_requireGenotypes && columns.Length < 10)
                throw new FormatException($"VCF record has no sample columns: {text}");

            if (variant == null)
                variant = new VcfVariant();
            variant.ReferenceName = columns[0];
            variant.ReferencePosition = int.Parse(columns[1], CultureInfo.InvariantCulture);
            variant.Identifier = columns[2];
            variant.ReferenceAllele = columns[3];
            variant.VariantAlleles = columns[4].Split(',');
            variant.HasQuality = columns[5] != ".";
            variant.Quality = variant.HasQuality ? double.Parse(columns[5], CultureInfo.InvariantCulture) : 0;
            variant.Filters = columns[6];

            var infoTags = new List<string>();
            variant.InfoFields = new Dictionary<string, string>();
            if (columns[7] != ".")
            {
                foreach (var entry in columns[7].Split(';'))
                {
                    var equals = entry.IndexOf('=');
                    var key = equals < 0 ? entry : entry.Substring(0, equals);
                    infoTags.Add(key);
                    variant.InfoFields[key] = equals < 0 ? null : entry.Substring(equals + 1);
                }
            }
            variant.InfoTagOrder = infoTags.ToArray();

            variant.GenotypeTagOrder = columns.Length > 8 ? columns[8].Split(':') : new string[0];
            variant.GenotypeColumns = new List<Dictionary<string, string>>();
            for (var sampleIndex = 9; sampleIndex < columns.Length; sampleIndex++)
            {
                var values = columns[sampleIndex].Split(':');
                var sample = new Dictionary<string, string>();
                for (var i = 0; i < values.Length && i < variant.GenotypeTagOrder.Length; i++)
                    sample[variant.GenotypeTagOrder[i]] = values[i];
                variant.GenotypeColumns.Add(sample);
            }

            line = text;
            return true;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _reader.Dispose();
        }
    }
}
