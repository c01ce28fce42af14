using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// Reads the records of a BAM file in file order. A BAM is BGZF, a series of gzip members, which GZipStream reads as one stream.
    /// </summary>
    public class BamReader : IDisposable
    {
        private readonly string _bamPath;
        private readonly List<string> _referenceNames = new List<string>();
        private BinaryReader _reader;
        // A record Jump has read but GetNextAlignment has not yet returned.
        private byte[] _pendingRecord;

        public BamReader(string bamPath)
        {
            _bamPath = bamPath;
            Open();
        }

        /// <summary>
        /// The index of the reference in the BAM header, or -1 when the header has no such reference.
        /// </summary>
        public int GetReferenceIndex(string referenceName)
        {
            return _referenceNames.IndexOf(referenceName);
        }

        /// <summary>
        /// Moves to the first record of the reference at or after position, scanning from the start of a coordinate-sorted BAM.
        /// False when no such record exists; the reader then stands after the scanned records.
        /// </summary>
        public bool Jump(int refIndex, int position)
        {
            Open();
            byte[] record;
            while ((record = ReadRecord()) != null)
            {
                int refId = BitConverter.ToInt32(record, 0);
                if (refId == refIndex && BitConverter.ToInt32(record, 4) >= position)
                {
                    _pendingRecord = record;
                    return true;
                }
                // Sorted records of later references, and unplaced reads, come after every record of this one.
                if (refId > refIndex || refId == -1)
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Fills alignment with the next record; false at the end of the file. With skipAdditionalParsing the CIGAR is not read.
        /// </summary>
        public bool GetNextAlignment(ref BamAlignment alignment, bool skipAdditionalParsing)
        {
            byte[] record = _pendingRecord ?? ReadRecord();
            _pendingRecord = null;
            if (record == null)
                return false;
            alignment.RefID = BitConverter.ToInt32(record, 0);
            alignment.Position = BitConverter.ToInt32(record, 4);
            int readNameLength = record[8];
            alignment.MapQuality = record[9];
            int numCigarOps = BitConverter.ToUInt16(record, 12);
            alignment.AlignmentFlag = BitConverter.ToUInt16(record, 14);
            alignment.CigarData = new CigarAlignment();
            if (!skipAdditionalParsing)
            {
                int offset = 32 + readNameLength;
                for (int i = 0; i < numCigarOps; i++)
                {
                    uint op = BitConverter.ToUInt32(record, offset + 4 * i);
                    alignment.CigarData.Add(new CigarOp("MIDNSHP=X"[(int)(op & 0xf)], op >> 4));
                }
            }
            return true;
        }

        public void Dispose()
        {
            _reader?.Dispose();
            _reader = null;
        }

        /// <summary>
        /// Opens the file and reads the header, leaving the reader at the first record.
        /// </summary>
        private void Open()
        {
            Dispose();
            _pendingRecord = null;
            _reader = new BinaryReader(new GZipStream(File.OpenRead(_bamPath), CompressionMode.Decompress));
            if (Encoding.ASCII.GetString(_reader.ReadBytes(4)) != "BAM\u0001")
                throw new InvalidDataException($"{_bamPath} is not a BAM file");
            int textLength = _reader.ReadInt32();
            _reader.ReadBytes(textLength);
            int numReferences = _reader.ReadInt32();
            _referenceNames.Clear();
            for (int i = 0; i < numReferences; i++)
            {
                int nameLength = _reader.ReadInt32();
                _referenceNames.Add(Encoding.ASCII.GetString(_reader.ReadBytes(nameLength)).TrimEnd('\0'));
                _reader.ReadInt32();
            }
        }

        /// <summary>
        /// The next record without its block size, or null at the end of the file.
        /// </summary>
        private byte[] ReadRecord()
        {
            byte[] sizeBytes = _reader.ReadBytes(4);
            if (sizeBytes.Length < 4)
                return null;
            return _reader.ReadBytes(BitConverter.ToInt32(sizeBytes, 0));
        }
    }
}
