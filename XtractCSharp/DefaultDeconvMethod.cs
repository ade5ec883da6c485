/*
 * Splits overlapping DIA isolation windows into smaller non-overlapping pieces and redistributes
 * each cycle's MS2 peaks among them. The constructor sorts the original windows by center, cuts
 * overlapping neighbours into up to three pieces and keeps the interior pieces as new window
 * series. It also records which original windows cover each piece, and the reverse.
 * DeconvEntireCycle uses these maps to share each original peak among the pieces, weighted by how
 * strongly the same m/z shows up in the other covering windows in nearby cycles, then centroids
 * the results. IsRawExpInfoNeedDeconv is a static check for whether any splitting is needed.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace XtractCSharp
{
    class DefaultDeconvMethod
    {
        /// <summary>
        /// Holds the original layout in its original order; indices into its windowSeries are the
        /// old series IDs used throughout.
        /// </summary>
        RawExpInfo oldExpInfo;
        RawExpInfo newExpInfo;
        /// <summary>
        /// Lists, for each new series, the old series IDs whose windows overlap it by more than the
        /// allowed overlap.
        /// </summary>
        List<List<int>> new2oldCooccur;
        /// <summary>
        /// Lists, for each old series ID, the new series it overlaps; it is sized to the number of
        /// original windows.
        /// </summary>
        List<List<int>> old2newCooccur;
        /// <summary>
        /// Gives, for each new series, the one old series whose spectrum serves as the template for
        /// the new spectrum through NewOneSimilar.
        /// </summary>
        List<int> new2oldParentSeriesID;
        Params pars;
        public DefaultDeconvMethod(Params _pars, RawExpInfo rawExpInfo)
        {
            pars = _pars;
            Utils.MyInfo("Using DefaultDeconvMethod");
            // Sorting by center lets each window be compared only with the last piece produced.
            List<IsolationWindowInfo> oldWinInfos = rawExpInfo.windowSeries.OrderBy(winInfo => winInfo.center).ToList();
            oldExpInfo = rawExpInfo;
            newExpInfo = new RawExpInfo()
            {
                startRT = rawExpInfo.startRT,
                endRT = rawExpInfo.endRT,
                nce = rawExpInfo.nce,
                windowSeries = new List<IsolationWindowInfo>()
            };
            List<SmallInterval> newWinInfos = new List<SmallInterval>();
            foreach (IsolationWindowInfo winInfo in oldWinInfos)
            {
                SmallInterval newSmallInterval = new SmallInterval(winInfo.center, winInfo.width / 2);
                // Measures overlap against the most recent piece only; the first window has
                // nothing to compare with.
                double overlap = newWinInfos.Count > 0 ? newWinInfos[newWinInfos.Count - 1].GetOverlap(newSmallInterval) : 0;
                bool needMerge = false;
                if (overlap > pars.deconv_allowed_window_overlap)
                {
                    SmallInterval oldSmallInterval = newWinInfos[newWinInfos.Count - 1];
                    // The three lengths are the left-only part, the shared part and the right-only
                    // part of the two intervals. If any of them is longer than 1 but shorter than
                    // the allowed overlap, the pair is not split and the new window is appended
                    // whole.
                    double[] allOverlapLength = new double[] { newSmallInterval.LowerThreshold - oldSmallInterval.LowerThreshold, oldSmallInterval.UpperThreshold - newSmallInterval.LowerThreshold, newSmallInterval.UpperThreshold - oldSmallInterval.UpperThreshold };
                    needMerge = true;
                    foreach (double overlapLength in allOverlapLength)
                    {
                        if (overlapLength > 1 && overlapLength < pars.deconv_allowed_window_overlap)
                        {
                            needMerge = false;
                        }
                    }
                }
                if (needMerge)
                {
                    // Replaces the last piece with up to three pieces: left-only, shared and
                    // right-only. Each is kept only if longer than the allowed overlap and is
                    // stored as a center plus half-width. For example, 400-425 followed by
                    // 412.5-437.5 with allowance 1 gives 400-412.5, 412.5-425 and 425-437.5, and
                    // the right-only piece is what the next window is compared with.
                    SmallInterval firstSmallInterval = newWinInfos[newWinInfos.Count - 1];
                    newWinInfos.RemoveAt(newWinInfos.Count - 1);
                    double lower = firstSmallInterval.LowerThreshold;
                    double upper = newSmallInterval.LowerThreshold;
                    if (upper - lower > pars.deconv_allowed_window_overlap)
                    {
                        newWinInfos.Add(new SmallInterval((lower + upper) / 2, upper - (lower + upper) / 2));
                    }
                    lower = newSmallInterval.LowerThreshold;
                    upper = firstSmallInterval.UpperThreshold;
                    if (upper - lower > pars.deconv_allowed_window_overlap)
                    {
                        newWinInfos.Add(new SmallInterval((lower + upper) / 2, upper - (lower + upper) / 2));
                    }
                    lower = firstSmallInterval.UpperThreshold;
                    upper = newSmallInterval.UpperThreshold;
                    if (upper - lower > pars.deconv_allowed_window_overlap)
                    {
                        newWinInfos.Add(new SmallInterval((lower + upper) / 2, upper - (lower + upper) / 2));
                    }
                }
                else
                {
                    newWinInfos.Add(newSmallInterval);
                }
            }
            new2oldCooccur = new List<List<int>>();
            old2newCooccur = new List<List<int>>();
            foreach (IsolationWindowInfo _ in oldWinInfos)
            {
                old2newCooccur.Add(new List<int>());
            }
            List<Tuple<int, int>> deconv_segs = new List<Tuple<int, int>>();
            List<List<int>> pidLists = new List<List<int>>() { new List<int>() };
            // Skips the first and last pieces, so only interior pieces become new series;
            // pidLists[0] is a placeholder that keeps pidLists indexed by piece. In the example
            // above only 412.5-425 survives, covered by both originals.
            for (int iter = 1; iter + 1 < newWinInfos.Count; iter++)
            {
                pidLists.Add(new List<int>());
                SmallInterval tmpSmallInterval = newWinInfos[iter];
                {
                    for (int jj = 0; jj < oldExpInfo.windowSeries.Count; jj++)
                    {
                        SmallInterval span = new SmallInterval(oldExpInfo.windowSeries[jj].center, oldExpInfo.windowSeries[jj].width / 2);
                        if (span.GetOverlap(tmpSmallInterval) > pars.deconv_allowed_window_overlap)
                        {
                            pidLists[iter].Add(jj);
                        }
                    }
                }
                int pidSize = pidLists[iter].Count;
                // Picks one covering window as parent, rotating through the list by piece index;
                // the list must be non-empty for the modulo.
                int parentPid = pidLists[iter][(iter - 1) % pidSize];
                deconv_segs.Add(new Tuple<int, int>(parentPid, iter));
            }
            // Tuples compare by parent first and then by piece index, so new series IDs group
            // pieces by their parent window.
            deconv_segs.Sort();
            new2oldParentSeriesID = Enumerable.ToList(new int[deconv_segs.Count]);
            for (int seg_idx = 0; seg_idx < deconv_segs.Count; seg_idx++)
            {
                new2oldCooccur.Add(new List<int>());
                int seg_id = deconv_segs[seg_idx].Item2;
                SmallInterval headSmallInterval = newWinInfos[seg_id];
                new2oldParentSeriesID[seg_idx] = deconv_segs[seg_idx].Item1;
                // Width is twice the stored half-width, and every new window takes its default
                // charge from the first original window.
                newExpInfo.windowSeries.Add(new IsolationWindowInfo()
                {
                    center = headSmallInterval.center,
                    width = headSmallInterval.errThreshold * 2,
                    defaultCharge = oldExpInfo.windowSeries[0].defaultCharge
                });
                // Fills both co-occurrence maps in one pass, so each is the inverse of the other.
                foreach (int overlap in pidLists[seg_id])
                {
                    new2oldCooccur[seg_idx].Add(overlap);
                    old2newCooccur[overlap].Add(seg_idx);
                }
            }
        }
        public RawExpInfo GetNewExpInfo()
        {
            return newExpInfo;
        }
        /// <summary>
        /// Returns true as soon as any adjacent pair, sorted by center, overlaps by more than the
        /// allowance. For example, 400-425 and 412.5-437.5 with allowance 1 give 412.5 + 1 &lt;
        /// 425. It only logs when no such overlap is found.
        /// </summary>
        public static bool IsRawExpInfoNeedDeconv(double deconv_allowed_window_overlap, RawExpInfo rawExpInfo)
        {
            List<IsolationWindowInfo> winInfos = rawExpInfo.windowSeries.OrderBy(winInfo => winInfo.center).ToList();
            for (int i = 1; i < winInfos.Count; i++)
            {
                if ((winInfos[i].center - winInfos[i].width / 2 + deconv_allowed_window_overlap) < (winInfos[i - 1].center + winInfos[i - 1].width / 2))
                {
                    return true;
                }
            }
            Utils.MyInfo("Do not need to use deconv method.");
            return false;
        }
        public List<MS> DeconvEntireCycle(MSStore4DIA msStore4DIA, int cycle)
        {
            // Cycle 0 and below yield nothing, and so does a cycle with no MS2 in old series 0.
            if (cycle <= 0)
            {
                return new List<MS>();
            }
            if (msStore4DIA.GetMS2BySeriesID(cycle, 0) == null)
            {
                return new List<MS>();
            }
            List<TandemMS> deconvList = new List<TandemMS>();
            // Builds one output spectrum per new series, from its parent's spectrum in this cycle
            // when one exists and empty otherwise, then relabels it with the new center and series
            // ID.
            for (int newID = 0; newID < newExpInfo.windowSeries.Count; newID++)
            {
                int oldID = new2oldParentSeriesID[newID];
                TandemMS newMS2 = msStore4DIA.GetMS2BySeriesID(cycle, oldID);
                TandemMS thisMS2;
                if (newMS2 == null)
                {
                    thisMS2 = new TandemMS();
                }
                else
                {
                    thisMS2 = newMS2.NewOneSimilar();
                }
                thisMS2.activationCenter = newExpInfo.windowSeries[newID].center;
                thisMS2.seriesID = newID;
                deconvList.Add(thisMS2);
            }
            for (int oldID = 0; oldID < oldExpInfo.windowSeries.Count; oldID++)
            {
                TandemMS oldMS2 = msStore4DIA.GetMS2BySeriesID(cycle, oldID);
                if (oldMS2 != null)
                {
                    // Shares each peak of each original spectrum among the new series that this
                    // original window overlaps.
                    for (int j = 0; j < oldMS2.PeakNum; j++)
                    {
                        List<int> newWinSeriesId = old2newCooccur[oldID];
                        // Has one slot per candidate new series plus one extra slot that is never
                        // written, so it adds nothing to the sum.
                        float[] newIntensities = new float[newWinSeriesId.Count + 1];
                        for (int newIdx = 0; newIdx < newWinSeriesId.Count; newIdx++)
                        {
                            int newID = newWinSeriesId[newIdx];//newID==seriesID.
                            bool allWinCount = true;
                            // collateralNewID walks new2oldCooccur, so it holds old series IDs:
                            // the other original windows that cover this new series. The new
                            // series gets weight only if every one of them shows the peak.
                            foreach (var collateralNewID in new2oldCooccur[newID])
                            {
                                if (collateralNewID != oldID)
                                {
                                    bool collateralWinCount = false;
                                    // delta runs 0, 1, -1, 2, -2, so the current cycle is searched
                                    // first and then its neighbours outward. The first spectrum
                                    // with intensity above EPS at this m/z, within the MS2
                                    // tolerance from the static Params settings, contributes that
                                    // intensity.
                                    for (int delta = 0; delta <= 2; delta = (delta <= 0 ? 1 - delta : -delta))
                                    {
                                        TandemMS collateralMS2 = msStore4DIA.GetMS2BySeriesID(cycle + delta, collateralNewID);
                                        if (collateralMS2 != null)
                                        {
                                            float collateralIntensity = MSUtils.FindIntensityByMZ(collateralMS2, oldMS2.masses[j], Params.is_ms2tol_ppm, Params.ms2tol);
                                            if (collateralIntensity > CalcParams.EPS)
                                            {
                                                collateralWinCount = true;
                                                newIntensities[newIdx] += collateralIntensity;
                                                break;
                                            }
                                        }
                                    }
                                    if (!collateralWinCount)
                                    {
                                        allWinCount = false;
                                    }
                                }
                            }
                            // Sets the weight to zero if any covering window lacks the peak in all
                            // five cycles. The peak's own window is not counted, so a new series
                            // covered only by oldID keeps zero weight.
                            if (!allWinCount)
                            {
                                newIntensities[newIdx] = 0;
                            }
                        }
                        float sum = Enumerable.Sum(newIntensities);
                        // Drops the peak when no candidate has weight. Otherwise the peak is split
                        // by share: weights 30 and 10 turn an original intensity of 100 into 75
                        // and 25. A share below deconv_peak_intensity_ratio_threshold is
                        // discarded.
                        if (!(sum < CalcParams.EPS))
                        {
                            for (int newIdx = 0; newIdx < newWinSeriesId.Count; newIdx++)
                            {
                                int newID = newWinSeriesId[newIdx];
                                float ratio = newIntensities[newIdx] / sum;
                                if (!(ratio < pars.deconv_peak_intensity_ratio_threshold))
                                {
                                    deconvList[newID].masses.Add(oldMS2.masses[j]);
                                    deconvList[newID].intensities.Add(oldMS2.intensities[j] * ratio);
                                }
                            }
                        }
                    }
                }
            }
            List<MS> res = new List<MS>();
            for (int newID = 0; newID < newExpInfo.windowSeries.Count; newID++)
            {
                // Peaks arrive grouped by original window, so each spectrum is re-sorted by m/z
                // before centroiding, which reads points in order.
                List<Tuple<double, float>> peaks = new List<Tuple<double, float>>();
                MS thisMS2 = deconvList[newID];
                for (int i = 0; i < thisMS2.PeakNum; i++)
                {
                    peaks.Add(new Tuple<double, float>(thisMS2.masses[i], thisMS2.intensities[i]));
                }
                peaks = peaks.OrderBy(peak => peak.Item1).ToList();
                for (int i = 0; i < thisMS2.PeakNum; i++)
                {
                    thisMS2.masses[i] = peaks[i].Item1;
                    thisMS2.intensities[i] = peaks[i].Item2;
                }
                CentroidedMethods.MaxQuantCentroided(ref thisMS2);
                res.Add(thisMS2);
            }
            // Appends the cycle's MS1 spectra when the store has any.
            if (msStore4DIA.GetMultiMS1ByCycle(cycle) != null)
            {
                res.AddRange(msStore4DIA.GetMultiMS1ByCycle(cycle));
            }
            // Orders by retention time with a stable sort, so ties keep new-series order before
            // MS1. Only the leading spectra with scan number zero or less are removed after
            // sorting.
            res = res.OrderBy(ms => ms.retentionTime).ToList();
            while (res.Count > 0 && res[0].scanNo <= 0) res.RemoveAt(0);
            return res;
        }

    }
}
