using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Belvador.Framework.Common_Statistics
{
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [DebuggerStepThroughAttribute()]
    [XmlTypeAttribute(AnonymousType = true)]
    [System.Obsolete]
    public class ReadPairLength
    {
    }
}
