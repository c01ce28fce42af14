using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml.Serialization;
using System.IO;

namespace Belvador.Framework.Common_Statistics
{
    [GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [DebuggerStepThroughAttribute()]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.Obsolete]
    public class ReadPairProperties
    {
        public static string SummaryPairedEndFile = "PairInfo.xml";
        public ReadPairLength Length;
        public int GenomeNumber { get; set; }
        public ReadPairInsertSize InsertSize = new ReadPairInsertSize();
        public ReadPairControlParametersUsed ControlParametersUsed;

        public ReadPairOrientation Orientation = new ReadPairOrientation();
        public ReadPairPairs Pairs = new ReadPairPairs();
        public ReadsNode Reads = new ReadsNode();

        public void Serialize(string saveFileName)
        {
            var serializer = new XmlSerializer(typeof(ReadPairProperties));

            using (FileStream saveFile = new FileStream(saveFileName, FileMode.Create))
            {
                serializer.Serialize(saveFile, this);
            }
        }

        public static ReadPairProperties Deserialize(string inputFile)
        {
            FileStream file = null;
            try
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ReadPairProperties));
                file = new System.IO.FileStream(inputFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                object result = serializer.Deserialize(file);
                return result as ReadPairProperties;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (file != null) file.Dispose();
            }
        }
    }
}
