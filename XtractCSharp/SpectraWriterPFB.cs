/*
 * Writes spectra as they arrive to a binary .pfb file and a tab-separated .pfc index, both in the
 * output folder and named after the raw file without its extension. Each .pfb record holds a UTF-8
 * text block of scan metadata followed by the peaks. Its start offset is collected so
 * WriteSpectrumBINFooter can append a table of all offsets and patch the fixed header. The binary
 * file is well formed only if calls run in order: constructor, WriteSpectrumBINHeader, Write per
 * spectrum, WriteSpectrumBINFooter, then Finish, which closes both files and creates the .xtract
 * flag.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;

namespace XtractCSharp
{
    public class SpectraWriterPFB
    {
        public bool isOpen;
        public RawInfo rawInfo;
        public RawExpInfo currentRawExpInfo;
        public Params pars;
        private string _rawFilePath = "";
        /// <summary>
        /// The setter also sets outputPath and pureFileName, lets a non-empty pars.OutputPath
        /// replace the directory, and deletes a stale .xtract flag while ignoring errors. pars must
        /// be set first.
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
        /// <summary>
        /// Holds the start offset of each .pfb record in write order. WriteSpectrumBINFooter writes
        /// them out as a table of 8-byte values.
        /// </summary>
        private List<Int64> all_addr = new List<Int64>();
        private BinaryWriter peaksWriter;
        private StreamWriter mscsvWriter;
        public string pureFileName = "";
        public string outputPath = "";

        public SpectraWriterPFB(string rawFilePath, Params _pars, RawInfo _rawinfo)
        {
            isOpen = true;
            this.pars = _pars;
            this.rawInfo = _rawinfo;
            RawFilePath = rawFilePath;
            // Both separators end the directory part, as in SplitPath.
            int ldIndex = rawFilePath.LastIndexOf(".");
            // For "/data/run.raw" the extension is cut first to give "/data/run", and the part
            // after the last separator, "run", is taken below.
            string raw_base_path = ldIndex > -1 ? rawFilePath.Substring(0, ldIndex) : rawFilePath;
            int lsIndex = raw_base_path.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            var raw_simple_name = lsIndex > -1 ? raw_base_path.Substring(lsIndex + 1) : raw_base_path;
            // A separator is added because the file names below are built by plain string
            // concatenation.
            if (outputPath.Length > 0 && outputPath[outputPath.Length - 1] != Path.DirectorySeparatorChar)
            {
                outputPath += Path.DirectorySeparatorChar;
            }
            // These files go into outputPath, which is pars.OutputPath when set, and existing
            // files are replaced. No header is written here, so WriteSpectrumBINHeader must be
            // called before the first Write.
            peaksWriter = new BinaryWriter(File.Open(outputPath + raw_simple_name + ".pfb", FileMode.Create));
            mscsvWriter = new StreamWriter(outputPath + raw_simple_name + ".pfc");
            WriteMSCSVHeader(mscsvWriter);
        }
        ~SpectraWriterPFB()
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
        /// Closes the .pfb writer, so WriteSpectrumBINFooter has to run before Close or Finish.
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

        public void Drop()
        {
            Close();
        }
        /// <summary>
        /// Writes no footer, so the caller must already have called WriteSpectrumBINFooter. Closing
        /// first flushes both files before the flag is created.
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
                stream.WriteLine("ScanNo	FAIMS_Voltage	PrecursorScan	RetTime	SpectrumType	InstrumentType	IonInjectionTime	activationType	activationCenter	NCE	monoIsotopicMz	upperCharge	lowerCharge	activationWindow	NumberofPeaks	StartPos	EndPos");
            }
            else
            {
                stream.WriteLine("ScanNo	PrecursorScan	RetTime	SpectrumType	InstrumentType	IonInjectionTime	activationType	activationCenter	NCE	monoIsotopicMz	upperCharge	lowerCharge	activationWindow	NumberofPeaks	StartPos	EndPos");
            }
        }

        /// <summary>
        /// The msType set here is what WriteSpectrumPeaksByWIN reads: 1 for MS1, 2 for MS2 and 3
        /// for MS3. Other levels keep their existing msType.
        /// </summary>
        public void Write(MS spec)
        {
            if (spec.spectrumType == SpectrumType.MS1)
            {
                spec.msType = 1;
            }
            else if (spec.spectrumType == SpectrumType.MS2 || spec.spectrumType == SpectrumType.MS3)
            {
                spec.msType = 2;
                if (spec.spectrumType == SpectrumType.MS3)
                {
                    spec.msType = 3;
                }
                // Charges are filled only when upperCharge is 0 or less and lowerCharge is not
                // negative. They come from the window series' default when pars.diaFlag is on,
                // else from pars.lowerCharge..pars.upperCharge.
                if ((spec as TandemMS).upperCharge <= 0 && (spec as TandemMS).lowerCharge >= 0)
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
                // The lowerCharge check keeps an already negated range from flipping back: 2..4
                // becomes -4..-2 once, and a second pass leaves it alone.
                if (!spec.polarity && (spec as TandemMS).lowerCharge >= 0)
                {
                    int tmp = (spec as TandemMS).lowerCharge;
                    (spec as TandemMS).lowerCharge = -(spec as TandemMS).upperCharge;
                    (spec as TandemMS).upperCharge = -tmp;
                }
            }
            // Records are only appended, so the stream length gives each record's offsets. They
            // point past the 24-byte header when one was written.
            long startpos = peaksWriter.BaseStream.Length;
            WriteSpectrumPeaksByWIN(spec, peaksWriter);
            long endpos = peaksWriter.BaseStream.Length;
            // Every MS3 spectrum gets a row here. Levels other than MS1 to MS3 get a .pfb record
            // but no row.
            if (spec.spectrumType == SpectrumType.MS1)
            {
                WriteSpectrumMSCSV(spec, startpos, endpos);
            }
            else if (spec.spectrumType == SpectrumType.MS3 ||
                spec.spectrumType == SpectrumType.MS2)
            {
                WriteSpectrumMSCSV(spec as TandemMS, startpos, endpos);
            }
        }

        /// <summary>
        /// The monoIsotopicMz column falls back to activationCenter when its value is 1e-10 or
        /// less.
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
        /// MS1 rows leave PrecursorScan and the seven activation and charge fields empty, which
        /// keeps the header's column count.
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
            sb.Append("	");
            sb.Append("	");
            sb.Append("	");
            sb.Append("	");
            sb.Append("	");
            sb.Append("	");
            sb.Append(spec.PeakNum);
            sb.Append("	");
            sb.Append(startPos);
            sb.Append("	");
            sb.Append(endPos);
            mscsvWriter.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Writes 24 bytes: 4-byte zeros at offsets 0, 4 and 8, an 8-byte zero at 12 and a 4-byte
        /// zero at 20. WriteSpectrumBINFooter overwrites bytes 12 to 23, so this must be the first
        /// thing written to the .pfb.
        /// </summary>
        public void WriteSpectrumBINHeader()
        {
            Int32 n_file_version = 0;
            Int32 n_total_scan = 0;
            Int32 reserved = 0;
            Int64 meta_block_addr = 0;
            Int32 meta_block_size = 0;
            peaksWriter.Write(n_file_version);
            peaksWriter.Write(n_total_scan);
            peaksWriter.Write(reserved);
            peaksWriter.Write(meta_block_addr);
            peaksWriter.Write(meta_block_size);
        }
        /// <summary>
        /// Each record holds a 4-byte length, that many bytes of UTF-8 text, PeakNum, the masses as
        /// doubles, then the intensities widened to doubles.
        /// </summary>
        public void WriteSpectrumPeaksByWIN(MS spec, BinaryWriter writer)
        {
            all_addr.Add(writer.BaseStream.Position);
            // Analysis Info
            StringBuilder asb = new StringBuilder(5000);
            asb.Append(spec.scanNo).Append('\t');
            asb.Append(spec.msType).Append('\t');
            asb.Append(spec.retentionTime).Append('\t');
            asb.Append(spec.instrumentType.ToString());
            // Only msType 2 adds the precursor fields. With Write that means MS2 alone, so MS3
            // text holds just scan number, msType, retention time and instrument type.
            if (spec.msType == 2)
            {
                asb.Append('\t').Append((spec as TandemMS).lowerCharge).Append('\t');
                // Multiplies monoIsotopicMz by lowerCharge and subtracts (lowerCharge - 1) times
                // 1.0072764. m/z 500 at charge 2 gives 1000 - 1.0072764, about 998.9927 as a
                // float.
                var prec_mz = (float)((spec as TandemMS).monoIsotopicMz * (spec as TandemMS).lowerCharge) - ((spec as TandemMS).lowerCharge - 1) * 1.0072764f;
                asb.Append(prec_mz).Append('\t');
                asb.Append((spec as TandemMS).ionInjectionTime).Append('\t');
                asb.Append((float)(spec as TandemMS).activationCenter).Append('\t');
                asb.Append((spec as TandemMS).activationType.ToString()).Append('\t');
                asb.Append((spec as TandemMS).precursorScan).Append('\t');
                asb.Append((spec as TandemMS).activationWindow).Append('\t');
                asb.Append((spec as TandemMS).nce).Append('\t');
                asb.Append((spec as TandemMS).monoIsotopicMz);
            }
            // Convert it to a string
            string content = asb.ToString();

            // Convert the string to a byte array
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
            // The prefix counts bytes, not characters, so a reader can skip the text block
            // exactly.
            writer.Write(bytes.Length);
            writer.Write(bytes);
            writer.Write(spec.PeakNum);
            foreach (double mass in spec.masses)
                writer.Write(mass);
            foreach (float intensity in spec.intensities)
                writer.Write((double)intensity);
        }


        /// <summary>
        /// Appends the offset table at the current end, 8 bytes per record, then patches the header
        /// with metaAddr over bytes 12 to 19 and total_num over bytes 20 to 23. The stream is left
        /// positioned inside the header, so only Close may follow.
        /// </summary>
        public void WriteSpectrumBINFooter(int total_num)
        {
            long metaAddr = peaksWriter.BaseStream.Position;
            foreach (long scan_addr in all_addr)
            {
                peaksWriter.Write(scan_addr);
            }

            peaksWriter.Seek(12, SeekOrigin.Begin);
            peaksWriter.Write(metaAddr);
            peaksWriter.Write(total_num);
        }
    }

}
