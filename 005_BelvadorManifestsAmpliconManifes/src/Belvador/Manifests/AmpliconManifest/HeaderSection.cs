/*
 * Protobuf contract carrying the Manifest and BuildID strings as fields 1 and 2.
 */
using ProtoBuf;

namespace Belvador.Manifests.AmpliconManifest
{
    [ProtoContract]
    public class HeaderSection
    {
        public HeaderSection()
        {
        }

        [ProtoMember(1)]
        public string Manifest;
        [ProtoMember(2)]
        public string BuildID;
    }
}
