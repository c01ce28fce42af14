/*
 * Extension overloads let callers reheader, index or add header lines for one file or a plain list
 * of files, without building sample sets themselves. Each input is wrapped in a SampleSet under a
 * placeholder SampleInfo, the batch method on ITabixWrapper is called, and the single result is
 * read back from the set. The AddHeadersToVcf and AddOrReplaceHeadersInVcf pairs share one path.
 * VcfWriter merges the new lines into the file's existing header in memory. The merged header list
 * is then passed to ReheaderVcf, so the header is replaced in one tabix run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.DataTypes;
using Belvador.Framework.Logging;
using Belvador.Framework.Utilities;
using Belvador.Framework.WorkManagement;
using Belvador.Framework.WorkManagement.CommandBuilding;
using Belvador.SequencingFiles;
using Belvador.SequencingFiles.Vcf;

namespace Belvador.ClassicBioinfoTools.Tabix
{
    public static class ITabixWrapperExtensions
    {
        public static IEnumerable<IFileLocation> BuildTabixIndex(this ITabixWrapper wrapper, IEnumerable<IFileLocation> filesNeedingIndex, TabixFileType fileType)
        {
            var sampleSet = new SampleSet<IFileLocation>();
            foreach (var fileLocation in filesNeedingIndex)
            {
                // The sample id is the running count, so three files get the ids "0", "1" and "2",
                // and no two keys in the set clash.
                sampleSet.Add(new SampleInfo(sampleSet.Count.ToString(), "tmp"), fileLocation);
            }
            return wrapper.BuildTabixIndex(sampleSet, fileType).Values;
        }

        public static IFileLocation BuildTabixIndex(this ITabixWrapper wrapper, IFileLocation fileNeedingIndex, TabixFileType fileType)
        {
            var sampleSet = new SampleSet<IFileLocation>();
            sampleSet.Add(new SampleInfo("tmp", "tmp"), fileNeedingIndex);
            // In TabixWrapper, the work for a missing file returns null instead of an index
            // location, so callers get no guarantee that an index file exists.
            return wrapper.BuildTabixIndex(sampleSet, fileType).Values.First();
        }

        [Obsolete("Provide temp directory")]
        public static IFileLocation ReheaderVcf(this ITabixWrapper wrapper, IFileLocation fileNeedingReheader, IEnumerable<string> newHeaderLines)
        {
            var sample = new SampleInfo("tmp", "tmp");
            var filesNeedingReheader = new SampleSet<IFileLocation> {{sample, fileNeedingReheader}};
            var newLines = new SampleSet<IEnumerable<string>> {{sample, newHeaderLines}};

            // In TabixWrapper, this overload writes the output next to the input, so x.vcf.gz
            // becomes x.reheadered.vcf.gz.
            return wrapper.ReheaderVcf(filesNeedingReheader, newLines).Values.First();
        }

        public static Vcf ReheaderVcf(this ITabixWrapper wrapper, Vcf fileNeedingReheader, IEnumerable<string> newHeaderLines, IDirectoryLocation outputDirectory)
        {
            var sample = new SampleInfo("tmp", "tmp");
            var filesNeedingReheader = new SampleSet<Vcf> { { sample, fileNeedingReheader } };
            var newLines = new SampleSet<IEnumerable<string>> { { sample, newHeaderLines } };

            return wrapper.ReheaderVcfs(filesNeedingReheader, newLines, outputDirectory).Values.First();
        }

        [Obsolete("Pass output folder")]
        public static Vcf AddHeadersToVcf(this ITabixWrapper wrapper, Vcf vcf, IEnumerable<string> newHeaderLines)
        {
            // Passing true selects AddHeader.IfNotExisting, so lines already in the header are not
            // replaced.
            return AddHeadersToVcf(wrapper, vcf, newHeaderLines, true);
        }

        public static Vcf AddHeadersToVcf(this ITabixWrapper wrapper, Vcf vcf, IEnumerable<string> newHeaderLines, IDirectoryLocation outputFolder)
        {
            return AddHeadersToVcf(wrapper, vcf, newHeaderLines, outputFolder, true);
        }

        [Obsolete("Pass in outputFolder")]
        public static Vcf AddOrReplaceHeadersInVcf(this ITabixWrapper wrapper, Vcf vcf, IEnumerable<string> newAndModifiedHeaderLines)
        {
            // Passing false selects AddHeader.OverrideIfExisting, so matching header lines in the
            // file are replaced by the given ones.
            return AddHeadersToVcf(wrapper, vcf, newAndModifiedHeaderLines, false);
        }

        public static Vcf AddOrReplaceHeadersInVcf(this ITabixWrapper wrapper, Vcf vcf, IEnumerable<string> newAndModifiedHeaderLines, IDirectoryLocation outputFolder)
        {
            return AddHeadersToVcf(wrapper, vcf, newAndModifiedHeaderLines, outputFolder, false);
        }

        [Obsolete("pass output folder")]
        private static Vcf AddHeadersToVcf(this ITabixWrapper wrapper, Vcf vcf, IEnumerable<string> newHeaderLines, bool failIfExistingIsDifferent)
        {
            IReadOnlyList<string> headerLinesOfVcf;
            // The writer's target is a StringWriter, so nothing is written to disk here. The
            // VcfWriter, built from the reader, is used only to hold the merged header lines.
            using (var memoryStream = new BgzipOrStreamWriter(new StringWriter()))
            using (var vcfReader = new VcfReader(vcf.VcfFile.FullName, true, false))
            using (var vcfWriter = new VcfWriter(memoryStream, vcfReader))
            {
                foreach (var newHeaderLine in newHeaderLines)
                {
                    // With failIfExistingIsDifferent set, AddHeader.IfNotExisting is used; without it,
                    // matching existing lines are overridden.
                    vcfWriter.AddHeaderLine(newHeaderLine,
                        failIfExistingIsDifferent ? AddHeader.IfNotExisting : AddHeader.OverrideIfExisting);
                }
                // The merged lines are copied out before the using block disposes the writer and
                // reader.
                headerLinesOfVcf = vcfWriter.ReadOnlyHeaderLines;
            }
            // The output goes next to the input under the .reheadered.vcf.gz name produced by
            // TabixWrapper.ReheaderVcf.
            var reheader = new Vcf(ReheaderVcf(wrapper, vcf.VcfFile, headerLinesOfVcf));
            // The reheadered file gets no index of its own, so any index file at its index
            // location is removed rather than left beside it.
            reheader.TabixIndex.Delete();
            return reheader;
        }

        private static Vcf AddHeadersToVcf(this ITabixWrapper wrapper, Vcf vcf, IEnumerable<string> newHeaderLines, IDirectoryLocation outputFolder, bool failIfExistingIsDifferent)
        {
            IReadOnlyList<string> headerLinesOfVcf;
            using (var memoryStream = new BgzipOrStreamWriter(new StringWriter()))
            using (var vcfReader = new VcfReader(vcf.VcfFile.FullName, true, false))
            using (var vcfWriter = new VcfWriter(memoryStream, vcfReader))
            {
                foreach (var newHeaderLine in newHeaderLines)
                {
                    vcfWriter.AddHeaderLine(newHeaderLine,
                        failIfExistingIsDifferent ? AddHeader.IfNotExisting : AddHeader.OverrideIfExisting);
                }
                headerLinesOfVcf = vcfWriter.ReadOnlyHeaderLines;
            }
            // Goes through the Vcf overload above to ReheaderVcfs, which writes the result into
            // outputFolder.
            return wrapper.ReheaderVcf(vcf, headerLinesOfVcf, outputFolder);
        }

        public static void BuildTabixIndex(this ITabixWrapper wrapper, BgzfFile bgzfFile, TabixFileType tabixFileType)
        {
            // The index location returned by the single-file overload is discarded.
            wrapper.BuildTabixIndex(bgzfFile.FileLocation, tabixFileType);
        }
    }
}
