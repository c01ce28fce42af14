using System.Collections.Generic;
using System.IO;
using Ralnedex.Common.FileSystem;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// The sequences of a reference genome, as listed by the FASTA index (&lt;fasta&gt;.fai).
    /// </summary>
    public class GenomeMetadata
    {
        public enum SequenceType
        {
            Autosome,
            Allosome,
            Mitochondria,
            AlternateLocus,
            UnlocalizedGap
        }

        /// <summary>
        /// One sequence (contig) of the genome.
        /// </summary>
        public class SequenceMetadata
        {
            public string Name { get; set; }
            public long Length { get; set; }
            /// <summary>
            /// The position of the sequence in the FASTA index, from 0.
            /// </summary>
            public int Index { get; set; }
            public string FastaPath { get; set; }
            public SequenceType Type { get; set; }

            public bool IsAutosome()
            {
                return Type == SequenceType.Autosome;
            }
        }

        private readonly List<SequenceMetadata> _sequences = new List<SequenceMetadata>();
        private readonly Dictionary<string, SequenceMetadata> _sequencesByName = new Dictionary<string, SequenceMetadata>();

        /// <summary>
        /// Reads the sequence names and lengths from &lt;fasta&gt;.fai.
        /// </summary>
        public GenomeMetadata(IFileLocation fasta)
        {
            Name = Path.GetFileNameWithoutExtension(fasta.Name);
            foreach (var line in File.ReadLines(fasta.FullName + ".fai"))
            {
                if (line.Length == 0)
                    continue;
                var columns = line.Split('\t');
                var sequence = new SequenceMetadata
                {
                    Name = columns[0],
                    Length = long.Parse(columns[1]),
                    Index = _sequences.Count,
                    FastaPath = fasta.FullName,
                    Type = GetSequenceType(columns[0])
                };
                _sequences.Add(sequence);
                _sequencesByName[sequence.Name] = sequence;
            }
        }

        /// <summary>
        /// The FASTA file name without its extension.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// All sequences in the order of the FASTA index.
        /// </summary>
        public IEnumerable<SequenceMetadata> Contigs()
        {
            return _sequences;
        }

        /// <summary>
        /// The sequence of that exact name, or null when the genome has none.
        /// </summary>
        public SequenceMetadata GetSequence(string name)
        {
            SequenceMetadata sequence;
            return _sequencesByName.TryGetValue(name, out sequence) ? sequence : null;
        }

        private static SequenceType GetSequenceType(string name)
        {
            switch (name)
            {
                case "X":
                case "Y":
                case "chrX":
                case "chrY":
                    return SequenceType.Allosome;
                case "M":
                case "MT":
                case "chrM":
                    return SequenceType.Mitochondria;
            }
            if (name.EndsWith("_alt"))
                return SequenceType.AlternateLocus;
            if (name.EndsWith("_random") || name.StartsWith("chrUn"))
                return SequenceType.UnlocalizedGap;
            return SequenceType.Autosome;
        }
    }
}
