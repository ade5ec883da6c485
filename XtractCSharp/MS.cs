/*
 * Holds one mass spectrum as parallel lists of peak m/z values and intensities, plus scan
 * metadata. TandemMS adds precursor, charge-range and activation details for MS2 scans. The Clone
 * methods give copies with their own peak lists, while ToTandemMS reuses the same lists and
 * NewOneSimilar starts a TandemMS with the metadata but no peaks. MSUtils finds peaks within a ppm
 * or absolute tolerance by binary search over masses, converts between m/z, charge and singly
 * charged mass, and DeIsotope collapses isotope envelopes into an ascending list of singly charged
 * masses. Search and de-isotoping need masses in ascending order, with intensities[i] belonging to
 * masses[i].
 */
using System;
using System.Collections.Generic;

namespace XtractCSharp
{
    public class MS
    {
        public int msType = -1;
        public int cycleNo = -1;
        /// <summary>
        /// Each isolation window relates to a series ID with window increasing/scanning.
        /// One series means the whole combo of isolation windows. One cycle equals to one series.
        /// </summary>
        public int seriesID = -1;
        public int expID = -1;
        public double FAIMSVoltage = -1;
        public bool is_centroid = false;
        public bool polarity = true;
        public float retentionTime = 0;
        public float ionInjectionTime = 0;
        public int scanNo = -1;
        public string extraInfo = "";
        public InstrumentType instrumentType = InstrumentType.NONE;
        public SpectrumType spectrumType = SpectrumType.NONE;

        public int masterScan = -1;

        /// <summary>
        /// masses and intensities are parallel: index i in each is one peak, so any code that adds
        /// or removes a peak must change both lists.
        /// </summary>
        public List<double> masses = null;
        public List<float> intensities = null;
        public MS()
        {
            masses = new List<double>();
            intensities = new List<float>();
        }
        /// <summary>
        /// Counts masses only, so it matches the number of intensities only while the two lists
        /// stay parallel.
        /// </summary>
        public int PeakNum
        {
            get
            {
                return masses.Count;
            }
        }

        /// <summary>
        /// The returned spectrum gets new lists filled from these, so changing its peaks leaves
        /// this spectrum untouched.
        /// </summary>
        public MS Clone()
        {
            MS m = new MS();
            m.cycleNo = cycleNo;
            m.seriesID = seriesID;
            m.expID = expID;
            m.scanNo = scanNo;
            m.is_centroid = is_centroid;
            m.polarity = polarity;
            m.retentionTime = retentionTime;
            m.ionInjectionTime = ionInjectionTime;
            m.extraInfo = extraInfo;
            m.instrumentType = instrumentType;
            m.spectrumType = spectrumType;
            m.masses = new List<double>(masses);
            m.intensities = new List<float>(intensities);
            return m;
        }

        /// <summary>
        /// The result takes the very same masses and intensities lists, not copies, so adding or
        /// changing peaks on either spectrum shows in the other; TandemMS-only fields keep their
        /// defaults.
        /// </summary>
        public TandemMS ToTandemMS()
        {
            TandemMS m = new TandemMS();
            m.cycleNo = cycleNo;
            m.seriesID = seriesID;
            m.expID = expID;
            m.scanNo = scanNo;
            m.is_centroid = is_centroid;
            m.polarity = polarity;
            m.retentionTime = retentionTime;
            m.ionInjectionTime = ionInjectionTime;
            m.extraInfo = extraInfo;
            m.instrumentType = instrumentType;
            m.spectrumType = spectrumType;
            m.masses = masses;
            m.intensities = intensities;
            return m;

        }

    }

    public class TandemMS : MS
    {
        /// <summary>
        /// scanNo for MS2
        /// scanNo-1 for precursor MS1
        /// </summary>
        public int precursorScan = -1;

        public int lowerCharge = 0;
        public int upperCharge = 0;

        public double activationCenter;
        public double activationWindow;

        public double monoIsotopicMz = 0;


        public string nce = "";
        public ActivationType activationType = ActivationType.NONE;

