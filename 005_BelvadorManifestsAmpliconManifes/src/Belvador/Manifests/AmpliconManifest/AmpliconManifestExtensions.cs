/*
 * Writes a manifest's targets as tab-separated BED lines of chromosome, start, end and name. A
 * caller-supplied sort can reorder the targets and a predicate can drop some of them. The obsolete
 * path-based overload always writes the full probe-to-probe span. The newer overload writes
 * through an IFileLocation and, when includeProbeRegion is false, narrows each line to the inner
 * target region using TargetStartPosition and TargetEndPosition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralnedex.Common;
using Ralnedex.Common.FileSystem;
using Belvador.SequencingFiles;

namespace Belvador.Manifests.AmpliconManifest
{
    public static class AmpliconManifestExtensions
    {
        [Obsolete("Use WriteTargetsBedFile(this AmpliconManifest, IFileLocation, bool, Func, Func) instead")]
        public static void WriteTargetsBedFile(this AmpliconManifest manifest, string bedPath, Func<ProbeSetTarget, bool> excludeOffTarget = null, Func<IEnumerable<ProbeSetTarget>, IEnumerable<ProbeSetTarget>> sortTargets = null)
        {
            using (var stream = new FileStream(bedPath, FileMode.Create, FileAccess.Write)) // Override existing bedPath. It is an intermediate file.
            {
                using (var w = new StreamWriter(stream))
                {
                    // The sort runs over every target before the exclusion predicate is applied,
                    // so excluded targets still reach the sort delegate.
                    var targetsToWrite = sortTargets != null ? sortTargets(manifest.Targets) : manifest.Targets;
                    foreach (ProbeSetTarget target in targetsToWrite)
                    {
                        if (excludeOffTarget == null || !excludeOffTarget(target))
                        {
                            // Only the start shifts: BED ends are exclusive, so a 1-based
                            // inclusive end carries over unchanged. For example, manifest start
                            // 100 and end 150 are written as 99 and 150.
                            w.WriteLine(String.Format("{0}\t{1}\t", target.Chromosome, target.StartPosition - 1) // convert 1-based manifest start to 0-based BED start
                                + string.Format("{0}\t{1}", target.EndPosition, target.Name));
                        }
                    }
                }
            }
        }

        public static void WriteTargetsBedFile(this AmpliconManifest manifest,
            IFileLocation outputBedPath,
            bool includeProbeRegion,
            Func<ProbeSetTarget, bool> excludeTargets = null,
            Func<IEnumerable<ProbeSetTarget>, IEnumerable<ProbeSetTarget>> sortTargets = null)
        {
            // The sort delegate is called before the output location is opened for writing.
            var targetsToWrite = sortTargets != null ? sortTargets(manifest.Targets) : manifest.Targets;

            using (var outputBedWriter = outputBedPath.CreateText())
            {
                foreach (var target in targetsToWrite)
                {
                    // A null predicate keeps every target.
                    if (excludeTargets == null || !excludeTargets(target))
                    {
                        // convert 1-based manifest start to 0-based BED start
                        var bedStart = includeProbeRegion
                            ? target.StartPosition - 1
                            : target.TargetStartPosition() - 1;
                        // The end needs no conversion for the same reason as in the older
                        // overload: a BED exclusive end equals the 1-based inclusive end.
                        var bedEnd = includeProbeRegion
                            ? target.EndPosition
                            : target.TargetEndPosition();
                        outputBedWriter.WriteLine($"{target.Chromosome}\t{bedStart}\t{bedEnd}\t{target.Name}");
                    }
                }
            }
        }
    }
}
