/*
 * Turns spectra from a raw file into one binary peak file and a tab-separated index, writing a
 * completion marker only when the caller finishes. Setting RawFilePath resolves the output folder
 * and base name and removes any old marker, and the constructor then opens both outputs and writes
 * the header. Each Write fills in missing or negative-mode MS2 charges, appends the peak block,
 * and then adds an index row whose start and end offsets are the peak file's length measured
 * around that block. Rows take one of two layouts, MS1 or MS2, but both keep the same fifteen
 * columns. Close, Drop and Finish all share one isOpen guard.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;


namespace Xtract
{
    /// <summary>
    /// 实现提取出质谱信息并写到不同的文件里：msb、mscsv 两个文件，以及一个行为标志文件(.xtract)
    /// msb 是质谱数据文件，原始peak列表，二进制格式，提高读取速度
    /// mscsv 管理msb文件中每个谱图的信息，包括在msb文件中的读取位置
    /// </summary>
    public class SpectraWriterMSB
    {

        /// <summary>
        /// Set true by the constructor and cleared by the first Close, so later calls do nothing.
        /// </summary>
        public bool isOpen = false;
        public RawInfo rawInfo;
        /// <summary>
        /// Read only when filling MS2 charges for DIA data, so it must be set before such spectra
        /// are written.
        /// </summary>
        public RawExpInfo currentRawExpInfo;
        private string _rawFilePath = "";

        public Params pars;

        public string RawFilePath
        {
            get { return _rawFilePath; }
            // pars has to be assigned before this setter runs, because it reads pars.OutputPath to
            // override the folder taken from the path.
            set
            {
                _rawFilePath = value;
                var tmp = SplitPath(_rawFilePath);
                outputPath = tmp.Item1;
                pureFileName = tmp.Item2;
                if(pars.OutputPath.Length > 0)
                {
                    outputPath = pars.OutputPath;
                }
                //每次对设置RawFilePath赋值时都会删除上次的xtract文件
                string xtractFilePath = Path.Combine(outputPath, pureFileName + ".xtract");
                if (File.Exists(xtractFilePath))
                {
                    File.Delete(xtractFilePath);
                }

            }
        }
        public string pureFileName = "";
        public string outputPath = "";

        private BinaryWriter peaksWriter; //写出其他修改的质谱二进制文件
        private StreamWriter mscsvWriter; //写出各个质谱的管理信息

        public SpectraWriterMSB(string rawFilePath, Params _pars, RawInfo _rawinfo)
        {

            isOpen = true;
            pars = _pars;
            rawInfo = _rawinfo;
            // Going through the property fills outputPath and pureFileName, which the file names
            // below rely on.
            RawFilePath = rawFilePath;
            // The .msb and .mscsv names keep the raw file's extension, e.g. run.raw becomes
            // run.raw.msb, unlike the marker, which uses the bare base name.
            peaksWriter = new BinaryWriter(File.Open(Path.Combine(outputPath, Path.GetFileName(RawFilePath)) + ".msb", FileMode.Create));
            mscsvWriter = new StreamWriter(Path.Combine(outputPath, Path.GetFileName(RawFilePath)) + ".mscsv");

            WriteMSCSVHeader(mscsvWriter);
        }

        /// <summary>
        /// Releases the writers if the object is collected while still open; after Close it does
        /// nothing.
        /// </summary>
        ~SpectraWriterMSB()
        {
            Close();
        }
        public void Close()
        {
            if (isOpen)
            {
                isOpen = false;
                peaksWriter.Close();
                mscsvWriter.Close();
            }
        }

        public void Drop()  //关闭文件，不写完成标志，不加入搜索流程
        {
            Close();
        }

        public void Finish()  //确认Peak文件完整写入，可加入搜索流程
        {
            Close();
            //如果xtract文件已经存在那么会覆盖
            File.Create(Path.Combine(outputPath, pureFileName + ".xtract")).Close();
            Utils.MyInfo("Output Files Completed!");
        }

        /// <summary>
        /// Only the last dot after the folder part is stripped, e.g. "D:/ms/a.b.raw" has its last
        /// '/' at 5 and last '.' at 9, giving ("D:/ms/", "a.b").
        /// </summary>
        public static Tuple<string, string> SplitPath(string fpath)  //分离得到路径与base文件名
        {
            int pos1 = fpath.Contains("\\") ? fpath.LastIndexOf('\\') + 1 : (fpath.Contains("/") ? fpath.LastIndexOf('/') + 1 :  0);
            int pos2 = fpath.LastIndexOf('.') >= pos1 ? fpath.LastIndexOf('.') :  fpath.Length;
            return Tuple.Create(fpath.Substring(0, pos1), fpath.Substring(pos1, pos2 - pos1));
        }

        /// <summary>
        /// Fifteen columns; the two WriteSpectrumMSCSV overloads must append fields in exactly this
        /// order.
        /// </summary>
        public void WriteMSCSVHeader(StreamWriter stream)
        {
            string line = "ScanNo\tPrecursorScan\tRetTime\tSpectrumType\tInstrumentType\tIonInjectionTime\tactivationType\tactivationCenter\tNCE\tmonoIsotopicMz\tupperCharge\tlowerCharge\tNumberofPeaks\tStartPos\tEndPos";
            stream.WriteLine(line);

        }

        public void Write(MS spec)
        {

            // Taken before anything is written so the index row records where this spectrum's
            // block starts.
            long startPos = peaksWriter.BaseStream.Length;

            if (spec.spectrumType == SpectrumType.MS2)
            {
                //我的peak定位，能避免未知charge的前体离子xml无法定位的问题
                if ((spec as TandemMS).upperCharge <= 0)
                {
                    // DIA data uses the isolation window's defaultCharge for both bounds; windowID
                    // must index currentRawExpInfo.isolationWindowInfos.
                    if (pars.diaFlag)
                    {
                        (spec as TandemMS).lowerCharge = (spec as TandemMS).upperCharge = currentRawExpInfo.isolationWindowInfos[spec.windowID].defaultCharge;
                    }
                    else //DDA
                    {
                        (spec as TandemMS).lowerCharge = pars.lowerCharge;
                        (spec as TandemMS).upperCharge = pars.upperCharge;
                    }
                }
                //反转负离子模式的charge
                if (!spec.polarity)
                {
                    // The swap keeps lower below upper after negation, e.g. 1..3 becomes -3..-1.
                    var tmpCharge = (spec as TandemMS).lowerCharge;
                    (spec as TandemMS).lowerCharge = -(spec as TandemMS).upperCharge;
                    (spec as TandemMS).upperCharge = -tmpCharge;
                }
            }
            WriteSpectrumPeaksByWIN(spec, peaksWriter);
            long endPos = peaksWriter.BaseStream.Length;
            // MS1 spectra get the MS1 row layout; anything else is treated as TandemMS.
            if (spec.spectrumType == SpectrumType.MS1)
            {
                WriteSpectrumMSCSV(spec, startPos, endPos);
            }
            else
            {
                WriteSpectrumMSCSV(spec as TandemMS, startPos, endPos);
            }

        }

        public void WriteSpectrumMSCSV(TandemMS spec, long startPos, long endPos)
        {
            StringBuilder line = new StringBuilder();

            line.Append(spec.scanNo);
            line.Append("\t");
            line.Append(spec.precursorScan);
            line.Append("\t");
            line.Append(spec.retentionTime);
            line.Append("\t");
            line.Append(spec.spectrumType);
            line.Append("\t");
            // FTMS and ITMS are shortened to FT and IT; any other instrument type is written by
            // its enum name.
            if (spec.instrumentType == InstrumentType.FTMS)
            {
                line.Append("FT");
            }
            else if (spec.instrumentType == InstrumentType.ITMS)
            {
                line.Append("IT");
            }
            else
            {
                line.Append(spec.instrumentType);
            }

            line.Append("\t");
            line.Append(spec.ionInjectionTime);
            line.Append("\t");
            line.Append(spec.activationType);
            line.Append("\t");
            line.Append(spec.activationCenter);
            line.Append("\t");
            line.Append(spec.nce);
            line.Append("\t");
            //有时会存在ApexPosition == 0的质谱,统一使用activationCenter代替
            line.Append(spec.monoIsotopicMz > 1e-10 ? spec.monoIsotopicMz : spec.activationCenter);
            line.Append("\t");
            // Upper charge comes before lower, matching the header.
            line.Append(spec.upperCharge);
            line.Append("\t");
            line.Append(spec.lowerCharge);
            line.Append("\t");
            line.Append(spec.PeakNum);
            line.Append("\t");
            line.Append(startPos);
            line.Append("\t");
            line.Append(endPos);
            mscsvWriter.WriteLine(line.ToString());
        }

        //MS1也存为TandemMS，准前体为-1，方便后续代码管理
        public void WriteSpectrumMSCSV(MS spec, long startPos, long endPos)
        {
            StringBuilder line = new StringBuilder();
            line.Append(spec.scanNo);
            line.Append("\t");
            // -1 fills the PrecursorScan column.
            line.Append(-1);
            line.Append("\t");
            line.Append(spec.retentionTime);
            line.Append("\t");
            line.Append(spec.spectrumType);
            line.Append("\t");
            if (spec.instrumentType == InstrumentType.FTMS)
            {
                line.Append("FT");
            }
            else if (spec.instrumentType == InstrumentType.ITMS)
            {
                line.Append("IT");
            }
            else
            {
                line.Append(spec.instrumentType);
            }

            line.Append("\t");
            line.Append(spec.ionInjectionTime);
            line.Append("\t");
            // This second tab leaves the activationType column empty, so the 0 below falls under
            // activationCenter.
            line.Append("\t");
            //activationType 为空
            line.Append(0);
            // The four -1 values fill NCE, monoIsotopicMz, upperCharge and lowerCharge, keeping
            // the row at fifteen columns.
            line.Append("\t");
            line.Append(-1);
            line.Append("\t");
            line.Append(-1);
            line.Append("\t");
            line.Append(-1);
            line.Append("\t");
            line.Append(-1);
            line.Append("\t");
            // PeakNum, startPos and endPos sit in the same last three columns as in MS2 rows, so
            // one reader can locate either kind of block.
            line.Append(spec.PeakNum);
            line.Append("\t");
            line.Append(startPos);
            line.Append("\t");
            line.Append(endPos);
            mscsvWriter.WriteLine(line.ToString());
        }

        public void WriteSpectrumPeaksByWIN(MS spec, BinaryWriter writer) //二进制格式 ScanNo(UInt32)  PeakNum(UInt32)  masses(double[])  intensities(double[])
        {
            writer.Write(spec.scanNo);
            writer.Write(spec.PeakNum);
            // All masses are written before all intensities, so a reader splits the block after
            // PeakNum values.
            foreach (var tmp in spec.masses)
            {
                writer.Write(tmp);
            }
            foreach(var tmp in spec.intensities)
            {
                writer.Write(tmp);
            }
        }
    }
}
