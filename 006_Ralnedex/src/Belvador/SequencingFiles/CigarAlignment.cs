using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// A CIGAR string as a list of operations, such as 30M2D20M.
    /// </summary>
    public class CigarAlignment : IEnumerable<CigarOp>
    {
        private readonly List<CigarOp> _operations = new List<CigarOp>();

        /// <summary>
        /// An empty alignment, filled with Add (as the BAM reader does).
        /// </summary>
        public CigarAlignment()
        {
        }

        /// <summary>
        /// Parses CIGAR text; "*" or an empty string gives no operations.
        /// </summary>
        public CigarAlignment(string cigar)
        {
            if (cigar == "*") return;
            int length = 0;
            bool hasLength = false;
            foreach (char c in cigar)
            {
                if (char.IsDigit(c))
                {
                    length = length * 10 + (c - '0');
                    hasLength = true;
                    continue;
                }
                if (!hasLength || "MIDNSHP=X".IndexOf(c) < 0)
                    throw new FormatException($"Invalid CIGAR string '{cigar}'");
                _operations.Add(new CigarOp(c, (uint)length));
                length = 0;
                hasLength = false;
            }
            if (hasLength)
                throw new FormatException($"Invalid CIGAR string '{cigar}'");
        }

        public int Count => _operations.Count;

        public void Add(CigarOp op)
        {
            _operations.Add(op);
        }

        /// <summary>
        /// Merges adjacent operations of the same type and drops operations of length 0, in place.
        /// </summary>
        public void Compress()
        {
            var compressed = new List<CigarOp>();
            foreach (var op in _operations.Where(op => op.Length > 0))
            {
                if (compressed.Count > 0 && compressed[compressed.Count - 1].Type == op.Type)
                    compressed[compressed.Count - 1] = new CigarOp(op.Type, compressed[compressed.Count - 1].Length + op.Length);
                else
                    compressed.Add(op);
            }
            _operations.Clear();
            _operations.AddRange(compressed);
        }

        /// <summary>
        /// The number of read bases the alignment covers (M, I, S, =, X).
        /// </summary>
        public int GetReadSpan()
        {
            return (int)_operations.Where(op => op.IsReadSpan()).Sum(op => op.Length);
        }

        /// <summary>
        /// The number of reference bases the alignment covers (M, D, N, =, X).
        /// </summary>
        public long GetReferenceSpan()
        {
            return _operations.Where(op => op.IsReferenceSpan()).Sum(op => (long)op.Length);
        }

        public IEnumerator<CigarOp> GetEnumerator()
        {
            return _operations.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            var cigar = new StringBuilder();
            foreach (var op in _operations) cigar.Append(op);
            return cigar.ToString();
        }
    }
}
