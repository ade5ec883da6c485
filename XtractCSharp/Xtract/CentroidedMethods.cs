/*
 * Turns a profile spectrum into centroided peaks by rewriting the MS object's mass and intensity
 * lists. MaxQuantCentroided scans left to right and finds each local maximum with IsLocalMaximum.
 * It follows that maximum down its falling side and emits one mass from
 * GetSingleMass4MaxQuantCentroided and one intensity. RemoveZeroPeaks separately collapses runs of
 * zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xtract
{
	public class CentroidedMethods
	{
		public enum MASSMETHODTYPE { GAUSSIAN, WEIGHTEDMEAN }
		public enum INTENSITYMETHODTYPE { MAX, ADD };

		/// <summary>
		/// These are shared static settings, so changing either one affects every later call.
		/// </summary>
		public static MASSMETHODTYPE massMethod = MASSMETHODTYPE.GAUSSIAN;
		public static INTENSITYMETHODTYPE intensityMethod = INTENSITYMETHODTYPE.MAX;

		public static void RemoveZeroPeaks(ref MS spec)
		{
			// Each run of near-zero intensities shrinks to its last point, and masses are removed
			// at the same index so the lists stay aligned: [5,0,0,0,7] becomes [5,0,7].
			for (int i = 0; i + 1 < spec.PeakNum; )
			{
				while (i + 1 < spec.PeakNum && Utils.NearlyEquals(spec.intensities[i], 0) && Utils.NearlyEquals(spec.intensities[i + 1], 0))
				{
					spec.masses.RemoveAt(i);
					spec.intensities.RemoveAt(i);
				}
				++i;
			}
		}

		private static bool IsLocalMaximum(int index, MS spec)
		{
			// An index below 2 is rejected because the plateau test reads index-2. A flat top
			// counts at both of its points, so in [1,3,5,5,2] indexes 2 and 3 both return true.
			if (index < 2) return false;
			if (spec.intensities[index] < spec.intensities[index - 1] || spec.intensities[index] < spec.intensities[index + 1]) return false;
			if (spec.intensities[index] > spec.intensities[index - 1] && spec.intensities[index] > spec.intensities[index + 1]) return true;
			if (spec.intensities[index] > spec.intensities[index - 1] && spec.intensities[index] > spec.intensities[index + 2]) return true;
			if (spec.intensities[index] > spec.intensities[index - 2] && spec.intensities[index] > spec.intensities[index + 1]) return true;
			return false;
		}

		private static double GetSingleMass4MaxQuantCentroided(int[] indexes, MS spec)
		{
			// With three points this is the vertex of the parabola through (mass, ln intensity),
			// so all intensities must be positive. For example, masses 99,100,101 with intensities
			// 50,100,50 give 100. With two points, or with WEIGHTEDMEAN, it is the
			// intensity-weighted mean mass.
			if (indexes.Length >= 3 && massMethod == MASSMETHODTYPE.GAUSSIAN)
				return 0.5 * ((Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[1]])) * (spec.masses[indexes[2]] * spec.masses[indexes[2]] - spec.masses[indexes[0]] * spec.masses[indexes[0]]) - (Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[2]])) * (spec.masses[indexes[1]] * spec.masses[indexes[1]] - spec.masses[indexes[0]] * spec.masses[indexes[0]])) / ((Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[1]])) * (spec.masses[indexes[2]] - spec.masses[indexes[0]]) - (Math.Log(spec.intensities[indexes[0]]) - Math.Log(spec.intensities[indexes[2]])) * (spec.masses[indexes[1]] - spec.masses[indexes[0]]));

			else
			{
				double mxInt = 0, tlInt = 0;
				foreach (int index in indexes)
				{
					mxInt += spec.intensities[index] * spec.masses[index];
					tlInt += spec.intensities[index];
				}
				return mxInt / tlInt;
			}
		}

		public static void MaxQuantCentroided(ref MS spec)
		{
			if (spec.PeakNum < 6)
				return;
			List<double> masses = new List<double>();
			List<double> intensities = new List<double>();

			// Example: intensities [0,0,10,40,80,30,5,0,0,0] give maxIndex 4 and endi 6. Trimming
			// keeps indexes 3 to 5 and emits intensity 80 (under MAX) with a three-point mass,
			// then i jumps to 7.
			for (int i = 0; i + 5 < spec.PeakNum; ++i)
			{
				if (Utils.NearlyEquals(spec.intensities[i], 0))
					continue;
				int tmpIndex, maxIndex, starti = i, endi = starti;
				double tmpMass, tmpPeak;
				if (starti < 2) tmpIndex = starti + 3; else tmpIndex = starti;
				for (; !IsLocalMaximum(tmpIndex, spec) && tmpIndex + 3 < spec.PeakNum; tmpIndex++) ;
				maxIndex = tmpIndex; endi = tmpIndex;
				for (; endi + 1 < spec.PeakNum; endi++)
				{
					if (spec.intensities[endi] < spec.intensities[endi + 1] || Utils.NearlyEquals(spec.intensities[endi + 1], 0)) break;
				}
				// The next peak starts at the valley point endi (reached after the loop's ++i), or
				// past a zero that ended the descent.
				int startI = (endi + 1 < spec.PeakNum && Utils.NearlyEquals(spec.intensities[endi + 1], 0)) ? endi + 1 : endi - 1;
				// Peaks spanning fewer than four points are dropped. Otherwise one point is
				// trimmed from each side, or, when the maximum sits at an edge, the peak becomes
				// the maximum plus its one inner neighbour.
				if (endi - starti > 2 && !Utils.NearlyEquals(spec.intensities[endi], 0))
				{
					if (endi == maxIndex) starti = maxIndex - 1;
					else if (starti == maxIndex) endi = maxIndex + 1;
					else
					{
						starti++;
						endi--;
					}
					tmpPeak = 0; int j = starti;
					for (; j <= endi; j++)
					{
						if (intensityMethod == INTENSITYMETHODTYPE.ADD) tmpPeak = tmpPeak + spec.intensities[j];
						else tmpPeak = Math.Max(spec.intensities[j], tmpPeak);
					}
					tmpMass = 0.0;
					if (starti == maxIndex) tmpMass = GetSingleMass4MaxQuantCentroided(new int[] { maxIndex, maxIndex + 1 }, spec);
					else if (endi == maxIndex) tmpMass = GetSingleMass4MaxQuantCentroided(new int[] { maxIndex - 1, maxIndex }, spec);
					else tmpMass = GetSingleMass4MaxQuantCentroided(new int[] { maxIndex - 1, maxIndex, maxIndex + 1 }, spec);
					intensities.Add(tmpPeak); masses.Add(tmpMass);
				}
				i = startI;
			}
			// The lists are replaced wholesale, so points outside any emitted peak are discarded.
			spec.masses = masses;
			spec.intensities = intensities;
		}
	}
}