        /// <summary>
        /// Serves as an empty template: the result gets the precursor, charge-range and activation
        /// fields but fresh empty peak lists, so peaks can be added without touching the source.
        /// </summary>
        public TandemMS NewOneSimilar()
        {
            TandemMS m = new TandemMS();
            m.masses = new List<double>();
            m.intensities = new List<float>();
            m.cycleNo = cycleNo;
            m.expID = expID;
            m.lowerCharge = lowerCharge;
            m.upperCharge = upperCharge;
            m.precursorScan = precursorScan;
            m.masterScan = masterScan;
            m.activationCenter = activationCenter;
            m.monoIsotopicMz = monoIsotopicMz;
            m.activationType = activationType;
            m.scanNo = scanNo;
            m.is_centroid = is_centroid;
            m.polarity = polarity;
            m.retentionTime = retentionTime;
            m.ionInjectionTime = ionInjectionTime;
            m.extraInfo = extraInfo;
            m.instrumentType = instrumentType;
            m.spectrumType = spectrumType;
            return m;
        }
        /// <summary>
        /// Hides MS.Clone with new, so which version runs depends on the static type of the
        /// reference: called through an MS variable, the base method runs and returns a plain MS.
        /// </summary>
        public new TandemMS Clone()
        {
            TandemMS m = new TandemMS();
            m.masses = new List<double>(masses);
            m.intensities = new List<float>(intensities);
            m.cycleNo = cycleNo;
            m.seriesID = seriesID;
            m.expID = expID;
            m.lowerCharge = lowerCharge;
            m.upperCharge = upperCharge;
            m.precursorScan = precursorScan;
            m.masterScan = masterScan;
            m.activationCenter = activationCenter;
            m.monoIsotopicMz = monoIsotopicMz;
            m.activationType = activationType;
            m.scanNo = scanNo;
            m.is_centroid = is_centroid;
            m.polarity = polarity;
            m.retentionTime = retentionTime;
            m.ionInjectionTime = ionInjectionTime;
            m.extraInfo = extraInfo;
            m.instrumentType = instrumentType;
            m.spectrumType = spectrumType;
            return m;
        }
    }


