/*
 * Predicts sample sex ploidy for enrichment data by comparing read density on targeted chrY bases
 * with read density on targeted autosome bases. At construction the manifest regions are merged
 * per chromosome into non-overlapping lists, and all later work reads those lists.
 * EstimatePloidyFromBam calls GetCoverageByChromsome. That method creates one
 * ChromosomeCoverageInfo per genome contig and runs a CoverageTask in parallel for each targeted
 * contig. Each task scans its contig in a coordinate-sorted, indexed BAM and fills only its own
 * coverage object. The estimator then sums sampled reads and target sizes and sets PredictedPloidy
 * from their ratio.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.Framework.Logging;
using Belvador.Manifests.NexteraManifest;
using Belvador.SequencingFiles;

namespace Ralnedex.SecondaryAnalysis.VariantCalling
{
    public class EnrichmentPloidyEstimator: IPloidyEstimator
    {
        readonly private ILogger _logger;
        /// <summary>
        /// Keyed by the manifest's chromosome names; a contig is scanned, and its targets counted,
        /// only when its genome name matches a key here exactly.
        /// </summary>
        private readonly Dictionary<string, List<NexteraManifest.ManifestRegion>> _manifestRegionsByChrom;
        /// <summary>
        /// Threshold on the chrY-to-autosome ratio of on-target reads per targeted base; above it
        /// the sample is called male.
        /// </summary>
        const double _ratioCutoff = 0.05; 

        public EnrichmentPloidyEstimator(ILogger logger, NexteraManifest manifest)
        {
            _logger = logger;
            // Merging happens once here, so every coverage task reads the same sorted,
            // non-overlapping region lists.
            _manifestRegionsByChrom = GetNonOverlappingManifestRegionsByChromosome(manifest);
        }

        ///<summary>
        /// Estimate sample Ploidy from BAM file
        ///</summary>
        ///<param name="workingDirectory"> Directory to store per-chromosome coverage info file.</param>
        ///<param name="bamPath"> BAM file path</param>
        ///<param name="info"> Sample Ploidy Info</param>
        ///<param name="genome"> Genome</param>
        ///<param name="parIntervals">PAR intervals</param>
        public void EstimatePloidyFromBam(IDirectoryLocation workingDirectory, string bamPath,
             SamplePloidyInfo info, GenomeMetadata genome, Dictionary<string, List<Interval>> parIntervals)
        {
            var coveragesByChromosome = GetCoverageByChromsome(workingDirectory, bamPath, genome);

            // extract chrY and autosome on-target reads
            double onTargetChrY = 0;
            double onTargetAutos = 0;
            double totalTargetChrY = 0;
            double totalTargetAutos = 0;
            foreach (string chrom in coveragesByChromosome.Keys)
            {
                // Contigs without targets contribute zero reads and zero target size.
                long sampledReads = coveragesByChromosome[chrom].SampledReads;
                // Regions are inclusive at both ends, so a region 101..200 adds 100 bases.
                long targetSize = _manifestRegionsByChrom.ContainsKey(chrom)?(
                    _manifestRegionsByChrom[chrom].Select(r => (r.End - r.Start + 1)).Sum()) : 0;
                
                // Names match case-insensitively with or without the chr prefix; X and
                // mitochondrial contigs are left out, and every other contig name counts toward
                // the autosome totals.
                string lowerChrom = chrom.ToLowerInvariant();
                if(lowerChrom == "y" || lowerChrom == "chry")
                {
                    onTargetChrY += sampledReads;
                    totalTargetChrY += targetSize;
                    continue;
                }
                if(lowerChrom == "x" || lowerChrom == "chrx" || lowerChrom == "m" || lowerChrom == "chrm")
                    continue;
                            
                onTargetAutos += sampledReads;
                totalTargetAutos += targetSize;
            }

            // Without a chrY target or any autosome reads the ratio cannot be formed, so
            // PredictedPloidy is left as it was; the message is a warning only when no ploidy was
            // supplied.
            if(totalTargetChrY == 0 || onTargetAutos == 0)
            {
                string msg = "";
                if(totalTargetChrY == 0)
                    msg += "chrY is not targeted. ";
                if(onTargetAutos == 0)
                    msg += "No on-target reads found on autosomes. ";
                msg = msg.Trim();
                if(info.IsPloidyProvided)
                {  
                    _logger.Info(msg);
                    return; 
                }
                _logger.Warn("No ploidy correction will be performed. " + msg);
                return;
            }
            // Example: 200 chrY reads over 10,000 bp give 0.02, and 1,000,000 autosome reads over
            // 5,000,000 bp give 0.2, so the ratio is 0.1, above 0.05, and the sample is called
            // male.
            if(onTargetChrY * totalTargetAutos / onTargetAutos / totalTargetChrY > _ratioCutoff)
            {
                info.PredictedPloidy = SexPloidyInfo.NormalMale;
                return;
            }
            info.PredictedPloidy = SexPloidyInfo.NormalFemale;
        }

        public Dictionary<string, ChromosomeCoverageInfo> GetCoverageByChromsome(IDirectoryLocation workingDirectory,
        string bamPath, GenomeMetadata genome)
        {   
            // Tasks jump straight to their contig, which needs the index file at the full BAM path
            // plus ".bai".
            string bamIndexPath = bamPath + ".bai";
            if(!File.Exists(bamIndexPath))
                throw new RalnedexException(String.Format("BAM index {0} does not exists!", bamIndexPath));
            
            //Calculating depth stats chrom by chrom in parallel.
            Dictionary<string, ChromosomeCoverageInfo> coveragesByChromosome = 
                new Dictionary<string, ChromosomeCoverageInfo>();
            // Each task gets the coverage object of its own contig, so parallel tasks never write
            // to the same object; the method returns only after every task has run, with at most
            // one per processor at a time.
            List<CoverageTask> coverageTasks = new List<CoverageTask>();
            foreach (GenomeMetadata.SequenceMetadata seq in genome.Contigs()) 
            {
                // Every contig gets an entry, so untargeted contigs appear in the result with the
                // values of a fresh ChromosomeCoverageInfo.
                coveragesByChromosome[seq.Name] = new ChromosomeCoverageInfo();
                //Skipping chromomosomes without any targeted region.
                if(_manifestRegionsByChrom.ContainsKey(seq.Name))
                    coverageTasks.Add(new CoverageTask(seq.Name, bamPath, 
                     _manifestRegionsByChrom[seq.Name], coveragesByChromosome[seq.Name]));
            }
            //throttle threads
            Parallel.ForEach(coverageTasks, new ParallelOptions()
            { 
                MaxDegreeOfParallelism = Environment.ProcessorCount
            }, (task) => { task.Run(); });
            return coveragesByChromosome;
        }

        /// <summary>
        /// Scans one contig with its own reader and fills the given coverage object with read
        /// counts and depth over that contig's merged targets.
        /// </summary>
        class CoverageTask
        {   
            readonly string _chrom;
            readonly string _bamPath;
            readonly List<NexteraManifest.ManifestRegion> _regions;
            ChromosomeCoverageInfo _coverageInfo;
            /// <summary>
            /// Reads below this mapping quality are counted neither as aligned nor as sampled.
            /// </summary>
            const int _minMapQ = 50;

            public CoverageTask(string chrom, string bamPath, 
            List<NexteraManifest.ManifestRegion> regions, ChromosomeCoverageInfo coverageInfo)
            {
                _chrom = chrom;
                _bamPath = bamPath;
                _regions = regions;
                _coverageInfo = coverageInfo;
            }

            public void Run()
            {   
                using(var bamReader = new BamReader(_bamPath))
                {
                    int refIndex = -1;
                    refIndex = bamReader.GetReferenceIndex(_chrom);
                    if(refIndex == -1)
                        throw new RalnedexException($"Unable to retrieve the reference sequence index for {_chrom}.");
                    // A false jump means no read is aligned to this contig, and the coverage
                    // object keeps its initial values.
                    bool jumpedToChr = bamReader.Jump(refIndex, 0);
                    if(!jumpedToChr)
                        //No read found aligned to chr
                        return;
                    // regionIndex only moves forward because reads arrive sorted by position, so
                    // each read is checked against targets from the last one reached onward.
                    int regionIndex = 0;
                    double totalWeightedAln = 0;
                    int lastPosition = 0;
                    var alignment = new BamAlignment();
                    while(bamReader.GetNextAlignment(ref alignment, false))
                    {   
                        // In a sorted file, the first read of another contig marks the end of this
                        // one.
                        if(alignment.RefID != refIndex)
                            //Done with this chromosome because of reference sorting 
                            break;
                        if(alignment.Position < lastPosition)
                            throw new RalnedexException("Alignments are not in coordinate-sorted order.");
                        lastPosition = alignment.Position;
                        if(!alignment.IsMainAlignment())
                            continue; //Ignoring secondary alignments, supplementary alignments
                        // TotalReads counts every primary record seen before the mapping and
                        // quality filters below.
                        _coverageInfo.TotalReads++;
                        if(!alignment.IsMapped())
                            continue;
                        if(alignment.IsPaired() && !alignment.IsMateMapped())
                            continue;
                        // Failed-QC reads, duplicates and reads under the minimum mapping quality
                        // are dropped, as are paired reads whose mate is unmapped.
                        if(alignment.IsFailedQC() || alignment.IsDuplicate() || alignment.MapQuality < _minMapQ)
                            continue;
                        
                        _coverageInfo.AlignedReads++;                         
                        bool isOnTarget = Overlap(alignment, ref regionIndex);
                        // Once a read lies past the last target, no later read can overlap one, so
                        // the scan stops; this read has already been counted as aligned.
                        if(regionIndex >= _regions.Count)
                            break; //Done with this chrom, since the target list(regions) is now exhausted
                        if(isOnTarget)
                        {
                            // Only CIGAR M operations add bases: reads of 100M and 60M10I30M add
                            // 100 and 90.
                            _coverageInfo.SampledReads++;
                            //Calculate read depth from CIGAR
                             foreach(CigarOp op in alignment.CigarData)
                                if (op.Type == 'M')
                                    totalWeightedAln += (int)op.Length;
                        }
                    }
                    // Summing the merged regions means overlapping manifest targets are not
                    // counted twice.
                    double targetLength = _regions.Select(r => (r.End - r.Start + 1)).Sum(); 
                   
                    //Post-loop updation of global data structure
                    _coverageInfo.MeanAlignmentLength = (float)(totalWeightedAln / _coverageInfo.SampledReads);
                    // Example: 190 M bases over 2 sampled reads give a mean length of 95, and over
                    // a 1,000 bp target a depth of 0.19.
                    _coverageInfo.MeanDepth = (float)(totalWeightedAln / targetLength);
                    _coverageInfo.MedianDepth = (float)(totalWeightedAln / targetLength);
                }
            }

            //Returns true if alignment overlaps with a chromosome target
            bool Overlap(BamAlignment alignment, ref int regionIndex)
            {
                // Converts the 0-based BAM position to a 1-based inclusive span that matches
                // region coordinates: a read at position 99 with a 50-base reference span covers
                // 100..149.
                int eventStart = alignment.Position + 1;
                long eventEnd = alignment.Position + alignment.CigarData.GetReferenceSpan();
                while(regionIndex < _regions.Count)
                {   
                    // Targets that end before the read starts are skipped for good. The first
                    // target ending at or after the read start decides the result: the read
                    // overlaps it unless the read ends before it starts, so target 120..300
                    // overlaps read 100..149.
                    if(eventStart <= _regions[regionIndex].End)
                    {
                        if(eventEnd < _regions[regionIndex].Start)
                            return false;
                        return true;
                    }
                    regionIndex++;
                }
                // Here regionIndex equals the region count, which Run treats as the end of
                // targets.
                return false;
            }

            /// <summary>
            /// Sets every counter and statistic of the coverage object back to zero.
            /// </summary>
            void InitializeCoverageInfo()
            {
                _coverageInfo.AlignedReads = 0;
                _coverageInfo.MeanAlignmentLength = 0;
                _coverageInfo.MeanDepth = 0;
                _coverageInfo.MedianDepth = 0;
                _coverageInfo.SampledReads = 0;
                _coverageInfo.TotalReads = 0;
            }
        }

        /// <summary>
        /// Builds a new dictionary whose lists are the merged forms of the manifest's
        /// per-chromosome lists.
        /// </summary>
        Dictionary<string, List<NexteraManifest.ManifestRegion>> GetNonOverlappingManifestRegionsByChromosome(NexteraManifest manifest)
        {
            Dictionary<string, List<NexteraManifest.ManifestRegion>> nonOverlappingManifestRegionsByChrom = 
                new Dictionary<string, List<NexteraManifest.ManifestRegion>>();
            Dictionary<string, List<NexteraManifest.ManifestRegion>> regionsByChrom = manifest.GetManifestRegionsByChromosome();
            foreach(string chrom in regionsByChrom.Keys)
                nonOverlappingManifestRegionsByChrom[chrom] = MergeManifestRegions(regionsByChrom[chrom]);
            return nonOverlappingManifestRegionsByChrom;
        }

        /// <summary>
        /// Merge a list of sorted rowset regions into non-overlaping region.
        /// This method assumes that the regions are already sorted by start coordinates.
        /// </summary>
        /// <param name="regions"> Manifest Intervals/Regions</param>
        List<NexteraManifest.ManifestRegion> MergeManifestRegions(IEnumerable<NexteraManifest.ManifestRegion> regions)
        {
            var mergedRegions = new List<NexteraManifest.ManifestRegion>();
            foreach(var region in regions)
            {
                // The first region starts the list as it is.
                if(!mergedRegions.Any())
                    mergedRegions.Add(region);
                else if(mergedRegions.Last().End >= region.Start) //overalap or touch, if touch they will apear to overlap later down the pileline.
                {   
                    // The last entry is replaced by a new region built from it before End changes,
                    // so the region object from the input keeps its own End.
                    mergedRegions[mergedRegions.Count-1] = new NexteraManifest.ManifestRegion(mergedRegions.Last());
                    // Overlapping or touching regions merge: 100..200 with 150..300 gives
                    // 100..300, and 100..200 with 200..250 gives 100..250, while 201..250 would
                    // stay separate; Max keeps 100..300 when 150..200 follows.
                    mergedRegions.Last().End = Math.Max(mergedRegions.Last().End, region.End);
                }
                else
                    mergedRegions.Add(region);
            }
            return mergedRegions;
        }

    }    
}
