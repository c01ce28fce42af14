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
    public class Read2NM
    {

        private string _noMatchToEitherField;
        private SingletonRead1[] singletonRead1Field;
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string NoMatchToEither
        {
            get
            {
                return this._noMatchToEitherField;
            }
            set
            {
                this._noMatchToEitherField = value;
            }
        }

        [XmlElementAttribute("SingletonRead1")]
        public SingletonRead1[] SingletonRead1
        {
            get
            {
                return this.singletonRead1Field;
            }
            set
            {
                this.singletonRead1Field = value;
            }
        }
    }
}
