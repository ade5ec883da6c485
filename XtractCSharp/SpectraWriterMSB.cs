/*
 * Writes spectra to disk as they arrive, and both output files stay open from construction until
 * Close or Finish. Each Write appends one binary peak record to an .msb file. For the MS levels it
 * keeps, it also adds a tab-separated row to an .mscsv file giving that record's byte range.
 * Setting RawFilePath fixes outputPath and pureFileName and deletes any earlier .xtract flag, and
 * Finish closes the files and creates that flag again.
 */
using System;
using System.IO;
using System.Text;
using System.Data.SQLite;

namespace XtractCSharp
{
    public class SpectraWriterMSB
    {
        public bool isOpen;
        public RawInfo rawInfo;
        public RawExpInfo currentRawExpInfo;
        public Params pars;
        private string _rawFilePath = "";
        /// <summary>
        /// The setter runs SplitPath for outputPath and pureFileName, and a non-empty
        /// pars.OutputPath then replaces the directory. Errors from the flag delete are ignored. It
        /// reads pars, so pars must be assigned first.
        /// </summary>
        public string RawFilePath
        {
            get { return _rawFilePath; }
            set
            {
                _rawFilePath = value;
                Tuple<string, string> a = SplitPath(_rawFilePath);
                outputPath = a.Item1;
                pureFileName = a.Item2;
                if (pars.OutputPath.Length > 0)
                {
                    outputPath = pars.OutputPath;
                }
                string completed_flag_file = Path.Combine(outputPath, this.pureFileName + ".xtract");
                try
                {
                    if (File.Exists(completed_flag_file))
                    {
                        File.Delete(completed_flag_file);
                    }
                }
                catch (Exception)
                { }
            }
        }
        private BinaryWriter peaksWriter;
        private StreamWriter mscsvWriter;
        public string pureFileName = "";
        public string outputPath = "";

        public SpectraWriterMSB(string rawFilePath, Params _pars, RawInfo _rawinfo)
        {
            isOpen = true;
            this.pars = _pars;
            this.rawInfo = _rawinfo;
            // Assigned after pars because the setter reads pars.OutputPath.
            RawFilePath = rawFilePath;

            // Both files are named from the full raw path with its extension, so "D:\run.raw"
            // gives "D:\run.raw.msb", and outputPath is used only for the .xtract flag.
            // FileMode.Create and the StreamWriter both replace existing files.
            peaksWriter = new BinaryWriter(File.Open(rawFilePath + ".msb", FileMode.Create));
            mscsvWriter = new StreamWriter(RawFilePath + ".mscsv");
            // The header's columns depend on pars.FAIMSFlag, which the row writers check again, so
            // the flag must not change while this object is in use.
            WriteMSCSVHeader(mscsvWriter);
        }
        ~SpectraWriterMSB()
        {
            // The streams may already be finalized, so a flush that fails on them is dropped.
            try
            {
                Close();
            }
            catch (ObjectDisposedException)
            { }
        }
        /// <summary>
        /// The isOpen check makes repeated calls harmless. Closing flushes any buffered output of
        /// both writers.
        /// </summary>
        public void Close()
        {
            if (isOpen)
            {
                isOpen = false;
                // Either writer is null when the constructor failed to open its file.
                peaksWriter?.Close();
                mscsvWriter?.Close();
            }
        }

        /// <summary>
        /// Leaves both partial files on disk and creates no .xtract flag.
        /// </summary>
        public void Drop()
        {
            Close();
        }
        /// <summary>
        /// Close runs first so all output is flushed before the flag exists. Write must not be
        /// called afterwards, since both writers are closed.
        /// </summary>
        public void Finish()
        {
            Close();
            string completed_flag_file = Path.Combine(outputPath, this.pureFileName + ".xtract");
            try
            {
                File.Create(completed_flag_file).Dispose();
            }
            catch (Exception)
            { }
            Utils.MyInfo("Output Files Completed!");
        }

