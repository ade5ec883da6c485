/*
 * Holds one spectrum: its peaks as two parallel lists of masses and intensities, plus scan
 * metadata such as cycle, window, experiment and scan numbers, polarity, retention time and
 * injection time. Clone gives an independent copy, while ToTandemMS builds a TandemMS over the
 * same lists.
 */
using System.Collections.Generic;

namespace Xtract {
    public class MS {
        public int cycle = -1;
        public int windowID = -1;
        public int expID = -1;
        public bool is_centroid;
        public bool polarity = true;
        public double retentionTime;
        public int scanNo = -1;
        public double ionInjectionTime;
        public string extraInfo = "";
        public InstrumentType instrumentType = InstrumentType.NONE;
        public SpectrumType spectrumType = SpectrumType.NONE;
        /// <summary>
        /// Entry i of masses pairs with entry i of intensities, and PeakNum counts only masses, so
        /// the two lists are expected to stay the same length.
        /// </summary>
        public List<double> masses, intensities;

        public MS() {
            masses = new List<double>();
            intensities = new List<double>();
        }

        public int PeakNum { get => masses.Count; }

        /// <summary>
        /// Copies every field and builds new lists, so adding or removing peaks on the copy leaves
        /// this object unchanged.
        /// </summary>
        public MS Clone() {
            return new MS() {
                cycle = cycle,
                windowID = windowID,
                expID = expID,
                scanNo = scanNo,
                is_centroid = is_centroid,
                polarity = polarity,
                retentionTime = retentionTime,
                ionInjectionTime = ionInjectionTime,
                extraInfo = extraInfo,
                instrumentType = instrumentType,
                spectrumType = spectrumType,
                masses = new List<double>(masses),
                intensities = new List<double>(intensities),
            };
        }

        /// <summary>
        /// Unlike Clone, this assigns the existing masses and intensities lists rather than new
        /// ones.
        /// </summary>
        public TandemMS ToTandemMS() {
            return new TandemMS() {
                cycle = cycle,
                windowID = windowID,
                expID = expID,
                scanNo = scanNo,
                is_centroid = is_centroid,
                polarity = polarity,
                retentionTime = retentionTime,
                ionInjectionTime = ionInjectionTime,
                extraInfo = extraInfo,
                instrumentType = instrumentType,
                spectrumType = spectrumType,
                masses = masses,
                intensities = intensities,
            };
        }
    }
}
