/*
 * Turns profile spectra into centroided ones. MaxQuantCentroided walks a spectrum's intensities,
 * finds local maxima with IsLocalMaximum and follows each peak's falling side. It then replaces
 * the masses and intensities lists with one point per accepted peak. The apex mass comes from
 * GetSingleMass4MaxQuantCentroided, either a Gaussian vertex or an intensity-weighted mean, and
 * the apex intensity is a sum or a maximum; these choices read the static massMethod and
 * intensityMethod, which default to GAUSSIAN and MAX. RemoveZeroPeaks separately thins runs of
 * zero-intensity points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XtractCSharp
{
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
        /// Collapses each run of consecutive zero intensities to its last point, so one zero stays
        /// between peaks: 5,0,0,0,7 becomes 5,0,7. Masses and intensities are removed together so
        /// their indices stay paired.
        /// </summary>
        public static void RemoveZeroPeaks(ref MS spec)
        {
            int ind = 0;
            while (ind + 1 < spec.PeakNum)
            {
                while (ind + 1 < spec.PeakNum && Utils.NearlyEquals(spec.intensities[ind], 0) && Utils.NearlyEquals(spec.intensities[ind + 1], 0))
                {
                    spec.masses.RemoveAt(ind);
                    spec.intensities.RemoveAt(ind);
                }
                ind++;
            }
        }
        /// <summary>
        /// Needs index &gt;= 2 and index + 1 inside the spectrum, plus index + 2 when the flat-top
        /// checks are reached. A point lower than either neighbour never qualifies, and a strict
        /// peak always does. One point of a two-point flat top qualifies if it beats the point two
        /// steps away on the other side, so in 1,3,5,5,2 both 5s count.
        /// </summary>
        static bool IsLocalMaximum(int index, MS spec)
        {
            if (index < 2)
                return false;
            if (spec.intensities[index] < spec.intensities[index - 1] || spec.intensities[index] < spec.intensities[index + 1])
                return false;
            if (spec.intensities[index] > spec.intensities[index - 1] && spec.intensities[index] > spec.intensities[index + 1])
                return true;
            if (spec.intensities[index] > spec.intensities[index - 1] && spec.intensities[index] > spec.intensities[index + 2])
                return true;
            if (spec.intensities[index] > spec.intensities[index - 2] && spec.intensities[index] > spec.intensities[index + 1])
                return true;
            return false;
        }

        static double GetSingleMass4MaxQuantCentroided(int[] indexes, MS spec)
        {
            // With three points in Gaussian mode, fits a parabola through (mass, ln intensity) and
            // returns its vertex. For example, masses 100,101,102 with intensities e,e^2,e give
            // -202 / -2 = 101. Intensities must be positive for the logarithm.
            if (indexes.Length >= 3 && massMethod != MASSMETHODTYPE.WEIGHTEDMEAN)
            {
                return 0.5 * ((Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[1]])) * (spec.masses[indexes[2]] * spec.masses[indexes[2]] - spec.masses[indexes[0]] * spec.masses[indexes[0]]) -
                        (Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[2]])) * (spec.masses[indexes[1]] * spec.masses[indexes[1]] - spec.masses[indexes[0]] * spec.masses[indexes[0]])) /
                        ((Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[1]])) * (spec.masses[indexes[2]] - spec.masses[indexes[0]]) -
                        (Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[2]])) * (spec.masses[indexes[1]] - spec.masses[indexes[0]]));
            }
            else
            {
                // Otherwise returns the intensity-weighted mean: masses 100 and 101 with
                // intensities 1 and 3 give 403/4 = 100.75.
                double sumMs = 0.0, sumCount = 0.0;
                foreach (int ind in indexes)
                {
                    sumMs += (spec.intensities[ind] * spec.masses[ind]);
                    sumCount += spec.intensities[ind];
                }
                return sumMs / sumCount;
            }
        }

        public static void MaxQuantCentroided(ref TandemMS spec)
        {
            MS ms = spec;
            MaxQuantCentroided(ref ms);
        }

        public static void MaxQuantCentroided(ref MS spec)
        {
            // Leaves fewer than six points untouched, since a peak only starts at least five
            // points before the end.
            if (spec.PeakNum < 6)
                return;

            List<double> massesLst = new List<double>();
            List<float> intensitiesLst = new List<float>();
            // ind only moves forward: after a nonzero start it jumps to newInd and the loop then
            // adds one, so the last five points never start a peak.
            for (int ind = 0; ind + 5 < spec.PeakNum; ind++)
            {
                if (!Utils.NearlyEquals(spec.intensities[ind], 0))
                {
                    #region sufficient conditions for centroided

                    int initLocMaxInd = ind, left = ind, right = -1;
                    // IsLocalMaximum rejects indexes below 2, so a start at 0 or 1 begins its
                    // search three points later.
                    if (ind < 2)
                        initLocMaxInd = ind + 3;
                    while (!IsLocalMaximum(initLocMaxInd, spec) && initLocMaxInd + 3 < spec.PeakNum)
                        initLocMaxInd++;

                    right = initLocMaxInd;
                    // Descends the falling side while the next intensity is no higher and nonzero.
                    while (right + 1 < spec.PeakNum && (spec.intensities[right] >= spec.intensities[right + 1] && !Utils.NearlyEquals(spec.intensities[right + 1], 0)))
                        right++;

                    // Resumes after the zero that ends the peak; if the peak ended by rising
                    // again, newInd is right - 1, so the next scan starts at right.
                    int newInd = ((right + 1 < spec.PeakNum && Utils.NearlyEquals(spec.intensities[right + 1], 0)) ? right + 1 : right - 1);

                    // Accepts only peaks that span more than three points from the start and end
                    // on a nonzero value. Traced on 0,0,0,2,5,9,4,1,0,0: start 3, maximum 5, right
                    // 7; left and right trim to 4 and 6, giving intensity 18 (ADD) or 9 (MAX),
                    // mass from points 4 to 6, and scanning resumes at 9.
                    if (right - left > 2 && !Utils.NearlyEquals(spec.intensities[right], 0))
                    {
                        #region centroid a peak

                        if (right == initLocMaxInd)
                            left = initLocMaxInd - 1;
                        else if (left == initLocMaxInd)
                            right = initLocMaxInd + 1;
                        else
                        {
                            left++;right--;
                        }

                        float singleInt = 0.0f;
                        for (int i = left; i <= right; i++)
                        {
                            if (intensityMethod == INTENSITYMETHODTYPE.ADD)
                                singleInt += spec.intensities[i];
                            else
                                singleInt = Math.Max(spec.intensities[i], singleInt);
                        }
                        double singleMass;
                        // The mass uses the maximum and whichever neighbours lie inside the
                        // window, so only the three-point case can use the Gaussian vertex.
                        if (left == initLocMaxInd)
                            singleMass = GetSingleMass4MaxQuantCentroided(new int[] { initLocMaxInd, initLocMaxInd + 1 }, spec);
                        else if (right == initLocMaxInd)
                            singleMass = GetSingleMass4MaxQuantCentroided(new int[] { initLocMaxInd - 1, initLocMaxInd }, spec);
                        else
                            singleMass = GetSingleMass4MaxQuantCentroided(new int[] { initLocMaxInd - 1, initLocMaxInd, initLocMaxInd + 1 }, spec);

                        intensitiesLst.Add(singleInt);
                        massesLst.Add(singleMass);

                        #endregion
                    }
                    ind = newInd;

                    #endregion
                }
            }
            // Drops every point not in an accepted peak, leaving one point per peak in scan order.
            spec.masses = massesLst;
            spec.intensities = intensitiesLst;
        }
    }
}
