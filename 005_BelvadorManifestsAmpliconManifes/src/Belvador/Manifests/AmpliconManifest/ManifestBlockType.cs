/*
 * Defines five block kinds; None is first, so it is the default value.
 */
namespace Belvador.Manifests.AmpliconManifest
{
    internal enum ManifestBlockType
    {
        None,
        Header,
        Probes,
        Targets,
        Intervals
    }
}
