/*
 * Collects extra VCF header lines, some for one file and some for every registered file, then
 * rewrites each registered file in place. A file is processed only if it is a key in
 * _fileAddedHeaderLines. Lines meant for all files are never applied to a file that was not
 * registered. ReheaderFiles merges each file's header through a VcfWriter and has TabixWrapper
 * write the new file into a temp folder. It then moves that file over the original. The queued
 * lines stay in the object after reheadering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.ClassicBioinfoTools.Tabix;
using Belvador.Framework.DataTypes;
using Belvador.SequencingFiles;
using Belvador.SequencingFiles.Vcf;

namespace Belvador.ClassicBioinfoTools
{
    public class VcfReheaderUtility
    {
        private readonly TabixWrapper _tabixWrapper;
        /// <summary>
        /// Maps each registered file to its own extra header lines; the keys decide which files
        /// ReheaderFiles touches.
        /// </summary>
        private readonly Dictionary<IFileLocation, List<string>> _fileAddedHeaderLines = new Dictionary<IFileLocation, List<string>>();
        private readonly List<string> _headerLinesForAll;
        
        public VcfReheaderUtility(TabixWrapper tabixWrapper)
        {
            _tabixWrapper = tabixWrapper;
            _headerLinesForAll = new List<string>();
        }

        public void AddFile(IFileLocation vcf)
        {
            try
            {
                // A second registration of the same key makes Dictionary.Add throw
                // ArgumentException, which is logged to the console and rethrown.
                _fileAddedHeaderLines.Add(vcf, new List<string>());
            }
            catch (ArgumentException)
            {
                Console.WriteLine("File has already been added to VcfReheaderUtility");
                throw;
            }
        }

        /// <summary>
        /// Adds "##" when the line lacks it: "INFO=&lt;ID=X&gt;" becomes "##INFO=&lt;ID=X&gt;", and
        /// "#CHROM" becomes "###CHROM".
        /// </summary>
        private static void AddHeaderLineToList(string headerline, List<string> list)
        {
            if (headerline.StartsWith("##"))
            {
                list.Add(headerline);
                return;
            }
            list.Add("##" + headerline);
        }

        public void AddHeaderLineToAllFiles(string headerline)
        {
            // Lines for which IsNullOrEmpty holds are dropped without error.
            if (headerline.IsNullOrEmpty()) return;
            AddHeaderLineToList(headerline, _headerLinesForAll);
        }

        public void AddHeaderLineToFile(IFileLocation vcf, string headerline)
        {
            // The file is registered before the empty check, so an empty line still makes the file
            // be reheadered.
            if (!_fileAddedHeaderLines.ContainsKey(vcf))
            {
                _fileAddedHeaderLines.Add(vcf, new List<string>());
            }

            if (headerline.IsNullOrEmpty()) return;
            AddHeaderLineToList(headerline, _fileAddedHeaderLines[vcf]);
        }

        public void AddHeaderLinesToFile(IFileLocation vcf, List<string> headerLines)
        {
            // These lines are stored as given, without the "##" prefix or the empty check used by
            // the single-line methods.
            if (_fileAddedHeaderLines.ContainsKey(vcf))
            {
                _fileAddedHeaderLines[vcf].AddRange(headerLines);
            }
            else
            {
                // The caller's list object itself is stored, so later changes to it show up when
                // reheadering.
                _fileAddedHeaderLines.Add(vcf, headerLines);
            }
        }

        public bool HasAdditionalHeaderLines()
        {
            return _headerLinesForAll.Count > 0 ||
                _fileAddedHeaderLines.Values.Any(headerlines => headerlines.Count > 0);
        }

        [Obsolete("Pass temp folder")]
        public void ReheaderFiles()
        {
            // Each call uses a new random folder under the system temp path.
            var tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDir);
            // Each call uses a fresh random folder, which is deleted with its contents afterwards,
            // also when reheadering throws.
            try
            {
                ReheaderFiles(new DirectoryLocation(tempDir));
            }
            finally
            {
                Directory.Delete(tempDir, true);
            }
        }

        public void ReheaderFiles(IDirectoryLocation tempFolder)
        {
            foreach (var pair in _fileAddedHeaderLines)
            {
                var vcfFile = pair.Key;
                var headerLines = pair.Value;

                // The writer's dummy.txt target is only a vehicle. The header lines it gathers are
                // used, and the same name is reused for every file. File-specific lines are added
                // before the lines for all files.
                using (var writer = new VcfWriter(tempFolder.GetFileLocation("dummy.txt").FullName, new VcfReader(vcfFile.FullName, true, false)))
                {
                    foreach (var item in headerLines)
                    {
                        writer.AddHeaderLine(item, AddHeader.Yes);
                    }
                    foreach (var item in _headerLinesForAll)
                    {
                        writer.AddHeaderLine(item, AddHeader.Yes);
                    }
                    // The reheadered copy is written into the temp folder and then moved over the
                    // original file. It has no index, and the original's index no longer fits it,
                    // so that index is deleted.
                    new Vcf(vcfFile).TabixIndex.Delete();
                    // The Vcf overload writes the reheadered copy into tempFolder under the
                    // original file name, and that copy is then moved onto the original path.
                    _tabixWrapper.ReheaderVcf(new Vcf(vcfFile), writer.ReadOnlyHeaderLines, tempFolder)
                        .Move(vcfFile, (inFile, outFile) => inFile.MoveTo(outFile));
                }
            }
        }
    }
}
