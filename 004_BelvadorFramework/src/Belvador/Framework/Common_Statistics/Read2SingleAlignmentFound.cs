using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Belvador.Framework.Common_Statistics
{
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [DebuggerStepThroughAttribute()]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.Obsolete]
    public class Read2SingleAlignmentFound
    {

        private BothAlignButNoFeasiblePair[] _bothAlignButNoFeasiblePairField;
        private Read2SingleAlignmentFoundSingletonRead2[] singletonRead2Field;
        private string _uniquePairedAlignmentField;
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string UniquePairedAlignment
        {
            get
            {
                return this._uniquePairedAlignmentField;
            }
            set
            {
                this._uniquePairedAlignmentField = value;
            }
        }

        [XmlElementAttribute("SingletonRead2", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Read2SingleAlignmentFoundSingletonRead2[] SingletonRead2
        {
            get
            {
                return this.singletonRead2Field;
            }
            set
            {
                this.singletonRead2Field = value;
            }
        }

        [XmlElementAttribute("BothAlignButNoFeasiblePair")]
        public BothAlignButNoFeasiblePair[] BothAlignButNoFeasiblePair
        {
            get
            {
                return this._bothAlignButNoFeasiblePairField;
            }
            set
            {
                this._bothAlignButNoFeasiblePairField = value;
            }
        }
    }
}
