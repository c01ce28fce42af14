/*
 * Plus and minus strand values for an alignment segment.
 */
namespace Belvador.Manifests.RnaAmplicon
{
    public enum Strand
    {
        Plus,
        Minus
    };
}