        public static Tuple<string, string> SplitPath(string fpath)
        {
            int i = fpath.Contains("\\") ? fpath.LastIndexOf('\\') + 1 : fpath.Contains("/") ? fpath.LastIndexOf('/') + 1 : 0;
            int j = fpath.LastIndexOf('.') >= i ? fpath.LastIndexOf('.') : fpath.Length;
            return Tuple.Create<string, string>(fpath.Substring(0, i), fpath.Substring(i, j - i));
        }

        public void WriteMSCSVHeader(StreamWriter stream)
        {
            if (pars.FAIMSFlag)
            {
                // The FAIMS header adds a voltage column, which the row writers fill after ScanNo.
                stream.WriteLine("ScanNo	FAIMS_Voltage	PrecursorScan	RetTime	SpectrumType	InstrumentType	IonInjectionTime	activationType	activationCenter	NCE	monoIsotopicMz	upperCharge	lowerCharge	activationWindow	NumberofPeaks	StartPos	EndPos");
            }
            else
            {
                stream.WriteLine("ScanNo	PrecursorScan	RetTime	SpectrumType	InstrumentType	IonInjectionTime	activationType	activationCenter	NCE	monoIsotopicMz	upperCharge	lowerCharge	activationWindow	NumberofPeaks	StartPos	EndPos");
            }
        }


        /// <summary>
        /// An MS2 spectrum with upperCharge 0 or less gets its window series' default charge when
        /// pars.diaFlag is on, else pars.lowerCharge..pars.upperCharge. Negative polarity then
        /// turns 2..4 into -4..-2. MS3 charges are left untouched.
        /// </summary>
        public void Write(MS spec)
        {
            if (spec.spectrumType == SpectrumType.MS2)
            {
                if ((spec as TandemMS).upperCharge <= 0)
                {
                    if (this.pars.diaFlag)
                    {
                        (spec as TandemMS).lowerCharge = (spec as TandemMS).upperCharge = this.currentRawExpInfo.windowSeries[spec.seriesID].defaultCharge;
                    }
                    else
                    {
                        (spec as TandemMS).lowerCharge = pars.lowerCharge;
                        (spec as TandemMS).upperCharge = pars.upperCharge;
                    }
                }
                if (!spec.polarity)
                {
                    int tmp = (spec as TandemMS).lowerCharge;
                    (spec as TandemMS).lowerCharge = -(spec as TandemMS).upperCharge;
                    (spec as TandemMS).upperCharge = -tmp;
                }
            }
            // The stream only grows by appending, so its length before and after the write gives
            // the record's start and end offsets.
            long startpos = peaksWriter.BaseStream.Length;
            // Every spectrum gets a peak record, even one whose level gets no .mscsv row below. No
            // row points to such a record.
            WriteSpectrumPeaksByWIN(spec, peaksWriter);
            long endpos = peaksWriter.BaseStream.Length;
            if (spec.spectrumType == SpectrumType.MS1)
            {
                WriteSpectrumMSCSV(spec, startpos, endpos);
            }
            else if (spec.spectrumType == SpectrumType.MS3 && pars.exts.Contains(ExtensionType.MS3) ||
                spec.spectrumType == SpectrumType.MS2)
            {
                WriteSpectrumMSCSV(spec as TandemMS, startpos, endpos);
            }

        }

