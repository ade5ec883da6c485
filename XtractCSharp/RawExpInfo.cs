/*
 * Describes how the scans of a raw file are laid out. Each RawExpInfo is one experiment: its
 * retention-time, scan and cycle range, and the series of isolation windows it repeats every
 * cycle. RawInfo gathers the experiments with one shared, sorted list of window entries;
 * experiments refer to that list through winIDs, while windowSeries holds the window objects
 * themselves. RefillWinInfosFromSeries builds the ids from the series and RefillSeriesFromWinInfos
 * does the reverse. DumpToString and LoadFromLines write and read line-based key=value text with
 * START/END blocks, and only the ids are written, so loading rebuilds the series afterwards.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;

using XtractCSharp;

namespace XtractCSharp
{

    /// <summary>
    /// 
    /// 
    /// RawExpInfo
    /// (a subset of precursors)
    /// </summary>

    public class RawExpInfo
    {
        public double startRT = 0;
        public double endRT = 0;
        public int startScanNo = -1;
        public int endScanNo = -1;
        public int startCycleNo = -1;
        public int endCycleNo = -1;

        public double nce = -1;

        /// <summary>
        /// the existing window Ids
        /// </summary>
        public List<int> winIDs = null;

        /// <summary>
        /// instead of winIDs, the winID is just the index in this series with filtering only the existing windows.
        /// </summary>
        public List<IsolationWindowInfo> windowSeries = null; // a series of windows for DIA method. 1,2,3,1,2,3,...


        public RawExpInfo()
        {
            winIDs = new List<int>();
            windowSeries = new List<IsolationWindowInfo>();
        }

        /// <summary>
        /// number of windows in each cycle
        /// </summary>
        public int WindowNum
        {
            // Counts winIDs, not windowSeries, so the value is current only after winIDs have been
            // filled from the series or loaded from text.
            get
            {
                return winIDs.Count;
            }
        }

        /// <summary>
        /// Writes one key=value line per field, each preceded by prefix, using the keys
        /// LoadFromLines reads. RT and nce are written with two decimals, so finer values are
        /// rounded on a round trip. windowSeries itself is not written, only winIDs.
        /// </summary>
        public void DumpToString(StringBuilder stringBuilder, string prefix = "")
        {
            stringBuilder.AppendLine(prefix + $"startRT={startRT:F2}");
            stringBuilder.AppendLine(prefix + $"endRT={endRT:F2}");
            stringBuilder.AppendLine(prefix + $"startScanNo={startScanNo}");
            stringBuilder.AppendLine(prefix + $"endScanNo={endScanNo}");
            stringBuilder.AppendLine(prefix + $"startCycleNo={startCycleNo}");
            stringBuilder.AppendLine(prefix + $"endCycleNo={endCycleNo}");
            stringBuilder.AppendLine(prefix + $"nce={nce:F2}");
            stringBuilder.AppendLine(prefix + $"winIDs={String.Join(",", winIDs)}");
        }

        /// <summary>
        /// Parses the rest of each trimmed line that begins with a known key and ignores all other
        /// lines, such as a block's START marker. A key that appears twice keeps its last value,
        /// and a malformed number makes Convert throw FormatException. windowSeries stays empty
        /// here and is filled later by RawInfo.RefillSeriesFromWinInfos.
        /// </summary>
        public static RawExpInfo LoadFromLines(string[] lines)
        {
            var info = new RawExpInfo();
            for (int id = 0; id < lines.Length; id++)
            {
                var line = lines[id].Trim();
                if (line.StartsWith("startRT="))
                {
                    info.startRT = Convert.ToDouble(line.Substring("startRT=".Length));
                }
                else if (line.StartsWith("endRT="))
                {
                    info.endRT = Convert.ToDouble(line.Substring("endRT=".Length));
                }
                else if (line.StartsWith("startScanNo="))
                {
                    info.startScanNo = Convert.ToInt32(line.Substring("startScanNo=".Length));
                }
                else if (line.StartsWith("endScanNo="))
                {
                    info.endScanNo = Convert.ToInt32(line.Substring("endScanNo=".Length));
                }
                else if (line.StartsWith("startCycleNo="))
                {
                    info.startCycleNo = Convert.ToInt32(line.Substring("startCycleNo=".Length));
                }
                else if (line.StartsWith("endCycleNo="))
                {
                    info.endCycleNo = Convert.ToInt32(line.Substring("endCycleNo=".Length));
                }
                else if (line.StartsWith("nce="))
                {
                    info.nce = Convert.ToDouble(line.Substring("nce=".Length));
                }
                else if (line.StartsWith("winIDs="))
                {
                    // An empty "winIDs=" line, written for an experiment with no windows, gives
                    // no ids.
                    string[] ids = line.Substring("winIDs=".Length).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Clearing first makes a repeated winIDs line replace the earlier list instead
                    // of appending to it.
                    info.winIDs.Clear();
                    foreach (string id_string in ids)
                        info.winIDs.Add(Convert.ToInt32(id_string));
                }
            }
            return info;
        }





        /// <summary>
        /// find which window (series index) the MS2 belongs to in a given experiment.
        /// 
        /// 3    2   1   3   2   1
        /// 
        /// index=ms2.scanNo-1-precursorScan, nearby indices are checked first.
        /// </summary>
        public int FindSeriesID(TandemMS ms2, bool is_mstol_ppm, double mstol_ppm)
        {
            // index is the expected position in the series: a precursor at scan 100 and an MS2 at
            // scan 103 give index 2, the third window. Offsets from CalcParams.NEARINDS around
            // that index are tried first. A match requires the activation center to lie strictly
            // inside twice the tolerance around the window center.
            int index = ms2.scanNo - 1 - ms2.precursorScan;
            foreach (int ind in CalcParams.NEARINDS)
            {
                int rind = index + ind;
                if (rind >= 0 && rind < windowSeries.Count && (new SmallInterval(windowSeries[rind].center, is_mstol_ppm, mstol_ppm * 2)).IsIn(ms2.activationCenter))
                {
                    return rind;
                }
            }

            // When the position-based guess fails, the whole series is scanned and the first
            // matching window in series order is returned; -1 means no window matches.
            for (int i = 0; i < windowSeries.Count; i++)
            {
                if ((new SmallInterval(windowSeries[i].center, is_mstol_ppm, mstol_ppm * 2)).IsIn(ms2.activationCenter))
                {
                    return i;
                }
            }
            return -1;
        }
        /// <summary>
        /// Matches on both width and center within a fixed absolute 0.5, regardless of any ppm
        /// setting, and returns the first such window or -1.
        /// </summary>
        public int FindSeriesID(double now_center, double now_width)
        {
            for (int i = 0; i < windowSeries.Count; i++)
            {
                if (Math.Abs(windowSeries[i].width - now_width) < 0.5 && Math.Abs(windowSeries[i].center - now_center) < 0.5)
                {
                    return i;
                }
            }
            return -1;
        }





    }


    /// <summary>
    /// 
    /// 
    /// RawInfo
    /// </summary>
    public class RawInfo
    {
        public bool isDIA;
        public bool loadFromFile = false;
        public string instrumentName = "";
        public double duration = 0;

        /// <summary>
        /// Both end properties read the last experiment in the list; with no experiments they throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public int EndCycleNo
        {
            get { return expInfos[expInfos.Count - 1].endCycleNo; }
        }
        public int EndScanNo
        {
            get { return expInfos[expInfos.Count - 1].endScanNo; }
        }


        /// <summary>
        /// which ways are used to capture the window infos from the raw files.
        /// </summary>
        public List<RawExpInfo> expInfos = null;

        /// <summary>
        /// which way is supposed to be most accurate for capturing the window infos.
        /// </summary>
        public List<IsolationWindowInfo> isolationWindowInfos = null;

        public RawInfo()
        {
            expInfos = new List<RawExpInfo>();
            isolationWindowInfos = new List<IsolationWindowInfo>();
        }

        /// <summary>
        /// Gives every entry of every experiment's windowSeries its own id in a new
        /// isolationWindowInfos, even when two entries describe the same window. Each entry is
        /// stored with its experiment index and series position, and its winIDs slot is set to -2.
        /// After sorting, an entry's position in the sorted list becomes its id and is written back
        /// into that slot. Example: a series [500, 400] sorts to [400, 500] and gives winIDs [1,
        /// 0], provided the two LeftRange values differ.
        /// </summary>
        public void RefillWinInfosFromSeries()
        {
            List<System.Tuple<IsolationWindowInfo, int, int>> items = new List<Tuple<IsolationWindowInfo, int, int>>();
            for (int i = 0; i < expInfos.Count; i++)
            {
                RawExpInfo expInfo = expInfos[i];
                expInfo.winIDs = new List<int>();
                for (int j = 0; j < expInfo.windowSeries.Count; j++)
                {
                    items.Add(new Tuple<IsolationWindowInfo, int, int>(expInfo.windowSeries[j], i, j));
                    expInfo.winIDs.Add(-2);
                }
            }
            // windows with different left ranges are sorted by window center and then by window id
            items.Sort(delegate (Tuple<IsolationWindowInfo, int, int> t1, Tuple<IsolationWindowInfo, int, int> t2)
            {
                // Two entries with the same LeftRange compare as equal, and List.Sort does not
                // keep their input order.
                if (t1.Item1.LeftRange != t2.Item1.LeftRange)
                {
                    if (t1.Item1.center == t2.Item1.center)
                        return t1.Item3.CompareTo(t2.Item3);
                    return t1.Item1.center.CompareTo(t2.Item1.center);
                }
                return t1.Item1.LeftRange.CompareTo(t2.Item1.LeftRange);
            });


            isolationWindowInfos = new List<IsolationWindowInfo>();
            for (int i = 0; i < items.Count; i++)
            {
                expInfos[items[i].Item2].winIDs[items[i].Item3] = isolationWindowInfos.Count;
                isolationWindowInfos.Add(items[i].Item1);
            }

        }
        /// <summary>
        /// Rebuilds each windowSeries from winIDs by reference into isolationWindowInfos, so
        /// experiments with the same id share one window object. Every id must be a valid index or
        /// this throws.
        /// </summary>
        public void RefillSeriesFromWinInfos()
        {
            for (int i = 0; i < expInfos.Count; i++)
            {
                RawExpInfo expInfo = expInfos[i];
                expInfo.windowSeries = new List<IsolationWindowInfo>();
                for (int j = 0; j < expInfo.winIDs.Count; j++)
                {
                    expInfo.windowSeries.Add(isolationWindowInfos[expInfo.winIDs[j]]);
                }
            }
        }

        /// <summary>
        /// RefillWinInfosFromSeries runs first, so dumping replaces isolationWindowInfos and every
        /// winIDs with lists derived from the current series. The output is the instrument fields,
        /// then Window blocks in id order, then Experiment blocks, with block contents prefixed by
        /// expPrefix.
        /// </summary>
        public void DumpToString(StringBuilder stringBuilder, string expPrefix = "\t")
        {
            RefillWinInfosFromSeries();

            stringBuilder.AppendLine($"instrumentName={instrumentName}");
            stringBuilder.AppendLine($"isDIA={isDIA}");
            stringBuilder.AppendLine($"duration={duration:F2}");
            for (int i = 0; i < isolationWindowInfos.Count; i++)
            {
                stringBuilder.AppendLine($"Window{i} START");
                isolationWindowInfos[i].DumpToString(stringBuilder, expPrefix);
                stringBuilder.AppendLine($"Window{i} END");
            }
            for (int i = 0; i < expInfos.Count; i++)
            {
                stringBuilder.AppendLine($"Experiment{i} START");
                expInfos[i].DumpToString(stringBuilder, expPrefix);
                stringBuilder.AppendLine($"Experiment{i} END");
            }
        }
        /// <summary>
        /// The text is built in memory and written in one call; this StreamWriter constructor
        /// overwrites any existing file.
        /// </summary>
        public void DumpToFile(string filePath)
        {
            var sw = new System.IO.StreamWriter(filePath);
            StringBuilder stringBuilder = new StringBuilder();
            DumpToString(stringBuilder, "\t");
            sw.Write(stringBuilder.ToString());
            sw.Close();
        }

        /// <summary>
        /// Top-level keys are read one line at a time. A START line makes the inner loop advance id
        /// to the matching END line and hand the lines from START up to, but not including, END to
        /// the block parser. The outer loop's id++ then steps past END, so block contents are never
        /// read as top-level keys. Windows are numbered by their order in the text, which is how
        /// winIDs refer to them.
        /// </summary>
        public static RawInfo LoadFromLines(string[] lines)
        {
            RawInfo info = new RawInfo();
            info.loadFromFile = true;

            for (int id = 0; id < lines.Length; id++)
            {
                string line = lines[id].Trim();
                if (line.StartsWith("instrumentName="))
                {
                    info.instrumentName = line.Substring("instrumentName=".Length);
                }
                else if (line.StartsWith("isDIA="))
                {
                    info.isDIA = Convert.ToBoolean(line.Substring("isDIA=".Length));
                }
                else if (line.StartsWith("duration="))
                {
                    info.duration = Convert.ToDouble(line.Substring("duration=".Length));
                }
                else if (line.StartsWith("Window") && line.EndsWith("START"))
                {
                    int ib = id;
                    while (id < lines.Length && !(line.StartsWith("Window") && line.EndsWith("END")))
                    {
                        id++;
                        line = lines[id].Trim();
                    }
                    info.isolationWindowInfos.Add(IsolationWindowInfo.LoadFromLines(lines.Skip(ib).Take(id - ib).ToArray()));
                }
                else if (line.StartsWith("Experiment") && line.EndsWith("START"))
                {
                    int ib = id;
                    while (id < lines.Length && !(line.StartsWith("Experiment") && line.EndsWith("END")))
                    {
                        id++;
                        line = lines[id].Trim();
                    }
                    info.expInfos.Add(RawExpInfo.LoadFromLines(lines.Skip(ib).Take(id - ib).ToArray()));
                }
            }
            // Runs only after every line is read, so Experiment blocks may come before Window
            // blocks; each winID must name a loaded window.
            info.RefillSeriesFromWinInfos();
            return info;
        }
        public static RawInfo LoadFromFile(string filePath)
        {
            var sr = new System.IO.StreamReader(filePath);
            // Splitting on '\n' alone leaves a trailing '\r' on lines from CRLF files, and the
            // Trim calls in the parsers remove it.
            string[] lines = sr.ReadToEnd().Split('\n');
            sr.Close();
            return LoadFromLines(lines);
        }

        /// <summary>
        /// Returns the first experiment, in list order, whose startRT is at or before the MS2
        /// retention time and that has a window matching its activation center; returns -1 if there
        /// is none.
        /// </summary>
        public int FindExpId(TandemMS ms2, bool is_mstol_ppm, double mstol)
        {
            for (int i = 0; i < expInfos.Count; i++)
            {
                RawExpInfo expInfo = expInfos[i];
                if (ms2.retentionTime >= expInfo.startRT && expInfo.FindSeriesID(ms2, is_mstol_ppm, mstol) != -1)
                    return i;
            }
            return -1;
        }


    }
}
