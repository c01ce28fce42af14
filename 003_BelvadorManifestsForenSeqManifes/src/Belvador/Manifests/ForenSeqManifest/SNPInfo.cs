/*
 * Plain data holder for one SNP: its ID, chromosome, position, variant kind, strand choice,
 * reference and alternate alleles, and the ID of the amplicon it belongs to. The full constructor
 * upper-cases both allele characters with the invariant culture, but the property setters and the
 * parameterless constructor store values as given. SnpAmpliconID is a public field, not a
 * property.
 */
namespace Belvador.Manifests.ForenSeqManifest
{
    /// <summary>
    /// Holds information about a specific SNP, its chromosome and position.
    /// </summary>
    public class SNPInfo 
    {
        public enum SNPType
        {
            None,
            Single,
            Deletion,
            Insertion
        }

        public string SnpID { get; set; }
        public string Chromosome { get; set; }
        public int SNPPosition { get; set; }
        public SNPType SnpType { get; set; }
        public bool UseReverseStrand { get; set; }
        public char ReferenceAllele { get; set; }
        public char AlternateAllele { get; set; }
        public string SnpAmpliconID;

        public SNPInfo() { }
        public SNPInfo( string snpID, string chromosome, int position, SNPType snpType, bool useReverseStrand, char refAllele, char altAllele, string snpAmpliconID)
        {
            SnpID = snpID;
            Chromosome = chromosome;
            SNPPosition = position;
            UseReverseStrand = useReverseStrand;
            ReferenceAllele = char.ToUpperInvariant(refAllele);
            AlternateAllele = char.ToUpperInvariant(altAllele);
            SnpType = snpType;
            SnpAmpliconID = snpAmpliconID;
        }
    }
}