        /// <summary>
        /// Columns follow the header order, with FAIMS_Voltage present only when pars.FAIMSFlag is
        /// set.
        /// </summary>
        public void WriteSpectrumMSCSV(TandemMS spec, long startPos, long endPos)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(spec.scanNo);
            sb.Append("	");
            if (pars.FAIMSFlag)
            {
                sb.Append(spec.FAIMSVoltage);
                sb.Append("	");
            }
            sb.Append(spec.precursorScan);
            sb.Append("	");
            sb.Append(spec.retentionTime);
            sb.Append("	");
            sb.Append(spec.spectrumType);
            sb.Append("	");
            // Three instrument types get short codes, and any other is written by its enum name.
            if (spec.instrumentType == InstrumentType.FTMS)
            {
                sb.Append("FT");
            }
            else if (spec.instrumentType == InstrumentType.ITMS)
            {
                sb.Append("IT");
            }
            else if (spec.instrumentType == InstrumentType.ASTMS)
            {
                sb.Append("AST");
            }
            else
            {
                sb.Append(spec.instrumentType);
            }
            sb.Append("	");
            sb.Append(spec.ionInjectionTime);
            sb.Append("	");
            sb.Append(spec.activationType);
            sb.Append("	");
            sb.Append(spec.activationCenter);
            sb.Append("	");
            sb.Append(spec.nce);
            sb.Append("	");
            // A monoisotopic m/z of 1e-10 or less counts as unset, and activationCenter is written
            // in its place.
            sb.Append(spec.monoIsotopicMz > 1e-10 ? spec.monoIsotopicMz : spec.activationCenter);
            sb.Append("	");
            sb.Append(spec.upperCharge);
            sb.Append("	");
            sb.Append(spec.lowerCharge);
            sb.Append("	");
            sb.Append(spec.activationWindow);
            sb.Append("	");
            sb.Append(spec.PeakNum);
            sb.Append("	");
            sb.Append(startPos);
            sb.Append("	");
            sb.Append(endPos);
            mscsvWriter.WriteLine(sb.ToString());
        }

        /// <summary>
        /// MS1 rows put placeholders in the precursor fields: PrecursorScan -1, an empty
        /// activationType and activationCenter 0. NCE, monoIsotopicMz, both charges and
        /// activationWindow get -1. This keeps the header's 16 columns, or 17 with FAIMS.
        /// </summary>
        public void WriteSpectrumMSCSV(MS spec, long startPos, long endPos)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(spec.scanNo);
            sb.Append("	");
            if (pars.FAIMSFlag)
            {
                sb.Append(spec.FAIMSVoltage);
                sb.Append("	");
            }
            sb.Append(-1);
            sb.Append("	");
            sb.Append(spec.retentionTime);
            sb.Append("	");
            sb.Append(spec.spectrumType);
            sb.Append("	");
            if (spec.instrumentType == InstrumentType.FTMS)
            {
                sb.Append("FT");
            }
            else if (spec.instrumentType == InstrumentType.ITMS)
            {
                sb.Append("IT");
            }
            else if (spec.instrumentType == InstrumentType.ASTMS)
            {
                sb.Append("AST");
            }
            else
            {
                sb.Append(spec.instrumentType);
            }
            sb.Append("	");
            sb.Append(spec.ionInjectionTime);
            sb.Append("	");
            sb.Append("	");
            sb.Append(0);
            sb.Append("	");
            sb.Append(-1);
            sb.Append("	");
            sb.Append(-1);
            sb.Append("	");
            sb.Append(-1);
            sb.Append("	");
            sb.Append(-1);
            sb.Append("	");
            sb.Append(-1);
            sb.Append("	");
            sb.Append(spec.PeakNum);
            sb.Append("	");
            sb.Append(startPos);
            sb.Append("	");
            sb.Append(endPos);
            mscsvWriter.WriteLine(sb.ToString());
        }


        /// <summary>
        /// Uses the same layout as the .diapeaks record: scanNo, PeakNum, masses as doubles, then
        /// intensities as 4-byte floats.
        /// </summary>
        public void WriteSpectrumPeaksByWIN(MS spec, BinaryWriter writer)
        {
            writer.Write(spec.scanNo);
            writer.Write(spec.PeakNum);
            foreach (double mass in spec.masses)
                writer.Write(mass);
            foreach (float intensity in spec.intensities)
                writer.Write(intensity);
        }
    }

}
