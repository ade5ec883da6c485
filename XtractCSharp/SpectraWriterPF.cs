/*
 * Writes spectra in a binary layout split by level: MS1 peaks go to a .pf1 file, MS2 and MS3 peaks
 * go to an _HCDAST.pf2 file, and each record's scan number and start offset go to a matching idxL
 * index. The constructor sets RawFilePath, which works out the output folder and base name and
 * deletes any old .xtract completion flag, and then creates the four files. The header is written
 * first, so record offsets fall after it. WriteSpectrumBINFooter needs the writers open, so it
 * comes before Finish. Finish closes them and creates the flag, and Drop closes them without one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace XtractCSharp
{
    public class SpectraWriterPF
    {
        /// <summary>
        /// The constructor sets this and the first Close clears it, so later calls to Close or
        /// Drop, and the finalizer, do nothing.
        /// </summary>
        public bool isOpen = false;

        public RawInfo rawInfo;

        /// <summary>
        /// Write reads this only in DIA mode, to look up a window's default charge, so it must be
        /// set before such spectra arrive.
        /// </summary>
        public RawExpInfo currentRawExpInfo;

        public Params pars;

        #region pared_file
        private BinaryWriter pf1Writer;
        private BinaryWriter pf1idxLWriter;
        private BinaryWriter pf2Writer;
        private BinaryWriter pf2idxLWriter;

        #endregion

        List<long> all_addr = new List<long>();

        private string _rawFilePath = "";

        public string RawFilePath
        {
            get
            {
                return _rawFilePath;
            }
            set
            {
                _rawFilePath = value;


                // Example: "D:\data\run1.raw" gives the directory "D:\data\" and the base name
                // "run1". The base name names the flag file and goes into the binary header.
                Tuple<string, string> parts = SplitPath(_rawFilePath);
                outputPath = parts.Item1;
                pureFileName = parts.Item2;

                // A non-empty OutputPath replaces the raw file's directory for the flag and,
                // through the constructor, for all four data files.
                if (pars.OutputPath.Length > 0) outputPath = pars.OutputPath;

                // Deleting an old flag at setup keeps a run that stops before Finish from looking
                // complete.
                string resultPath = Path.Combine(outputPath, pureFileName + ".xtract");

                // 删除上一个.xtract文件
                try
                {
                    if (File.Exists(resultPath))
                    {
                        File.Delete(resultPath);
                    }
                }
                catch (Exception)
                {
                }

            }
        }

        public string pureFileName = "";
        public string outputPath = "";

        public SpectraWriterPF(string rawFilePath, Params _pars, RawInfo _rawinfo)
        {
            isOpen = true;
            pars = _pars;
            rawInfo = _rawinfo;

            // The setter reads pars, so pars must be assigned before this line.
            RawFilePath = rawFilePath;

            // -- find right position {
            int last_dot_index = rawFilePath.LastIndexOf(".");
            // The data files are named from this base name, which drops the last extension and
            // splits on the platform's separator characters rather than going through SplitPath.
            string s0 = last_dot_index > -1 ? rawFilePath.Substring(0, last_dot_index) : rawFilePath;
            int last_slash_index = s0.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
            string orig_file_pure_name = last_slash_index > -1 ? s0.Substring(last_slash_index + 1) : s0;
            // } -- find right position



            if (outputPath.Length > 0 && outputPath[outputPath.Length - 1] != Path.DirectorySeparatorChar) outputPath = outputPath + Path.DirectorySeparatorChar;

            // ms1{writer}
            pf1Writer = new BinaryWriter(File.Open(outputPath + orig_file_pure_name + ".pf1", FileMode.Create));
            pf1idxLWriter = new BinaryWriter(File.Open(outputPath + orig_file_pure_name + ".pf1idxL", FileMode.Create));
            // ms2{writer}
            pf2Writer = new BinaryWriter(File.Open(outputPath + orig_file_pure_name + "_HCDAST.pf2", FileMode.Create));
            pf2idxLWriter = new BinaryWriter(File.Open(outputPath + orig_file_pure_name + "_HCDAST.pf2idxL", FileMode.Create));
        }
        ~SpectraWriterPF()
        {

            Close();
        }

        public void Close()
        {

            if (isOpen)
            {
                isOpen = false;

                // A writer is null when the constructor failed before opening its file.
                pf1Writer?.Close();
                pf1idxLWriter?.Close();
                pf2Writer?.Close();
                pf2idxLWriter?.Close();
            }


        }

        public void Drop()
        {

            Close();
        }

        public void Finish()
        {

            Close();

            // The flag is created only after Close, so the data files are flushed when it appears.
            // A failure to create it is ignored.
            string pre = Path.Combine(outputPath, pureFileName + ".xtract");


            try
            {
                File.Create(pre).Close();
            }
            catch (Exception)
            {
            }

            Utils.MyInfo("Output Files Completed!");
        }

        /// <summary>
        /// 返回 directory and file name (without extension)
        /// </summary>
        /// <param name="fpath"></param>
        /// <returns></returns>
        public static Tuple<string, string> SplitPath(string fpath)
        {
            // A backslash anywhere takes priority over a slash. p_s is the index just past the
            // last separator, or 0 when there is none.
            int p_s = fpath.Contains("\\") ? fpath.LastIndexOf('\\') + 1 :
                      fpath.Contains("/") ? fpath.LastIndexOf('/') + 1 : 0;

            // A dot before p_s belongs to a folder, so "a.b\run" keeps "run" whole and removes no
            // extension.
            int p_e = fpath.LastIndexOf('.') >= p_s ? fpath.LastIndexOf('.') : fpath.Length; // 找到最后一个.的位置，该位置及之后的字符为后缀，不计入pureFileName

            return Tuple.Create(fpath.Substring(0, p_s), fpath.Substring(p_s, p_e - p_s));

        }

        public void Write(MS spec)
        {
            // 设置MSType
            if (spec.spectrumType == SpectrumType.MS1)
                spec.msType = 1;
            else if (spec.spectrumType == SpectrumType.MS2 || spec.spectrumType == SpectrumType.MS3)
            {

                spec.msType = 2;
                if (spec.spectrumType == SpectrumType.MS3) spec.msType = 3;

                // A non-positive upper charge marks the charge as unknown. DIA mode uses the
                // window series' default charge for both bounds, and otherwise the parameter range
                // is used.
                if (((TandemMS)spec).upperCharge <= 0)
                {
                    if (pars.diaFlag)
                    {

                        ((TandemMS)spec).lowerCharge = ((TandemMS)spec).upperCharge = currentRawExpInfo.windowSeries[spec.seriesID].defaultCharge;
                    }
                    else
                    {

                        ((TandemMS)spec).lowerCharge = pars.lowerCharge;
                        ((TandemMS)spec).upperCharge = pars.upperCharge;
                    }
                }

                // For negative polarity the range is negated and swapped, so lower stays below
                // upper: 2..4 becomes -4..-2.
                if (spec.polarity == false)
                {
                    int tmp = ((TandemMS)spec).lowerCharge;
                    ((TandemMS)spec).lowerCharge = -((TandemMS)spec).upperCharge;
                    ((TandemMS)spec).upperCharge = -tmp;
                }
            }

            // 写谱图
            if (spec.spectrumType == SpectrumType.MS1)
            {

                // The stream length before the write is the record's absolute offset, header bytes
                // included, and the index stores it. Spectra of any type other than MS1, MS2 or
                // MS3 are written nowhere.
                long startPos = pf1Writer.BaseStream.Length;
                WriteSpectrumPeaksByWIN(spec, pf1Writer);
                WriteSpectrumMSCSV(spec, startPos);


            }
            else if (spec.spectrumType == SpectrumType.MS3 || spec.spectrumType == SpectrumType.MS2)
            {

                long startPos = pf2Writer.BaseStream.Length;
                WriteSpectrumPeaksByWIN((TandemMS)spec, pf2Writer);
                WriteSpectrumMSCSV((TandemMS)spec, startPos);
            }
        }

        /// <summary>
        /// Each index entry is the scan number followed by the 64-bit start offset of its record in
        /// the .pf2 file.
        /// </summary>
        public void WriteSpectrumMSCSV(TandemMS spec, long startPos)
        {
            // 谱图 idx 和地址
            pf2idxLWriter.Write(spec.scanNo);
            pf2idxLWriter.Write(startPos);
        }

        public void WriteSpectrumMSCSV(MS spec, long startPos)
        {
            // 谱图 idx 和地址
            pf1idxLWriter.Write(spec.scanNo);
            pf1idxLWriter.Write(startPos);
        }

        /// <summary>
        /// Writes the same header to both data files: a version int of 0, the UTF-8 byte length of
        /// pureFileName, then those bytes.
        /// </summary>
        public void WriteSpectrumBINHeader()
        {
            int version = 0;
            byte[] bname = Encoding.UTF8.GetBytes(pureFileName);
            pf1Writer.Write(version); // 版本号
            pf1Writer.Write(bname.Length);
            pf1Writer.Write(bname);

            pf2Writer.Write(version); // 版本号
            pf2Writer.Write(bname.Length);
            pf2Writer.Write(bname);

        }

        /// <summary>
        /// Each record holds the scan number, the peak count, the mass and intensity pairs
        /// interleaved as doubles, and then a trailer chosen by msType, which Write sets. A
        /// spectrum with any other msType gets no trailer.
        /// </summary>
        public void WriteSpectrumPeaksByWIN(MS spec, BinaryWriter writer)
        {

            //  id & peakNum
            writer.Write(spec.scanNo);
            writer.Write(spec.PeakNum);

            // 谱图质量和强度
            for (int i = 0; i < spec.PeakNum; i++)
            {
                writer.Write(spec.masses[i]);
                writer.Write((double)spec.intensities[i]);
            }

            if (spec.msType == 1)
            {
                // The MS1 trailer is fixed: an int 1, the retention time as a double, then another
                // int 1.
                int MS1_idx = 1;
                int mono_mass_num = 1;

                writer.Write(MS1_idx);
                writer.Write((double)spec.retentionTime);
                writer.Write(mono_mass_num);

            }
            else if (spec.msType == 2 || spec.msType == 3)
            {
                // The trailer lists one precursor, so the loop below runs once.
                int MS2_idx = 1;

                writer.Write(MS2_idx);

                for (int i = 0; i < MS2_idx; i++)
                {

                    double monoMz = 0.0;

                    // Only an exact zero counts as unknown, and in that case the activation center
                    // is written instead.
                    if (((TandemMS)spec).monoIsotopicMz != 0)
                    {
                        monoMz = ((TandemMS)spec).monoIsotopicMz;
                    }
                    else
                    {

                        monoMz = ((TandemMS)spec).activationCenter;
                    }

                    writer.Write(monoMz);
                    // Only the lower charge is stored, so a negative 2..4 range writes -4.
                    writer.Write(((TandemMS)spec).lowerCharge);
                }
            }

        }

        public void WriteSpectrumBINFooter(int ms1_scan_cnt, int ms2_scan_cnt)
        {
            // Overwrites the first four bytes, which WriteSpectrumBINHeader filled with the
            // version, with the scan count. The stream stays positioned there afterwards, so any
            // further write would overwrite the header.
            pf1Writer.Seek(0, SeekOrigin.Begin);
            pf1Writer.Write(ms1_scan_cnt);

            pf2Writer.Seek(0, SeekOrigin.Begin);
            pf2Writer.Write(ms2_scan_cnt);
        }
    }
}
