/*
 * Turns a profile spectrum, held as parallel mass and intensity lists in an MS object, into a
 * centroided peak list. MaxQuantCentroided scans from left to right and uses IsLocalMaximum to
 * find each apex. It then walks down the right flank, trims the peak to a few points, and asks
 * GetSingleMass4MaxQuantCentroided for the peak mass; at the end it replaces both lists of the
 * spectrum. The static massMethod and intensityMethod fields are global settings read on every
 * call, so they must be set before centroiding; if left unset they default to GAUSSIAN and MAX.
 * RemoveZeroPeaks is a separate in-place pass that shortens runs of zero intensity.
 */
namespace Xtract
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class CentroidedMethods
    {
        public enum INTENSITYMETHODTYPE
        {
            MAX,
            ADD
        }

        public enum MASSMETHODTYPE
        {
            GAUSSIAN,
            WEIGHTEDMEAN
        }

        public static MASSMETHODTYPE massMethod;

        public static INTENSITYMETHODTYPE intensityMethod;

        /// <summary>
        /// Remove the continuous 0s of a given Spectra to save the storage space.
        /// </summary>
        /// <param name="spec">A Spectra.</param>
        public static void RemoveZeroPeaks(ref MS spec)
        {
            // Each run of consecutive zeros collapses to its last zero, so intensities [5,0,0,0,7]
            // become [5,0,7]. The index i does not advance inside the while, so repeated removals
            // at i keep masses and intensities aligned.
            for (int i = 0; i + 1 < spec.masses.Count; i++)
            {
                while (i + 1 < spec.masses.Count && Utils.NearlyEquals(spec.intensities[i], 0) && Utils.NearlyEquals(spec.intensities[i + 1], 0))
                {
                    spec.masses.RemoveAt(i);
                    spec.intensities.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Judge whether a given index of a Spectra is a local maximum.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="spec">The Spectra.</param>
        /// <returns></returns>
        private static bool IsLocalMaximum(int index, MS spec)
        {
            // Indexes 0 and 1 are rejected because one of the plateau checks below looks two
            // places to the left.
            if (index < 2)
            {
                return false;
            }

            if (spec.intensities[index] < spec.intensities[index - 1] || spec.intensities[index] < spec.intensities[index + 1])
            {
                return false;
            }

            if (spec.intensities[index] > spec.intensities[index - 1] && spec.intensities[index] > spec.intensities[index + 1])
            {
                return true;
            }

            // When the apex ties with one neighbour, the tie is broken by comparing with the point
            // two places away on the other side. For example, [1,3,5,5,2] gives true at both 5s
            // (indexes 2 and 3), and the caller stops at the first.
            if (spec.intensities[index] > spec.intensities[index - 1] && spec.intensities[index] > spec.intensities[index + 2])
            {
                return true;
            }

            if (spec.intensities[index] > spec.intensities[index - 2] && spec.intensities[index] > spec.intensities[index + 1])
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calculate the centroided mass of a Spectra at given indexes.
        /// </summary>
        /// <param name="indexes">The indexes.</param>
        /// <param name="spec">The Spectra to be calculated.</param>
        /// <returns>The centroided mass of the Spectra at the given indexes.</returns>
        private static double GetSingleMass4MaxQuantCentroided(int[] indexes, MS spec)
        {
            // Two-point peaks, or the WEIGHTEDMEAN setting, use the intensity-weighted mean of the
            // masses. For example, masses 100.0 and 100.1 with intensities 1 and 3 give (100.0 +
            // 300.3) / 4 = 100.075.
            if (indexes.Length < 3 || massMethod == MASSMETHODTYPE.WEIGHTEDMEAN)
            {
                double totalMass = 0.0;
                double totalInten = 0.0;
                foreach (int i in indexes)
                {
                    totalMass += spec.intensities[i] * spec.masses[i];
                    totalInten += spec.intensities[i];
                }

                return totalMass / totalInten;
            }

            // Otherwise a parabola is fitted through the first three points as (mass, ln
            // intensity) and its vertex is returned, which is the centre of a Gaussian through
            // them. For example, masses 99.9, 100.0 and 100.1 with intensities 1, 2 and 1 give
            // exactly 100.0. The logarithms need positive intensities.
            return 0.5 *
                   ((Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[1]])) *
                    (spec.masses[indexes[2]] * spec.masses[indexes[2]] -
                     spec.masses[indexes[0]] * spec.masses[indexes[0]]) -
                    (Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[2]])) *
                    (spec.masses[indexes[1]] * spec.masses[indexes[1]] -
                     spec.masses[indexes[0]] * spec.masses[indexes[0]])) /
                   ((Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[1]])) *
                    (spec.masses[indexes[2]] - spec.masses[indexes[0]]) -
                    (Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[2]])) *
                    (spec.masses[indexes[1]] - spec.masses[indexes[0]]));
        }

        /// <summary>
        /// Make a MS centroided by MaxQuant
        /// </summary>
        /// <param name="spec">The Spectra.</param>
        public static void MaxQuantCentroided(MS spec)
        {
            // Spectra with fewer than six points are returned untouched, even when they are
            // profile data.
            if (spec.masses.Count < 6)
            {
                return;
            }

            List<double> masses = new List<double>();
            List<double> intensities = new List<double>();

            // A peak search starts only while at least five more points follow cnt. The body also
            // reassigns cnt so that scanning resumes after each peak.
            for (int cnt = 0; cnt + 5 < spec.masses.Count; cnt++)
            {
                if (Utils.NearlyEquals(spec.intensities[cnt], 0))
                {
                    continue;
                }

                // start keeps the first non-zero point of the rising flank. The apex search begins
                // no earlier than index 2 because IsLocalMaximum rejects smaller indexes.
                int start = cnt;
                if (cnt < 2)
                {
                    cnt = 2;
                }

                // Advances to the first local maximum, giving up once fewer than four points
                // remain.
                while (!IsLocalMaximum(cnt, spec) && cnt + 3 < spec.masses.Count)
                {
                    cnt++;
                }

                int stop = cnt;
                // Walks down the right flank while intensities do not rise and the next point is
                // non-zero. stop therefore lands on the last point before a rise or a zero.
                while (stop + 1 < spec.masses.Count &&
                       (spec.intensities[stop] >= spec.intensities[stop + 1] &&
                        !Utils.NearlyEquals(spec.intensities[stop + 1], 0.0)))
                {
                    stop++;
                }

                // If a zero follows the flank, scanning resumes past it. Otherwise nextCnt plus
                // the loop's increment resumes at stop itself, so a valley point can begin the
                // next peak.
                int nextCnt = (stop + 1 < spec.masses.Count && Utils.NearlyEquals(spec.intensities[stop + 1], 0.0))
                                  ? stop + 1
                                  : stop - 1;

                // Peaks covering three or fewer points from start to stop are discarded without
                // output.
                if (stop - start <= 2 || Utils.NearlyEquals(spec.intensities[stop], 0.0))
                {
                    cnt = nextCnt;
                    continue;
                }

                // The range is narrowed: apex and left neighbour when no descent was found, apex
                // and right neighbour when the apex is the first point, and otherwise one point
                // dropped from each end. For example, intensities [0,1,4,9,4,1,0] give start 1,
                // apex 3 and stop 5, which is narrowed to 2..4.
                if (stop == cnt)
                {
                    start = cnt - 1;
                }
                else if (start == cnt)
                {
                    stop = cnt + 1;
                }
                else
                {
                    start++;
                    stop--;
                }

                // Intensity is the sum (ADD) or the maximum (MAX) over the narrowed range. In the
                // example above this gives 17 or 9, and the mass comes from points 2, 3 and 4.
                double inten = 0.0;
                for (int i = start; i <= stop; i++)
                {
                    if (intensityMethod == INTENSITYMETHODTYPE.ADD)
                    {
                        inten = inten + spec.intensities[i];
                    }
                    else
                    {
                        inten = Math.Max(spec.intensities[i], inten);
                    }
                }

                double mass = 0.0;
                if (start == cnt)
                {
                    mass = GetSingleMass4MaxQuantCentroided(new[] { cnt, cnt + 1 }, spec);
                }
                else if (stop == cnt)
                {
                    mass = GetSingleMass4MaxQuantCentroided(new[] { cnt - 1, cnt }, spec);
                }
                else
                {
                    mass = GetSingleMass4MaxQuantCentroided(new[] { cnt - 1, cnt, cnt + 1 }, spec);
                }

                intensities.Add(inten);
                masses.Add(mass);

                cnt = nextCnt;
            }

            // The old lists are replaced by new ones, so a spectrum in which no peak is accepted
            // ends up empty.
            spec.masses = masses;
            spec.intensities = intensities;
        }
    }
}
