/*
 * Turns a CIGAR string into a target alignment and rejects it if it has any operation other than M
 * or D. Parsing compresses the alignment before the check.
 */
using System;
using Belvador.SequencingFiles;

namespace Belvador.Manifests.AmpliconManifest
{
    public static class ManifestAlignment
    {
        private static readonly char[] AllowedManifestCigarOps = { 'M', 'D'}; 
        /// <summary>
        /// This will throw if the given alignment is not a legal target alignment for a manifest
        /// </summary>
        public static void ValidateTargetAlignment(CigarAlignment al)
        {
            foreach (var op in al)
            {
                if (!BamUtilities.ArrayContains(AllowedManifestCigarOps, op.Type))
                {
                    // The check fails on the first disallowed operation, so "10M2I5M" throws on I,
                    // and callers receive a plain Exception.
                    throw new Exception(String.Format(
                        "ERROR: manifest target alignments do not allow cigar operation '{0}' in alignment '{1}'",
                        op.Type, al));
                }
            }
        }

        public static CigarAlignment ParseTargetAlignment(string s)
        {
            var targetAlignment = new CigarAlignment(s);
            // Compression happens first, so validation sees the merged operations rather than the
            // raw string.
            targetAlignment.Compress();
            ValidateTargetAlignment(targetAlignment);
            return targetAlignment;
        }
    }
}
