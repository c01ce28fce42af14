/*
 * Round-trips a ReadPairProperties through Serialize and Deserialize, checking that GenomeNumber 3
 * survives, and that Deserialize returns null for a file of plain text; the finally block removes
 * the temp folder even when an assertion fails.
 */
#pragma warning disable CS0612
using System.IO;
using Belvador.Framework.Common_Statistics;
using Xunit;

namespace Belvador.Tests
{
    public class ReadPairPropertiesTests
    {
        [Fact]
        public void SerializeThenDeserialize_RoundTripsAndRefusesNonXml()
        {
            var dir = Directory.CreateTempSubdirectory("pairinfo").FullName;
            try
            {
                var file = Path.Combine(dir, ReadPairProperties.SummaryPairedEndFile);
                new ReadPairProperties { GenomeNumber = 3 }.Serialize(file);
                Assert.Equal(3, ReadPairProperties.Deserialize(file).GenomeNumber);

                // Overwrites the serialized file in place.
                File.WriteAllText(file, "not xml");
                Assert.Null(ReadPairProperties.Deserialize(file));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
