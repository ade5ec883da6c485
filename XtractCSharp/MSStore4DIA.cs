/*
 * Buffers the spectra of DIA acquisition cycles until a whole cycle can be read out or removed.
 * MS1 scans are kept as a list per cycle number. Each MS2 scan is kept under one integer key built
 * from its cycle and window by GetCycleSeriesID. The cycle-wide readers walk window indices 0 to
 * windowSeries.Count-1 of the current RawExpInfo, so ResetRawExpInfo changes which MS2 keys they
 * collect.
 */
using System.Collections.Generic;
using System.Linq;

namespace XtractCSharp
{
    class MSStore4DIA
    {
        // key is Cycle
        private Dictionary<int, List<MS>> cycle2mslist;
        // key is CycleSeriesID
        private Dictionary<int, TandemMS> cycleseries2msms;
        /// <summary>
        /// Supplies only windowSeries.Count, which bounds the window indices searched when a cycle
        /// is gathered.
        /// </summary>
        private RawExpInfo rawExpInfo;
        public MSStore4DIA(RawExpInfo rawExpInfo)
        {
            this.rawExpInfo = rawExpInfo;
            cycle2mslist = new Dictionary<int, List<MS>>();
            cycleseries2msms = new Dictionary<int, TandemMS>();
        }

        public void ResetRawExpInfo(RawExpInfo newRawExpInfo)
        {
            rawExpInfo = newRawExpInfo;
        }

        /// <summary>
        /// Appends in arrival order, and several MS1 scans may share a cycle; the per-cycle list is
        /// created on first use.
        /// </summary>
        public void AddMS1(MS spec)
        {
            if (!cycle2mslist.ContainsKey(spec.cycleNo))
            {
                cycle2mslist[spec.cycleNo] = new List<MS>();
            }
            cycle2mslist[spec.cycleNo].Add(spec);
        }

        /// <summary>
        /// Keeps at most one MS2 per cycle and window; adding a second one with the same key
        /// replaces the first.
        /// </summary>
        public void AddMS2(TandemMS spec)
        {
            int csid = GetCycleSeriesID(spec.cycleNo, spec.seriesID);
            cycleseries2msms[csid] = spec;
        }

        /// <summary>
        /// Removes the first MS1 in the cycle whose scanNo matches and returns true. A cycle left
        /// empty is deleted, so a present key always means at least one buffered MS1. Returns false
        /// if the cycle or the scan is absent.
        /// </summary>
        public bool PopMS1(MS spec)
        {
            if (cycle2mslist.ContainsKey(spec.cycleNo))
            {
                for (int i = 0; i < cycle2mslist[spec.cycleNo].Count; i++)
                {
                    if (cycle2mslist[spec.cycleNo][i].scanNo == spec.scanNo)
                    {
                        cycle2mslist[spec.cycleNo].RemoveAt(i);
                        if (cycle2mslist[spec.cycleNo].Count == 0)
                        {
                            cycle2mslist.Remove(spec.cycleNo);
                        }
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Removes only when the stored spectrum has the same scanNo, so a newer scan that replaced
        /// it under the same key is not dropped by mistake.
        /// </summary>
        public bool PopMS2(TandemMS spec)
        {
            int csid = GetCycleSeriesID(spec.cycleNo, spec.seriesID);
            if (cycleseries2msms.ContainsKey(csid) && cycleseries2msms[csid].scanNo == spec.scanNo)
            {
                cycleseries2msms.Remove(csid);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Packs a cycle and a window index into one key, for example cycle 12 and window 3 give
        /// 12003. Keys stay distinct only while window indices are below 1000.
        /// </summary>
        public int GetCycleSeriesID(int cycle, int win)
        {
            return cycle * 1000 + win;
        }

        /// <summary>
        /// Returns an empty list when the cycle has no MS1, even if MS2 scans are buffered for it.
        /// Otherwise it returns a new list of the cycle's MS1 and MS2 scans in scanNo order and
        /// leaves the store unchanged.
        /// </summary>
        public List<MS> GetEntireCycle(int cycle)
        {
            List<MS> ms = new List<MS>();
            if (!cycle2mslist.ContainsKey(cycle))
            {
                return ms;
            }
            ms.AddRange(cycle2mslist[cycle]);
            for (int i = 0; i < rawExpInfo.windowSeries.Count; i++)
            {
                int csid = GetCycleSeriesID(cycle, i);
                if (cycleseries2msms.ContainsKey(csid))
                {
                    ms.Add(cycleseries2msms[csid]);
                }
            }
            ms = ms.OrderBy(m => m.scanNo).ToList();
            return ms;
        }

        /// <summary>
        /// Unlike GetEntireCycle, this collects MS2 scans even when the cycle has no MS1. It
        /// removes everything it returns and sorts the result by scanNo; a negative cycle returns
        /// an empty list and removes nothing.
        /// </summary>
        public List<MS> PopEntireCycle(int cycle)
        {
            List<MS> ms = new List<MS>();
            if (cycle < 0)
            {
                return ms;
            }
            if (cycle2mslist.ContainsKey(cycle))
            {
                ms.AddRange(cycle2mslist[cycle]);
                cycle2mslist.Remove(cycle);
            }
            for (int i = 0; i < rawExpInfo.windowSeries.Count; i++)
            {
                int csid = GetCycleSeriesID(cycle, i);
                if (cycleseries2msms.ContainsKey(csid))
                {
                    ms.Add(cycleseries2msms[csid]);
                    cycleseries2msms.Remove(csid);
                }
            }
            ms = ms.OrderBy(m => m.scanNo).ToList();
            return ms;
        }

        public TandemMS GetMS2BySeriesID(int cycle, int windowID)
        {
            int csid = GetCycleSeriesID(cycle, windowID);
            if (cycleseries2msms.ContainsKey(csid))
            {
                return cycleseries2msms[csid];
            }
            return null;
        }

        /// <summary>
        /// Returns the stored list itself and not a copy, so changes to the result change the
        /// buffer; returns null when the cycle is absent.
        /// </summary>
        public List<MS> GetMultiMS1ByCycle(int cycle)
        {
            if (cycle2mslist.ContainsKey(cycle))
            {
                return cycle2mslist[cycle];
            }
            return null;
        }
    }
}
