/*
 * Models the acquisition layout of a run and stores it as indented key=value text: one RawInfo
 * holds experiments, and each experiment holds isolation windows. DumpToString writes nested
 * 'ExperimentN START/END' and 'WindowN START/END' blocks. Each LoadFromLines reads its own keys
 * and hands the lines of each block to the level below. The lookup methods then map a tandem
 * spectrum to its experiment and window, using retention time and activation center.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Xtract {
    /// <summary>
    /// One isolation window. width starts at -1 and defaultCharge at 2, and these defaults remain
    /// when a loaded block lacks the key.
    /// </summary>
    public class IsolationWindowInfo {
        public double center;
        public double width = -1, overlap;
        public int defaultCharge = 2;

        /// <summary>
        /// Writes one key per line with six decimals, each line led by prefix, in the layout
        /// LoadFromLines reads back.
        /// </summary>
        public void DumpToString(StringBuilder stringBuilder, string prefix = "") {
            stringBuilder.AppendLine(prefix + string.Format("center={0:F6}", center));
            stringBuilder.AppendLine(prefix + string.Format("width={0:F6}", width));
            stringBuilder.AppendLine(prefix + string.Format("overlap={0:F6}", overlap));
            stringBuilder.AppendLine(prefix + string.Format("defaultCharge={0}", defaultCharge));
        }

        /// <summary>
        /// Each line is trimmed and matched by key prefix. Unknown lines, such as the 'WindowN
        /// START' marker, are ignored, and a repeated key keeps its last value. Convert parses with
        /// the current culture, which Main sets to en-US.
        /// </summary>
        public static IsolationWindowInfo LoadFromLines(string[] lines) { //* lines should be exactlly range [Window START, Window END)
            IsolationWindowInfo isolationWindowInfo = new IsolationWindowInfo();
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i].Trim();
                if (line.StartsWith("center=")) {
                    isolationWindowInfo.center = Convert.ToDouble(line.Substring("center=".Length));
                } else if (line.StartsWith("width=")) {
                    isolationWindowInfo.width = Convert.ToDouble(line.Substring("width=".Length));
                } else if (line.StartsWith("overlap=")) {
                    isolationWindowInfo.overlap = Convert.ToDouble(line.Substring("overlap=".Length));
                } else if (line.StartsWith("defaultCharge=")) {
                    isolationWindowInfo.defaultCharge = Convert.ToInt32(line.Substring("defaultCharge=".Length));
                }
            }
            return isolationWindowInfo;
        }
    }

    /// <summary>
    /// One experiment: its retention-time, scan and cycle bounds, nce and windows. The ids and nce
    /// stay -1 when their keys are absent.
    /// </summary>
    public class RawExpInfo {
        public List<IsolationWindowInfo> isolationWindowInfos;
        public double startRT, endRT;
        public int startScanNo = -1, endScanNo = -1;
        public int startCycleNo = -1, endCycleNo = -1;
        public double nce = -1;

        public RawExpInfo() {
            isolationWindowInfos = new List<IsolationWindowInfo>();
        }

        public void DumpToString(StringBuilder stringBuilder, string prefix = "", string windowPrefix = "") {
            // startRT, endRT and nce are written with two decimals, so a round trip rounds them;
            // for example, 12.3456 is read back as 12.35.
            stringBuilder.AppendLine(prefix + string.Format("startRT={0:F2}", startRT));
            stringBuilder.AppendLine(prefix + string.Format("endRT={0:F2}", endRT));
            stringBuilder.AppendLine(prefix + string.Format("startScanNo={0}", startScanNo));
            stringBuilder.AppendLine(prefix + string.Format("endScanNo={0}", endScanNo));
            stringBuilder.AppendLine(prefix + string.Format("startCycleNo={0}", startCycleNo));
            stringBuilder.AppendLine(prefix + string.Format("endCycleNo={0}", endCycleNo));
            stringBuilder.AppendLine(prefix + string.Format("nce={0:F2}", nce));
            for (int i = 0; i < isolationWindowInfos.Count; i++) {
                // Window markers take the experiment prefix, while the window's own keys take
                // windowPrefix. Loading trims both away.
                stringBuilder.AppendLine(prefix + string.Format("Window{0} START", i));
                isolationWindowInfos[i].DumpToString(stringBuilder, windowPrefix);
                stringBuilder.AppendLine(prefix + string.Format("Window{0} END", i));
            }
        }

        public static RawExpInfo LoadFromLines(string[] lines) {
            RawExpInfo rawExpInfo = new RawExpInfo();
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i].Trim();
                if (line.StartsWith("startRT=")) {
                    rawExpInfo.startRT = Convert.ToDouble(line.Substring("startRT=".Length));
                } else if (line.StartsWith("endRT=")) {
                    rawExpInfo.endRT = Convert.ToDouble(line.Substring("endRT=".Length));
                } else if (line.StartsWith("startScanNo=")) {
                    rawExpInfo.startScanNo = Convert.ToInt32(line.Substring("startScanNo=".Length));
                } else if (line.StartsWith("endScanNo=")) {
                    rawExpInfo.endScanNo = Convert.ToInt32(line.Substring("endScanNo=".Length));
                } else if (line.StartsWith("startCycleNo=")) {
                    rawExpInfo.startCycleNo = Convert.ToInt32(line.Substring("startCycleNo=".Length));
                } else if (line.StartsWith("endCycleNo=")) {
                    rawExpInfo.endCycleNo = Convert.ToInt32(line.Substring("endCycleNo=".Length));
                } else if (line.StartsWith("nce=")) {
                    rawExpInfo.nce = Convert.ToDouble(line.Substring("nce=".Length));
                } else if (line.StartsWith("Window") && line.EndsWith("START")) {
                    int start = i;
                    for (; i < lines.Length; i++) { var ln = lines[i].Trim(); if (ln.StartsWith("Window") && ln.EndsWith("END")) break; }
                    // When no END line exists, i is pulled back to the last index, so the outer
                    // loop ends after this block.
                    if (i == lines.Length) i--;
                    rawExpInfo.isolationWindowInfos.Add(IsolationWindowInfo.LoadFromLines(lines.Skip(start).Take(i - start).ToArray()));
                }
            }
            return rawExpInfo;
        }

        /// <summary>
        /// Tries windows near the index expected from scan order, then falls back to all windows.
        /// Returns the first window whose SmallInterval around its center holds activationCenter,
        /// or -1 if none does.
        /// </summary>
        public int FindWindowId(TandemMS ms2) {
            // For example, precursorScan 100 and scanNo 103 give expect 2, the third window.
            int expect = ms2.scanNo - 1 - ms2.precursorScan;  //* the expecting win id should be (ms2.scanNo - 1 - ms2.precursorScan);
            // Offsets are tried in NEARINDS order and out-of-range indices are skipped, so the
            // first match in that order wins even if another window would also match.
            foreach(int ind in CalcParams.NEARINDS) { //* to improver running speed (in 99% situations, the window should be found in the near-expecting windows);
                int tind = expect + ind;
                if(tind >= 0 && tind < isolationWindowInfos.Count) {
                    if (new SmallInterval(isolationWindowInfos[tind].center, true, 20).IsIn(ms2.activationCenter)) return tind;
                }
            }
            for (int winId = 0; winId < isolationWindowInfos.Count; ++winId) { //* find in all windows
                if (new SmallInterval(isolationWindowInfos[winId].center, true, 20).IsIn(ms2.activationCenter)) return winId;
            }
            return -1;
        }
    }

    public class RawInfo {
        public bool isDIA = false;
        public double duration = 0;
        public string instrumentName = "";
        public List<RawExpInfo> expInfos;

        public RawInfo() {
            expInfos = new List<RawExpInfo>();
        }

        public int ExpNum { get => expInfos.Count; }

        public int GetWinNum(int expId) { return expInfos[expId].isolationWindowInfos.Count; }

        public void DumpToString(StringBuilder stringBuilder, string expPrefix = "\t", string windowPrefix = "\t\t") {
            stringBuilder.AppendLine(string.Format("instrumentName={0}", instrumentName));
            stringBuilder.AppendLine(string.Format("isDIA={0}", isDIA));
            stringBuilder.AppendLine(string.Format("duration={0:F2}", duration));
            for (int i = 0; i < expInfos.Count; i++) {
                stringBuilder.AppendLine(string.Format("Experiment{0} START", i));
                expInfos[i].DumpToString(stringBuilder, expPrefix, windowPrefix);
                stringBuilder.AppendLine(string.Format("Experiment{0} END", i));
            }
        }

        /// <summary>
        /// Uses the same layout as DumpToString, with one tab before experiment keys and two before
        /// window keys. The whole text is built in memory before writing.
        /// </summary>
        public void DumpToFile(string filePath) {
            StreamWriter streamWriter = new StreamWriter(filePath);
            StringBuilder stringBuilder = new StringBuilder();
            DumpToString(stringBuilder, "\t", "\t\t");
            streamWriter.Write(stringBuilder.ToString());
            streamWriter.Close();
        }

        /// <summary>
        /// Works like RawExpInfo.LoadFromLines one level up. Window markers inside an experiment do
        /// not start with 'Experiment', so they never end the experiment block early.
        /// </summary>
        public static RawInfo LoadFromLines(string[] lines) {
            RawInfo rawInfo = new RawInfo();
            for (int i = 0; i < lines.Length; i++) {
                var line = lines[i].Trim();
                if (line.StartsWith("instrumentName=")) {
                    rawInfo.instrumentName = line.Substring("instrumentName=".Length);
                } else if (line.StartsWith("isDIA=")) {
                    rawInfo.isDIA = Convert.ToBoolean(line.Substring("isDIA=".Length));
                } else if (line.StartsWith("duration=")) {
                    rawInfo.duration = Convert.ToDouble(line.Substring("duration=".Length));
                } else if (line.StartsWith("Experiment") && line.EndsWith("START")) {
                    int start = i;
                    for (; i < lines.Length; i++) { var ln = lines[i].Trim(); if (ln.StartsWith("Experiment") && ln.EndsWith("END")) break; }
                    if (i == lines.Length) i--;
                    rawInfo.expInfos.Add(RawExpInfo.LoadFromLines(lines.Skip(start).Take(i - start).ToArray()));
                }
            }
            return rawInfo;
        }

        public static RawInfo LoadFromFile(string filePath) {
            StreamReader streamReader = new StreamReader(filePath);
            // Splitting on '\n' leaves a trailing '\r' on CRLF line ends, which the loaders' Trim
            // removes.
            var lines = streamReader.ReadToEnd().Split('\n');
            streamReader.Close();
            var rawInfo = LoadFromLines(lines);
            return rawInfo;
        }

        public int FindWindowId(TandemMS ms2, int expId) {
            // Negative ids and ids above ExpNum raise an internal-error exception before the
            // lookup is passed to that experiment.
            if (expId < 0 || expId > expInfos.Count) throw new Exception(string.Format("Internal Error: Do not know this exp: ExpID {0}", expId));
            return expInfos[expId].FindWindowId(ms2);
        }

        /// <summary>
        /// Returns the first experiment, in list order, that starts at or before the spectrum's
        /// retention time and has a window matching it. Only startRT is compared, and -1 means no
        /// experiment matched.
        /// </summary>
        public int FindExpId(TandemMS ms2) {
            for (int i = 0; i < expInfos.Count; i++) {
                var expInfo = expInfos[i];
                if (ms2.retentionTime >= expInfo.startRT && expInfo.FindWindowId(ms2) != -1) return i;
            }
            return -1;
        }
    }
}
