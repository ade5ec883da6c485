/*
 * Writes DIA spectra to binary peak files and a tab-separated index. MS1 spectra go to one file,
 * and MS2 spectra to one file per experiment and window series; each record's byte range is cached
 * as an MSInfo. Finish resolves window numbers through rawInfo, writes the cached rows to a .mscsv
 * table, closes the files and creates the .xtract marker. Experiments must arrive in expID order,
 * and currentRawExpInfo must describe the current experiment when its first spectrum is written,
 * since its window series count sets how many MS2 files are opened.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
namespace XtractCSharp
{
    /// <summary>
    /// One index row per written spectrum. -1 marks a field that does not apply, such as series,
    /// window and precursor scan for MS1 spectra, or a window number not yet resolved.
    /// </summary>
    public class MSInfo
    {
        public int scanNo = -1;
        public int cycleNo = -1;
        public short seriesID = -1, windowNo = -1, expID = -1;
        public int precursorScan = -1;
        public double retentionTime = -1,
                      ionInjectionTime = -1;
        public int numberOfPeaks = -1;
        /// <summary>
        /// Byte offsets of the record within its peak file: start is the stream length before
        /// writing, end the length after.
        /// </summary>
        public long startPos = -1, endPos = -1;
    }


    public class SpectraWriterDIA
    {
        public bool isOpen = true;

        public string pureFileName = "";
        public string outputPath = "";
        string _rawFilePath = "";
        public string RawFilePath
        {
            get { return _rawFilePath; }
            set
            {
                _rawFilePath = value;
                Tuple<string, string> p = SplitPath(_rawFilePath);
                outputPath = p.Item1;
                pureFileName = p.Item2;

                if (pars.OutputPath.Length > 0)
                {
                    outputPath = pars.OutputPath;
                }

                var xtractIdxFile = Path.Combine(outputPath, pureFileName + ".xtract");
                try
                {
                    if (File.Exists(xtractIdxFile))
                    {
                        File.Delete(xtractIdxFile);
                    }
                }
                catch (Exception) { }//multi-thread conflict, just ignore
            }
        }

        public RawInfo rawInfo = null;
        public RawExpInfo currentRawExpInfo = null;
        public Params pars = null;

        /// <summary>
        /// Indexed as [expID][seriesID]; Write adds one list per experiment, in expID order.
        /// </summary>
        List<List<BinaryWriter>> diaPeaksWriters4MS2;
        BinaryWriter diaPeaksWriter4MS1;
        List<MSInfo> mscsvCache;

        /// <summary>
        /// pars is assigned before RawFilePath because the setter reads pars.OutputPath. The binary
        /// and .mscsv files are named by appending to the full raw path, while the .xtract marker
        /// uses outputPath.
        /// </summary>
        public SpectraWriterDIA(string rawFilePath, Params _pars, RawInfo _rawinfo)
        {
            pars = _pars;
            rawInfo = _rawinfo;
            RawFilePath = rawFilePath;
            diaPeaksWriter4MS1 = new BinaryWriter(File.Open(rawFilePath + ".ms1.diapeaks", FileMode.Create));
            diaPeaksWriters4MS2 = new List<List<BinaryWriter>>();
            mscsvCache = new List<MSInfo>();
        }
        ~SpectraWriterDIA()
        {
            Close();
        }

        public void Close()
        {
            // The guard makes repeated calls, including the one from the finalizer, harmless, and
            // skips a constructor that failed before the MS1 file was opened.
            if(isOpen && diaPeaksWriter4MS1 != null)
            {
                isOpen = false;
                diaPeaksWriter4MS1.Close();
                foreach(var l in diaPeaksWriters4MS2)
                {
                    foreach(var w in l)
                    {
                        w.Close();
                    }
                }
            }
        }
        public void Drop()
        {
            Close();
        }
        /// <summary>
        /// Window numbers are filled in only here, from the experiment's winIDs indexed by series;
        /// MS1 rows keep -1. Convert.ToInt16 throws if a window ID lies outside the short range.
        /// </summary>
        public void Finish()
        {
            for(int i=0; i<mscsvCache.Count; ++i)
            {
                mscsvCache[i].windowNo = Convert.ToInt16(mscsvCache[i].seriesID == -1 ? -1 : rawInfo.expInfos[mscsvCache[i].expID].winIDs[mscsvCache[i].seriesID]);
            }
            using(var s = new StreamWriter(RawFilePath + ".mscsv"))
            {
                s.WriteLine("ScanNo\tCycleNo\tSeriesID\tWinNo\tExpID\tPrecursorScan\tRetTime\tIonInjectionTime\tNumberofPeaks\tStartPos\tEndPos");

                StringBuilder sb = new StringBuilder();
                foreach(var c in mscsvCache)
                {
                    sb.Append(c.scanNo);
                    sb.Append("\t");
                    sb.Append(c.cycleNo);
                    sb.Append("\t");
                    sb.Append(c.seriesID);
                    sb.Append("\t");
                    sb.Append(c.windowNo);
                    sb.Append("\t");
                    sb.Append(c.expID);
                    sb.Append("\t");
                    sb.Append(c.precursorScan);
                    sb.Append("\t");
                    sb.Append(c.retentionTime);
                    sb.Append("\t");
                    sb.Append(c.ionInjectionTime);
                    sb.Append("\t");
                    sb.Append(c.numberOfPeaks);
                    sb.Append("\t");
                    sb.Append(c.startPos);
                    sb.Append("\t");
                    sb.Append(c.endPos);
                    sb.Append("\n");
                }
                // Each row already ends in \n, so WriteLine leaves one blank line at the end of
                // the table.
                s.WriteLine(sb.ToString());
            }

            // The peak files are closed only after the index is written, and the marker is created
            // last.
            Close();
            var xtractIdxFile = Path.Combine(outputPath, pureFileName + ".xtract");
            try
            {
                File.Create(xtractIdxFile).Close();
            }
            catch(Exception) { }//multi-thread conflict, just ignore

            Utils.MyInfo("Output Files Completed!");
        }


        /// <summary>
        /// Works as SpectraWriter.SplitPath does: "/data/x.y/run" gives ("/data/x.y/", "run")
        /// because the dot lies before the last separator.
        /// </summary>
        public static Tuple<string, string> SplitPath(string fpath)
        {
            int i1 = fpath.Contains("\\") ? fpath.LastIndexOf('\\') + 1 : (fpath.Contains("/") ? fpath.LastIndexOf('/') + 1 : 0);
            int i2 = fpath.LastIndexOf('.') >= i1 ? fpath.LastIndexOf('.') : fpath.Length;
            return Tuple.Create<string, string>(fpath.Substring(0, i1), fpath.Substring(i1, i2 - i1));
        }


        /// <summary>
        /// Example: after experiments 0 and 1, a spectrum with expID 2 opens one file per window
        /// series, named like /data/run.raw.ms2.2.0.diapeaks. An expID of 0 or 1 reuses the open
        /// lists, and expID 3 throws.
        /// </summary>
        public void Write(MS spec)
        {
            if(diaPeaksWriters4MS2.Count == spec.expID)
            {
                List<BinaryWriter> tmpL = new List<BinaryWriter>();
                for(int i=0; i<currentRawExpInfo.windowSeries.Count; ++i)
                {
                    tmpL.Add(new BinaryWriter(File.Open(string.Format("{0}.ms2.{1}.{2}.diapeaks", RawFilePath, spec.expID, i), FileMode.Create)));
                }
                diaPeaksWriters4MS2.Add(tmpL);
            }else if(diaPeaksWriters4MS2.Count < spec.expID)
            {
                throw new Exception("Should be write in order");
            }
            // Charges are fixed once per spectrum here, with no lowerCharge test, so in negative
            // mode the range is always mirrored. MS1 spectra keep their charges as they are.
            if(spec.spectrumType == SpectrumType.MS2)
            {
                if(((TandemMS)spec).upperCharge <= 0)
                {
                    if(pars.diaFlag)
                    {//DIA 有precursor valid charge信息，可能为0，碰到这种情况用默认电荷2
                        ((TandemMS)spec).lowerCharge = ((TandemMS)spec).upperCharge = currentRawExpInfo.windowSeries[spec.seriesID].defaultCharge;
                    }else
                    {
                        ((TandemMS)spec).lowerCharge = pars.lowerCharge;
                        ((TandemMS)spec).upperCharge = pars.upperCharge;
                    }
                }

                if(!spec.polarity)
                {
                    int temp = ((TandemMS)spec).lowerCharge;
                    ((TandemMS)spec).lowerCharge = -((TandemMS)spec).upperCharge;
                    ((TandemMS)spec).upperCharge = -temp;
                }
            }

            // MS2 spectra pick their file by expID and seriesID, so seriesID must be a valid
            // window series index for that experiment.
            var w = (spec.spectrumType == SpectrumType.MS1 ? diaPeaksWriter4MS1 : diaPeaksWriters4MS2[spec.expID][spec.seriesID]);
            var startPos = w.BaseStream.Length;
            WriteSpectrumDIAPeaksByWIN(spec, w);
            var endPos = w.BaseStream.Length;
            if(spec.spectrumType == SpectrumType.MS1)
            {
                CacheSpectrum4MSCSV(spec, startPos, endPos);
            }else
            {
                // The cast selects the TandemMS overload, which also records series and precursor
                // scan; the MS1 call binds to the MS overload at compile time.
                CacheSpectrum4MSCSV(spec as TandemMS, startPos, endPos);
            }
        }


        public void CacheSpectrum4MSCSV(TandemMS spec, long startPos, long endPos)
        {
            // Convert.ToInt16 throws on a seriesID or expID outside the short range.
            MSInfo m = new MSInfo()
            {
                scanNo = spec.scanNo,
                cycleNo = spec.cycleNo,
                seriesID = Convert.ToInt16(spec.seriesID),
                windowNo = -1,
                expID = Convert.ToInt16(spec.expID),
                precursorScan = spec.precursorScan,
                retentionTime = spec.retentionTime,
                ionInjectionTime = spec.ionInjectionTime,
                numberOfPeaks = spec.PeakNum,
                startPos = startPos,
                endPos = endPos,
            };
            mscsvCache.Add(m);
        }
        public void CacheSpectrum4MSCSV(MS spec, long startPos, long endPos)
        {
            MSInfo m = new MSInfo()
            {
                scanNo = spec.scanNo,
                cycleNo = spec.cycleNo,
                seriesID = -1,
                windowNo = -1,
                expID = Convert.ToInt16(spec.expID),
                precursorScan = -1,
                retentionTime = spec.retentionTime,
                ionInjectionTime = spec.ionInjectionTime,
                numberOfPeaks = spec.PeakNum,
                startPos = startPos,
                endPos = endPos,
            };
            mscsvCache.Add(m);
        }

        /// <summary>
        /// Record layout: scan number, peak count, every mass, then every intensity, each in
        /// BinaryWriter's little-endian encoding of its type and with no separators. A reader needs
        /// the count to split masses from intensities.
        /// </summary>
        public void WriteSpectrumDIAPeaksByWIN(MS spec, BinaryWriter writer)
        {
            writer.Write(spec.scanNo);
            writer.Write(spec.PeakNum);
            foreach(var m in spec.masses)
            {
                writer.Write(m);
            }
            foreach(var i in spec.intensities)
            {
                writer.Write(i);
            }
        }
    }
}
