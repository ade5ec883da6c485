/*
 * Spectrum helpers for mass matching: ppm-to-absolute tolerances, peak lookup by m/z, charge and
 * isotope m/z conversions, a weighted mean, and a deisotoping pass. The lookup methods
 * binary-search spec.masses, which must be sorted ascending. They then probe the offsets in
 * CalcParams.NEARINDS around the hit, so a match is the first one in that offset order and not
 * necessarily the closest. DeIsotope builds a new TandemMS from chains of isotope peaks, using
 * GetIsotopeMZ to predict each step and GetSingleChargeMH to convert the accepted charge.
 */
using System;
using System.Collections.Generic;
namespace Xtract
{
    public class MSUtils
    {
        /// <summary>
        /// 0代表不存在，1代表存在
        /// </summary>
        /// <param name="spec"></param>
        /// <param name="mz"></param>
        /// <returns></returns>
        public static bool IsMZIn(MS spec, double mz)
        {
            // Fixed 20 ppm window. For mz 500 it is 500*20/1e6 = 0.01, and a peak counts only if
            // strictly closer than that.
            double errorValue = CalcAbsoluteErr(mz, true, 20);
            int index = Utils.BinarySearchIterative(spec.masses, mz);
            // Only neighbours at the NEARINDS offsets from the search index are tested. Indices
            // outside 0..PeakNum-1 are skipped, so an empty spectrum returns false.
            foreach (int i in CalcParams.NEARINDS)
            {
                int curID = index + i;
                if (curID >= 0 && curID < spec.PeakNum)
                {
                    if (Math.Abs(spec.masses[curID] - mz) < errorValue)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 尽可能地去寻找该碎片离子
        /// </summary>
        /// <param name="spec"></param>
        /// <param name="mz"></param>
        /// <returns></returns>
        public static double FindIntensityByMZ(MS spec, double mz, double ppmErr = -1)
        {
            // Any negative ppmErr, including the default -1, falls back to 20 ppm.
            if (ppmErr < 0)
            {
                ppmErr = 20;
            }
            double errorValue = CalcAbsoluteErr(mz, true, ppmErr);
            int index = Utils.BinarySearchIterative(spec.masses, mz);
            foreach (int i in CalcParams.NEARINDS)
            {
                int curID = index + i;
                if (curID >= 0 && curID < spec.PeakNum)
                {
                    if (Math.Abs(spec.masses[curID] - mz) < errorValue)
                    {
                        // Returns the intensity of the first in-tolerance neighbour in NEARINDS
                        // order. A result of 0 means no peak matched.
                        return spec.intensities[curID];
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// 加权平均数
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="weights"></param>
        /// <returns></returns>
        public static double CalcWeightedAvg(List<double> arr, List<double> weights)
        {
            // weights must have at least arr.Count entries. Example: arr [1,3] with weights [1,3]
            // gives (1+9)/4 = 2.5.
            if (arr.Count == 0)
            {
                return 0;
            }
            double ratioSum = 0, nominatorSum = 0;
            for (int i = 0; i < arr.Count; i++)
            {
                ratioSum += arr[i] * weights[i];
                nominatorSum += weights[i];
            }
            // A weight sum below 1e-10, including any negative sum, yields 0 rather than a
            // division.
            if (nominatorSum < 0.0000000001)
            {
                return 0;
            }
            return ratioSum / nominatorSum;
        }

        public static double CalcMZ(double neutralMass, int charge)
        {
            // Adds one proton mass per charge and divides by the charge, so charge must be
            // nonzero.
            return (neutralMass + charge * CalcParams.ATOM_MASS_PROTON) / charge;
        }

        public static double CalcAbsoluteErr(double center, bool isppm, double errThreshold)
        {
            if (isppm)
            {
                // ppm becomes absolute relative to center: center 1000 with 10 ppm gives 0.01.
                // Otherwise errThreshold is already absolute.
                return center * errThreshold / 1000000;
            }
            else
            {
                return errThreshold;
            }
        }

        public static double GetIsotopeMZ(double mh, short isotopeID, short charge)
        {
            // Each isotope step adds ISOTOPE_MASS_C divided by charge, so at charge 2 the spacing
            // is half of that mass.
            return mh + isotopeID * CalcParams.ISOTOPE_MASS_C / charge;
        }

        public static double GetSingleChargeMH(double mh, short charge)
        {
            if (charge == 1)
            {
                return mh;
            }
            else
            {
                // Treats mh as the m/z of a charge-z ion and computes (mh - p)*z + p, where p is
                // the proton mass: removing one proton and scaling by z gives the neutral mass,
                // then one proton is added back.
                return (mh - CalcParams.ATOM_MASS_PROTON) * charge + CalcParams.ATOM_MASS_PROTON;
            }
        }

        /// <summary>
        /// 根据峰强度判断反卷积，完全错误。
        /// 需要更多的特征做判断，而是基于局部决策，而非整体决策
        /// </summary>
        /// <param name="spec"></param>
        /// <returns></returns>
        public static TandemMS DeIsotope(TandemMS spec)
        {
            // The result keeps the spectrum's other data via NewOneSimilar and receives only peaks
            // accepted below. A peak that fits no charge is left out.
            TandemMS specRet = spec.NewOneSimilar();
            // Peaks already claimed as isotopes of an earlier peak are never used as a new
            // starting peak.
            bool[] haveUsed = new bool[spec.PeakNum];
            List<ValueTuple<double, double>> mzIntensities = new List<ValueTuple<double, double>>();
            for (int i = 0; i < spec.PeakNum; i++)
            {
                if (!haveUsed[i])
                {
                    double sourceMZ = spec.masses[i];
                    // The tolerance is twice Params.ms2ErrPPM, in ppm of the starting peak.
                    double errorValue = CalcAbsoluteErr(sourceMZ, true, Params.ms2ErrPPM * 2);
                    // Charges are tried from 3 down to 1, and the first with enough support wins,
                    // so higher charges take precedence.
                    for (short charge = 3; charge > 0; charge--)
                    {//具有简单的价态决策功能
                        double sourceIntensities = spec.intensities[i];
                        short isotopeID = 1;
                        double isotopeMZ = GetIsotopeMZ(sourceMZ, isotopeID, charge);
                        List<int> usedIndex = new List<int>();
                        // Scans later peaks in ascending m/z. isotopeID counts the starting peak
                        // plus each matched peak, and the scan stops after 6 matches.
                        for (int j = i + 1; j < spec.PeakNum && isotopeID < 7; j++)
                        {
                            // Peaks below the expected window are skipped. A peak inside the
                            // window must also be less intense than the previous chain member
                            // times DEISOTOPE_2ND_INTENSE_MAX_RATIO. The first peak that is above
                            // the window or too intense ends the chain.
                            if (spec.masses[j] < isotopeMZ - errorValue)
                            {
                                continue;
                            }
                            else if (spec.masses[j] < isotopeMZ + errorValue && spec.intensities[j] < sourceIntensities * CalcParams.DEISOTOPE_2ND_INTENSE_MAX_RATIO)
                            {
                                usedIndex.Add(j);
                                isotopeID++;
                                isotopeMZ = GetIsotopeMZ(sourceMZ, isotopeID, charge);
                                sourceIntensities = spec.intensities[j];
                            }
                            else
                            {
                                break;
                            }
                        }
                        // The chain is accepted once its length reaches DEISOTOPE_MIN_SUPPORT_NUM.
                        // Only then are the matched peaks marked used, and the output gets the
                        // singly charged mass with the starting peak's intensity.
                        if (isotopeID >= CalcParams.DEISOTOPE_MIN_SUPPORT_NUM)
                        {
                            foreach (int id in usedIndex)
                            {
                                haveUsed[id] = true;
                            }
                            mzIntensities.Add(new ValueTuple<double, double>(GetSingleChargeMH(sourceMZ, charge), spec.intensities[i]));
                            break;  // skip charge searching
                        }
                    }
                }
            }
            // Tuples sort by mass, then by intensity, restoring ascending order after charge
            // conversion.
            mzIntensities.Sort();
            for (int i = 0; i < mzIntensities.Count; i++)
            {
                specRet.masses.Add(mzIntensities[i].Item1);
                specRet.intensities.Add(mzIntensities[i].Item2);
            }
            return specRet;
        }
    }
}