    public class MSUtils
    {
        /// <summary>
        /// BinarySearchIterative returns either the index of an exact match or the insertion point,
        /// and the nearest peak can lie just below that point. So the peaks at each offset in
        /// CalcParams.NEARINDS around the index are checked, skipping offsets outside the list. A
        /// peak counts only when its distance is strictly below the tolerance.
        /// </summary>
        public static bool IsMZIn(MS spec, double mz, bool isPPMMode, double errThreshold)
        {
            double errorAbs = CalcAbsoluteErr(mz, isPPMMode, errThreshold);
            int index = Utils.BinarySearchIterative<double>(spec.masses, mz);
            foreach (int ind in CalcParams.NEARINDS)
            {
                int rind = index + ind;
                if (rind >= 0 && rind < spec.PeakNum)
                {
                    if (Math.Abs(spec.masses[rind] - mz) < errorAbs)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the same neighbour search as IsMZIn and returns the intensity at the first offset,
        /// in NEARINDS order, that matches. A result of 0 means no peak lies within tolerance,
        /// which includes an empty spectrum.
        /// </summary>
        public static float FindIntensityByMZ(MS spec, double mz, bool isPPMMode, double errThreshold)
        {
            double errorAbs = CalcAbsoluteErr(mz, isPPMMode, errThreshold);
            int index = Utils.BinarySearchIterative<double>(spec.masses, mz);
            foreach (int ind in CalcParams.NEARINDS)
            {
                int rind = index + ind;
                if (rind >= 0 && rind < spec.PeakNum)
                {
                    if (Math.Abs(spec.masses[rind] - mz) < errorAbs)
                        return spec.intensities[rind];
                }
            }
            return (float)0;
        }

        /// <summary>
        /// weights must have at least as many entries as arr. Example: arr [1, 3] with weights [1,
        /// 3] gives (1 + 9) / 4 = 2.5. Empty input, or a weight sum below 1e-10 (including a
        /// negative sum), returns 0 instead of dividing.
        /// </summary>
        public static double CalcWeightedAvg(List<double> arr, List<double> weights)
        {
            if (arr.Count == 0) return 0;
            double sum = 0, weightSum = 0;
            for (int i = 0; i < arr.Count; i++)
            {
                sum += arr[i] * weights[i];
                weightSum += weights[i];
            }
            if (weightSum < 1e-10) return 0;
            return sum / weightSum;
        }

        /// <summary>
        /// Adds one proton mass per charge to the neutral mass and divides by the charge; a charge
        /// of 0 divides by zero and yields infinity or NaN.
        /// </summary>
        public static double CalcMZ(double neutralMass, int charge)
        {
            return (neutralMass + charge * CalcParams.ATOM_MASS_PROTON) / charge;
        }

        /// <summary>
        /// In ppm mode the tolerance scales with the centre: 10 ppm at m/z 1000 gives 1000 * 10 /
        /// 1000000 = 0.01. Otherwise errThreshold is returned unchanged as an absolute width.
        /// </summary>
        public static double CalcAbsoluteErr(double center, bool isppm, double errThreshold)
        {
            if (isppm)
                return center * errThreshold / 1000000;
            else return errThreshold;
        }

        /// <summary>
        /// Isotope peaks of one envelope lie ISOTOPE_MASS_C / charge apart, so isotope 2 at charge
        /// 2 sits one full ISOTOPE_MASS_C above mh.
        /// </summary>
        public static double GetIsotopeMZ(double mh, short isotopeID, short charge)
        {
            return mh + isotopeID * CalcParams.ISOTOPE_MASS_C / charge;
        }

        /// <summary>
        /// (mh - proton) * charge is the neutral mass of an ion seen at m/z mh with that charge;
        /// adding one proton gives its singly charged mass. The charge-1 shortcut returns what the
        /// formula would give anyway.
        /// </summary>
        public static double GetSingleChargeMH(double mh, short charge)
        {
            if (charge == 1) return mh;
            return (mh - CalcParams.ATOM_MASS_PROTON) * charge + CalcParams.ATOM_MASS_PROTON;
        }

        //de-isotope
        public static TandemMS DeIsotope(TandemMS spec)
        {
            // Starts from the input's metadata with no peaks; only the singly charged peaks found
            // below are added.
            TandemMS newSpec = spec.NewOneSimilar();
            // Marks peaks already taken as later isotopes of an earlier peak, so they never start
            // an envelope of their own; the starting peak itself is never marked.
            bool[] deisotoped = new Boolean[spec.PeakNum];
            List<Tuple<double, float>> charges = new List<Tuple<double, float>>();
            for (int i = 0; i < spec.PeakNum; i++)
            {
                if (!deisotoped[i])
                {
                    double mz1 = spec.masses[i];
                    // The match window is twice the configured MS2 tolerance, computed once from
                    // the starting peak's m/z and reused for every isotope in its chain.
                    double err = MSUtils.CalcAbsoluteErr(mz1, Params.is_ms2tol_ppm, Params.ms2tol * 2);

                    // Charges are tried from 3 down to 1; the first charge whose chain reaches
                    // DEISOTOPE_MIN_SUPPORT_NUM peaks wins, and the lower charges are not tried.
                    for (short charge = 3; charge > 0; charge--)
                    {
                        double intensity1 = spec.intensities[i];
                        short num = 1;
                        var mz2 = GetIsotopeMZ(mz1, num, charge);
                        var nearInds = new List<int>();
                        // The chain follows ascending masses. Peaks below the next expected
                        // isotope are skipped. A peak inside the window that is weaker than the
                        // previous chain peak times DEISOTOPE_2ND_INTENSE_MAX_RATIO extends the
                        // chain, and any other peak ends it. num counts the starting peak, so at
                        // most six isotopes are added.
                        for (int j = i + 1; j < spec.PeakNum && num < 7; j++)
                        {
                            if (spec.masses[j] < mz2 - err) continue; // skip low peaks
                            if (spec.masses[j] < mz2 + err && spec.intensities[j] < intensity1 * CalcParams.DEISOTOPE_2ND_INTENSE_MAX_RATIO)
                            {
                                nearInds.Add(j);
                                num++;
                                mz2 = GetIsotopeMZ(mz1, num, charge);
                                // Each further isotope is compared with the intensity of the one
                                // before it, not with the starting peak.
                                intensity1 = spec.intensities[j];
                            }
                            else break;
                        }

                        // Example: at charge 2, peaks at mz1, mz1 + C/2 and mz1 + C (C being
                        // ISOTOPE_MASS_C) that meet the intensity rule leave num at 3. If that
                        // reaches the minimum, both followers are marked and mz1 is stored as a
                        // singly charged mass with the first peak's intensity. A starting peak for
                        // which no charge reaches the minimum is left out of the result.
                        if (num >= CalcParams.DEISOTOPE_MIN_SUPPORT_NUM)
                        {
                            foreach (int j in nearInds) deisotoped[j] = true;
                            charges.Add(new Tuple<double, float>(GetSingleChargeMH(mz1, charge), spec.intensities[i]));
                            break;
                        }
                    }
                }
            }

            // Tuples sort by mass and then by intensity, so the new spectrum's masses come out
            // ascending, as the binary searches above require.
            charges.Sort();
            for (int i = 0; i < charges.Count; i++)
            {
                newSpec.masses.Add(charges[i].Item1);
                newSpec.intensities.Add(charges[i].Item2);
            }
            return newSpec;
        }
    }
}
