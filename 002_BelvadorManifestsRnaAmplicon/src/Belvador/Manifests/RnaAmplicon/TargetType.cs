/*
 * Target kinds parsed from Target Type; RnaExonVariantWildType needs format 2.2.
 */
using Belvador.SequencingFiles;

namespace Belvador.Manifests.RnaAmplicon
{
    public enum TargetType
    {
        None,
        GeneExpression,
        Fusion,
        ExpressionControl,
        Balance5p3p,
        RnaHotspot,
        RnaExonVariant,
        RnaExonVariantWildType
    }
}
