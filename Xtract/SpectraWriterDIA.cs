/*
 * Writes DIA spectra into binary peak files plus one tab-separated index that records each
 * spectrum's byte range, and marks a completed run with an empty .xtract file. Setting RawFilePath
 * works out the output folder and base name and deletes any old marker. The constructor then opens
 * the MS1 peak file and the index and writes the index header. Write sends each spectrum to the
 * MS1 file or to an MS2 file chosen by experiment and window, opening an experiment's window files
 * the first time its expID arrives. Close releases every writer once; Finish also creates the
 * marker, while Drop does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Xtract
{
    public class SpectraWriterDIA
    {

        string _rawFilePath = "";
        public string RawFilePath
        {
            get
            {
                return _rawFilePath;
            }
            // Splits the path into folder and base name, and a non-empty pars.OutputPath replaces
            // the folder; pars must already be assigned when this runs, which the constructor
            // arranges by setting it first.
            set
            {
                _rawFilePath = value;
                var t = SplitPath(_rawFilePath);
                outputPath = t.Item1;
                pureFileName = t.Item2;

                if (pars.OutputPath.Length > 0)
                {
                    outputPath = pars.OutputPath;
                }
                // Deleting an existing marker means the output counts as incomplete until Finish
                // creates it again.
                string ftarget = Path.Combine(outputPath, pureFileName + ".xtract");
                if (File.Exists(ftarget))
                {
                    File.Delete(ftarget);
                }
            }
        }

        /// <summary>
        /// Guards Close so the writers are closed only once, whichever of Close, Drop, Finish or
        /// the finalizer gets there first.
        /// </summary>
        public bool isOpen;
        public string pureFileName = "";
        public string outputPath = "";
        public RawInfo rawInfo;

        /// <summary>
        /// Must be set for the current experiment before its first Write, because its window count
        /// decides how many MS2 files are opened and DIA MS2 charges can default from its windows.
        /// </summary>
        public RawExpInfo currentRawExpInfo;
        public Params pars;

        // exp id -> [window id -> writer]
        List<List<BinaryWriter>> diaPeaksWriters4MS2;
        BinaryWriter diaPeaksWriter4MS1;
        StreamWriter mscsvWriter;

        public SpectraWriterDIA(string rawFilePath, Params _pars, RawInfo _rawinfo)
        {
            this.isOpen = true;
            this.pars = _pars;
            this.rawInfo = _rawinfo;
            // Assigned through the property after pars so the setter can read pars.OutputPath;
            // outputPath and pureFileName are valid for the file names built below.
            this.RawFilePath = rawFilePath;

            // Peak and index files keep the raw file's full name with its extension, e.g. run.raw
            // gives run.raw.ms1.diapeaks, while the marker uses the bare base name run.
            this.diaPeaksWriter4MS1 = new BinaryWriter(File.Open(Path.Combine(outputPath, Path.GetFileName(RawFilePath)) + ".ms1.diapeaks", FileMode.Create));
            this.diaPeaksWriters4MS2 = new List<List<BinaryWriter>>();

            this.mscsvWriter = new StreamWriter(Path.Combine(outputPath, Path.GetFileName(RawFilePath)) + ".mscsv");
            this.WriteMSCSVHeader(this.mscsvWriter);
        }

        /// <summary>
        /// Closes the files if the object is collected while still open; the isOpen check makes
        /// this a no-op after an explicit Close.
        /// </summary>
        ~SpectraWriterDIA()
        {
            this.Close();
        }

        public void Close()
        {
            if(isOpen)
            {
                this.isOpen = false;
                diaPeaksWriter4MS1.Close();
                foreach(var binaryWriters in diaPeaksWriters4MS2)
                {
                    foreach(var bw in binaryWriters)
                    {
                        bw.Close();
                    }
                }
                this.mscsvWriter.Close();
            }
        }

        public void Drop()
        {
            this.Close();
        }

        public void Finish()
        {
            this.Close();
            // The empty marker is created only after every writer has been closed.
            File.Create(Path.Combine(outputPath, pureFileName + ".xtract")).Close();
            Utils.MyInfo(string.Format("Output Files Completed!"));
        }

        /// <summary>
        /// A backslash anywhere takes precedence over slashes, and only a dot after the folder
        /// counts as the extension; e.g. "/tmp/run" gives startIdx 5 and no dot, so the result is
        /// ("/tmp/", "run").
        /// </summary>
        public static Tuple<string, string> SplitPath(string fpath)
        {
            int startIdx = fpath.Contains(@"\") ? fpath.LastIndexOf('\\') + 1 : fpath.Contains(@"/") ? fpath.LastIndexOf('/') + 1 : 0;
            int endIdx = fpath.LastIndexOf('.') >= startIdx ? fpath.LastIndexOf('.') : fpath.Length;
            return Tuple.Create(fpath.Substring(0, startIdx), fpath.Substring(startIdx, endIdx - startIdx));
        }

        /// <summary>
        /// Column order must match the field order of both WriteSpectrumMSCSV overloads.
        /// </summary>
        public void WriteMSCSVHeader(StreamWriter stream)
        {
            stream.WriteLine(string.Format("ScanNo\tCycleNo\tWindowNo\tPrecursorScan\tRetTime\tIonInjectionTime\tNumberofPeaks\tStartPos\tEndPos"));
        }

        /// <summary>
        /// Experiments must come in order. When spec.expID equals the number of opened experiments,
        /// one writer per isolation window is opened; a larger expID throws, and a smaller one
        /// reuses the existing writers. The check runs for MS1 spectra too.
        /// </summary>
        public void Write(MS spec)
        {
            if(diaPeaksWriters4MS2.Count == spec.expID)
            {
                var inner = new List<BinaryWriter>();
                for(int i = 0; i < currentRawExpInfo.isolationWindowInfos.Count; i++)
                {
                    // E.g. expID 0 and window 3 of run.raw produce run.raw.ms2.0.3.diapeaks.
                    inner.Add(new BinaryWriter(File.Open($"{Path.Combine(outputPath, Path.GetFileName(RawFilePath))}.ms2.{spec.expID}.{i}.diapeaks", FileMode.Create)));
                }
                diaPeaksWriters4MS2.Add(inner);
            }
            else if(diaPeaksWriters4MS2.Count < spec.expID)
            {
                throw new Exception("Should be write in order");
            }
            if(spec.spectrumType == SpectrumType.MS2)
            {
                // An upper charge of 0 or below means no charge is given: DIA data takes the
                // window's defaultCharge for both bounds, and other data takes the range from
                // pars.
                if(((TandemMS)spec).upperCharge <= 0)
                {
                    // not provided
                    if(pars.diaFlag)
                    {
                        // dia raw
                        ((TandemMS)spec).lowerCharge = ((TandemMS)spec).upperCharge = currentRawExpInfo.isolationWindowInfos[spec.windowID].defaultCharge;
                    }
                    else
                    {
                        // dda raw
                        ((TandemMS)spec).lowerCharge = pars.lowerCharge;
                        ((TandemMS)spec).upperCharge = pars.upperCharge;
                    }
                }
                // Negative polarity mirrors the range so the bounds stay ordered, e.g. 2..4
                // becomes -4..-2.
                if (!spec.polarity)
                {
                    int t = ((TandemMS)spec).lowerCharge;
                    ((TandemMS)spec).lowerCharge = -((TandemMS)spec).upperCharge;
                    ((TandemMS)spec).upperCharge = -t;
                }  
            }

            // For MS2, windowID must be below the number of windows opened for that expID, or the
            // index is out of range.
            BinaryWriter bw = spec.spectrumType == SpectrumType.MS1 ? diaPeaksWriter4MS1 : diaPeaksWriters4MS2[spec.expID][spec.windowID];
            // Offsets are the stream length before and after writing, so the index row points at
            // exactly the block just appended.
            long startPos = bw.BaseStream.Length;
            WriteSpectrumDIAPeaksByWIN(spec, bw);
            long endPos = bw.BaseStream.Length;

            // The cast picks the MS2 overload at compile time; without it the MS1 row layout would
            // be written.
            if(spec.spectrumType == SpectrumType.MS1)
            {
                WriteSpectrumMSCSV(spec, startPos, endPos);
            }
            else
            {
                WriteSpectrumMSCSV((TandemMS)spec, startPos, endPos);
            }
            
        }

        public void WriteSpectrumMSCSV(TandemMS spec, long startPos, long endPos)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(spec.scanNo);
            sb.Append("\t");
            sb.Append(spec.cycle);
            sb.Append("\t");
            sb.Append(spec.windowID);
            sb.Append("\t");
            sb.Append(spec.precursorScan);
            sb.Append("\t");
            sb.Append(spec.retentionTime);
            sb.Append("\t");
            sb.Append(spec.ionInjectionTime);
            sb.Append("\t");
            sb.Append(spec.PeakNum);
            sb.Append("\t");
            sb.Append(startPos);
            sb.Append("\t");
            sb.Append(endPos);
            mscsvWriter.WriteLine(sb.ToString());
        }

        public void WriteSpectrumMSCSV(MS spec, long startPos, long endPos)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(spec.scanNo);
            sb.Append("\t");
            sb.Append(spec.cycle);
            sb.Append("\t");
            // -1 fills the WindowNo and PrecursorScan columns for MS1 rows.
            sb.Append(-1);
            sb.Append("\t");
            sb.Append(-1);
            sb.Append("\t");
            sb.Append(spec.retentionTime);
            sb.Append("\t");
            sb.Append(spec.ionInjectionTime);
            sb.Append("\t");
            sb.Append(spec.PeakNum);
            sb.Append("\t");
            sb.Append(startPos);
            sb.Append("\t");
            sb.Append(endPos);
            mscsvWriter.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Block layout is scanNo, PeakNum, every mass, then every intensity; a reader can split
        /// the two arrays correctly only if each holds PeakNum entries.
        /// </summary>
        public void WriteSpectrumDIAPeaksByWIN(MS spec, BinaryWriter writer)
        {
            writer.Write(spec.scanNo);
            writer.Write(spec.PeakNum);
            foreach(var mz in spec.masses)
            {
                writer.Write(mz);
            }
            foreach(var peak in spec.intensities)
            {
                writer.Write(peak);
            }
        }

    }
}
