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
    public class SingletonRead1
    {

        private string _alignmentOkField;
        private string _alignmentPoorField;
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string AlignmentOK
        {
            get
            {
                return this._alignmentOkField;
            }
            set
            {
                this._alignmentOkField = value;
            }
        }

        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string AlignmentPoor
        {
            get
            {
                return this._alignmentPoorField;
            }
            set
            {
                this._alignmentPoorField = value;
            }
        }
    }
}
