/*
 * Describes a tandem spectrum, adding precursor, charge-range and activation fields to the
 * inherited scan fields. NewOneSimilar and Clone both copy the same set of scalar fields into a
 * new instance. They differ only in the peak lists: NewOneSimilar leaves them empty, while Clone
 * copies them.
 */
using System.Collections.Generic;

namespace Xtract
{
    public class TandemMS : MS
    {
        /// <summary>
        /// Gives a new instance that keeps this scan's metadata but has fresh, empty masses and
        /// intensities lists, so peaks added to it never reach this instance's lists.
        /// </summary>
        public TandemMS NewOneSimilar()
        {
            return new TandemMS()
            {
                scanNo = this.scanNo,
                retentionTime = this.retentionTime,
                ionInjectionTime = this.ionInjectionTime,
                polarity = this.polarity,
                activationType = this.activationType,
                instrumentType = this.instrumentType,
                spectrumType = this.spectrumType,
                is_centroid = this.is_centroid,
                cycle = this.cycle,
                windowID = this.windowID,
                expID = this.expID,
                lowerCharge = this.lowerCharge,
                upperCharge = this.upperCharge,
                precursorScan = this.precursorScan,
                masterScan = this.masterScan,
                activationCenter = this.activationCenter,
                monoIsotopicMz = this.monoIsotopicMz,
                extraInfo = this.extraInfo,
                masses = new List<double>(),
                intensities = new List<double>(),
            };
        }

        /// <summary>
        /// Builds new lists from this instance's masses and intensities, so adding, removing or
        /// changing a value in the clone leaves the source's lists as they were; a source with 3
        /// peaks yields a clone holding the same 3 values.
        /// </summary>
        public TandemMS Clone()
        {
            return new TandemMS()
            {
                scanNo = this.scanNo,
                retentionTime = this.retentionTime,
                ionInjectionTime = this.ionInjectionTime,
                polarity = this.polarity,
                activationType = this.activationType,
                instrumentType = this.instrumentType,
                spectrumType = this.spectrumType,
                is_centroid = this.is_centroid,
                cycle = this.cycle,
                windowID = this.windowID,
                expID = this.expID,
                lowerCharge = this.lowerCharge,
                upperCharge = this.upperCharge,
                precursorScan = this.precursorScan,
                masterScan = this.masterScan,
                activationCenter = this.activationCenter,
                monoIsotopicMz = this.monoIsotopicMz,
                extraInfo = this.extraInfo,
                masses = new List<double>(this.masses),
                intensities = new List<double>(this.intensities),
            };
        }


        // ms2
        public int precursorScan = -1;
        /// <summary>
        /// Starts at -1 like precursorScan, and both are carried over unchanged by NewOneSimilar
        /// and Clone.
        /// </summary>
        public int masterScan = -1;
        public int lowerCharge = 0;
        public int upperCharge = 0;
        public ActivationType activationType = ActivationType.NONE;
        public double activationCenter = 0;
        public double monoIsotopicMz = 0;
        public double nce = 0;  // normalized collision energy

    }
}
