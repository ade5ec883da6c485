/*
 * Splits overlapping DIA isolation windows into smaller non-overlapping windows and shares each
 * cycle's MS2 peaks among them. The constructor walks the windows in center order and cuts each
 * pair that passes the overlap checks into up to three pieces. It keeps the inner pieces as new
 * windows grouped by a chosen parent old window and records which old windows cover each new one,
 * and the reverse. DeconvEntireCycle uses those maps to share every old peak among the new
 * windows, weighted by how strongly the peak shows in the other old windows covering each one. It
 * returns them with the cycle's MS1 scans in retention time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xtract {
	internal class DefaultDeconvMethod {
		/// <summary>
		/// old2newCooccur and new2oldCooccur are inverse maps between old and new window indexes,
		/// built in the constructor. new2oldParentWinID gives the old window whose spectrum seeds
		/// each new one.
		/// </summary>
		private RawExpInfo oldExpInfo, newExpInfo;
		private List<List<int>> new2oldCooccur, old2newCooccur;
		private List<int> new2oldParentWinID;
		public DefaultDeconvMethod(RawExpInfo rawExpInfo) {
			Utils.MyInfo("Using DefaultDeconvMethod");
			List<IsolationWindowInfo> oldIdx = rawExpInfo.isolationWindowInfos.OrderBy(winInfo => winInfo.center).ToList();
			oldExpInfo = rawExpInfo;
			newExpInfo = new RawExpInfo() {
				startRT = rawExpInfo.startRT,
				endRT = rawExpInfo.endRT,
				nce = rawExpInfo.nce,
				isolationWindowInfos = new List<IsolationWindowInfo>()
			};
			List<SmallInterval> Ivs = new List<SmallInterval>();
			foreach (var IwInfo in oldIdx) {
				var Iv = new SmallInterval(IwInfo.center, IwInfo.width / 2);
				double lastOverlap = Ivs.Count > 0 ? Ivs[Ivs.Count - 1].GetOverlap(Iv) : 0;
				bool isNeedDeconv = false;
				// A large overlap is split only when none of the three gaps lies strictly between
				// 1 and 10. The gaps are the lower-edge shift, the overlap span and the upper-edge
				// shift.
				if (lastOverlap > 10) {
					var lastIv = Ivs[Ivs.Count - 1];
					var diffs = new double[] { Iv.LowerThreshold - lastIv.LowerThreshold, lastIv.UpperThreshold - Iv.LowerThreshold, Iv.UpperThreshold - lastIv.UpperThreshold };
					isNeedDeconv = true;
					foreach (var diff in diffs) {
						if (diff > 1 && diff < 10) {
							isNeedDeconv = false;
						}
					}
				}
				// For windows 400–430 and 415–445 whose overlap passes the check, the gaps are 15,
				// 15 and 15. The last interval is then replaced by 400–415, 415–430 and 430–445,
				// and any piece no wider than 10 is dropped. The next window is compared with the
				// last piece.
				if (isNeedDeconv) {
					var lastIv = Ivs[Ivs.Count - 1];
					Ivs.RemoveAt(Ivs.Count - 1);
					var lft = lastIv.LowerThreshold; var rht = Iv.LowerThreshold;
					if (rht - lft > 10) {
						Ivs.Add(new SmallInterval((lft + rht) / 2, rht - (lft + rht) / 2));
					}
					lft = Iv.LowerThreshold; rht = lastIv.UpperThreshold;
					if (rht - lft > 10) {
						Ivs.Add(new SmallInterval((lft + rht) / 2, rht - (lft + rht) / 2));
					}
					lft = lastIv.UpperThreshold; rht = Iv.UpperThreshold;
					if (rht - lft > 10) {
						Ivs.Add(new SmallInterval((lft + rht) / 2, rht - (lft + rht) / 2));
					}
				} else {
					Ivs.Add(Iv);
				}
			}

			new2oldCooccur = new List<List<int>>();
			old2newCooccur = new List<List<int>>();
			foreach (var winInfo in oldIdx) {
				old2newCooccur.Add(new List<int>());
			}
			List<Tuple<int, int>> IvOrders = new List<Tuple<int, int>>();
			List<List<int>> cooccurs = new List<List<int>>();
			cooccurs.Add(new List<int>());
			// The loop skips the first and last intervals, so they never become new windows. Slot
			// 0 of cooccurs stays empty to keep its indexes aligned with Ivs.
			for (int i = 1; i + 1 < Ivs.Count; ++i) {
				cooccurs.Add(new List<int>());
				var Iv = Ivs[i];
				// j indexes the unsorted window list, and the cooccurrence maps and MS2 lookups
				// use these indexes.
				for (int j = 0; j < oldExpInfo.isolationWindowInfos.Count; ++j) {
					var oldIv = new SmallInterval(oldExpInfo.isolationWindowInfos[j].center, oldExpInfo.isolationWindowInfos[j].width / 2);
					if (oldIv.GetOverlap(Iv) > 10) {
						cooccurs[i].Add(j);
					}
				}
				var num = cooccurs[i].Count;
				// The parent rotates through the overlapping old windows: interval 3, covered by
				// old windows 2 and 5, gets (3-1)%2 = 0, so its parent is 2.
				var selected = (i - 1) % num;
				var selectCluster = cooccurs[i][selected];
				IvOrders.Add(new Tuple<int, int>(selectCluster, i));
			}
			// Sorting the pairs orders the new windows by parent index, then by interval position.
			IvOrders.Sort();
			new2oldParentWinID = new List<int>(new int[IvOrders.Count]);
			for (int i = 0; i < IvOrders.Count; ++i) {
				new2oldCooccur.Add(new List<int>());
				int selectedWinID = IvOrders[i].Item2;
				var Iv = Ivs[selectedWinID];
				new2oldParentWinID[i] = IvOrders[i].Item1;
				// Every new window takes its default charge from the first old window.
				newExpInfo.isolationWindowInfos.Add(new IsolationWindowInfo() {
					center = Iv.center,
					width = Iv.errThreshold * 2,
					defaultCharge = oldExpInfo.isolationWindowInfos[0].defaultCharge,
					overlap = 0
				});
				foreach (var oldIndex in cooccurs[selectedWinID]) {
					new2oldCooccur[i].Add(oldIndex);
					old2newCooccur[oldIndex].Add(i);
				}
			}
		}



		public RawExpInfo GetNewExpInfo() {
			return newExpInfo;
		}


		public static bool IsRawExpInfoNeedDeconv(RawExpInfo rawExpInfo) {
			List<IsolationWindowInfo> oldIdx = rawExpInfo.isolationWindowInfos.OrderBy(winInfo => winInfo.center).ToList();
			for (int i = 1; i < oldIdx.Count; ++i) {
				// True when a window's lower edge lies more than 10 below the previous window's
				// upper edge in center order.
				if (oldIdx[i].center - oldIdx[i].width / 2 + 10 < oldIdx[i - 1].center + oldIdx[i - 1].width / 2) {
					return true;
				}
			}
			Utils.MyInfo("Do not need to use deconv method.");
			return false;
		}

		public List<MS> DeconvEntireCycle(MSStore4DIA msStore4DIA, int cycle) {
			if (cycle <= 0) {
				return new List<MS>();
			}
			// Window 0 of the cycle must exist, or the cycle yields nothing.
			if (msStore4DIA.GetMS2ByWindowID(cycle, 0) == null) {
				return new List<MS>();
			}
			List<TandemMS> newMSResult = new List<TandemMS>();
			var currCycleRT = msStore4DIA.GetMS2ByWindowID(cycle, 1)?.retentionTime;
			var lastCycleRT = msStore4DIA.GetMS2ByWindowID(cycle, 0).retentionTime;
			for (int i = 0; i < newExpInfo.isolationWindowInfos.Count; ++i) {
				TandemMS parent;
				var oldParent = new2oldParentWinID[i];
				// Each new spectrum starts from its parent's MS2 through NewOneSimilar, or from an
				// empty TandemMS when the parent is missing, and then takes the new center and
				// window index.
				var oldMS2 = msStore4DIA.GetMS2ByWindowID(cycle, oldParent);
				if (oldMS2 == null) {
					parent = new TandemMS();
				} else {
					parent = oldMS2.NewOneSimilar();
				}
				parent.activationCenter = newExpInfo.isolationWindowInfos[i].center;
				parent.windowID = i;
				newMSResult.Add(parent);
			}

			for (int oldWinID = 0; oldWinID < oldExpInfo.isolationWindowInfos.Count; ++oldWinID) {
				TandemMS oldMS2 = msStore4DIA.GetMS2ByWindowID(cycle, oldWinID);
				if (oldMS2 == null) {
					continue;
				}
				for (int beginPeak = 0; beginPeak < oldMS2.PeakNum; ++beginPeak) {
					var cooccur = old2newCooccur[oldWinID];
					var cooccurPercents = new double[cooccur.Count + 1];
					for (int j = 0; j < cooccur.Count; ++j) {
						int newIdx = cooccur[j];
						bool usableIdx = true;
						// Only the other old windows covering the new window add to its score, so
						// a new window covered by this old window alone always scores 0.
						foreach (var cooccurrenceIdx in new2oldCooccur[newIdx]) {
							if (cooccurrenceIdx != oldWinID) {
								var cycleFillFlag = false;
								// Cycle offsets are tried in the order 0, 1, -1, 2, -2. The first
								// spectrum holding the peak within the 20.0 tolerance adds its
								// intensity and ends the search.
								for (int cycleError = 0; cycleError <= 2; cycleError = cycleError > 0 ? -cycleError : 1 - cycleError) {
									var anotherMS2 = msStore4DIA.GetMS2ByWindowID(cycle + cycleError, cooccurrenceIdx);
									if (anotherMS2 != null) {
										var cFind = MSUtils.FindIntensityByMZ(anotherMS2, oldMS2.masses[beginPeak], 20.0);
										if (cFind > CalcParams.EPS) {
											cycleFillFlag = true;
											cooccurPercents[j] += cFind;
											break;
										}
									}
								}
								// If any required window lacks the peak in all five cycles, the
								// new window gets none of this peak.
								if (!cycleFillFlag) {
									usableIdx = false;
								}
							}
						}
						if (!usableIdx) {
							cooccurPercents[j] = 0;
						}
					}
					var percentsSum = cooccurPercents.Sum();
					// A peak with no usable new window is dropped.
					if (percentsSum < CalcParams.EPS) {
						continue;
					}
					for (int j = 0; j < cooccur.Count; ++j) {
						int newIdx = cooccur[j];
						// Scores of 300 and 100 give shares of 0.75 and 0.25, so a peak of
						// intensity 1000 becomes 750 and 250. Shares below 0.001 are skipped.
						var percent = cooccurPercents[j] / percentsSum;
						if (percent < 1e-3)
							continue;
						newMSResult[newIdx].masses.Add(oldMS2.masses[beginPeak]);
						newMSResult[newIdx].intensities.Add(oldMS2.intensities[beginPeak] * percent);
					}
				}
			}

			List<MS> resultSavedScans = new List<MS>();
			for (int i = 0; i < newExpInfo.isolationWindowInfos.Count; ++i) {
				var peaks = new List<Tuple<double, double>>();
				MS tmpSpec = newMSResult[i];
				for (int j = 0; j < tmpSpec.PeakNum; ++j) {
					peaks.Add(new Tuple<double, double>(tmpSpec.masses[j], tmpSpec.intensities[j]));
				}
				// Peaks arrive in old-window order, so they are sorted by m/z before centroiding.
				peaks = peaks.OrderBy(peak => peak.Item1).ToList();
				for (int j = 0; j < tmpSpec.PeakNum; ++j) {
					tmpSpec.masses[j] = peaks[j].Item1;
					tmpSpec.intensities[j] = peaks[j].Item2;
				}
				CentroidedMethods.MaxQuantCentroided(ref tmpSpec);
				resultSavedScans.Add(tmpSpec);
			}
			if (msStore4DIA.GetMultiMS1ByCycle(cycle) != null) {
				resultSavedScans.AddRange(msStore4DIA.GetMultiMS1ByCycle(cycle));
			}
			resultSavedScans = resultSavedScans.OrderBy(ms => ms.retentionTime).ToList();
			// Only leading scans with a scanNo of 0 or less are removed, so such a scan that
			// follows a positive one stays.
			while (resultSavedScans.Count > 0 && resultSavedScans[0].scanNo <= 0) {
				resultSavedScans.RemoveAt(0);
			}
			return resultSavedScans;
		}

	}
}
