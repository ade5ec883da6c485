/*
 * Writes spectra to text output files (MS1, MS2, MS3, PFD, MGF and a tab-separated table header),
 * one file per extension and, when a single activation type is selected, one per activation and
 * instrument type. Setting RawFilePath derives the output directory and base name and deletes any
 * .xtract marker. Finish recreates that marker empty once every stream is closed, so its presence
 * signals finished output. Write drops zero-intensity peaks, asks GetAllOutputPaths which files
 * the spectrum belongs to and opens each file lazily with its header. It then hands the spectrum
 * to WriteSpectrum, which fixes charges and picks the format writer by file extension; Drop closes
 * and deletes the files instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace XtractCSharp
{
    public class SpectraWriter
    {
        public bool isOpen = true;

        public string pureFileName = "";
        public string outputPath = "";
        string _rawFilePath = "";
        /// <summary>
        /// The setter reads pars, so pars must be assigned first, as the constructor does. Example:
        /// "C:\d\a.raw" gives outputPath "C:\d\" and pureFileName "a", unless pars.OutputPath is
        /// non-empty, which replaces only the directory.
        /// </summary>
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

                // Removing the marker up front means a run that stops midway leaves no .xtract
                // file; any failure here is swallowed.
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

        /// <summary>
        /// Keyed by full output path; each writer is created on first use in Write, closed by
        /// Close, and Drop deletes files by these keys.
        /// </summary>
        public Dictionary<string, StreamWriter> outputFiles = new Dictionary<string, StreamWriter>();

        public Params pars = null;

        /// <summary>
        /// RawFilePath is assigned after pars because its setter reads pars.OutputPath; rawInfo is
        /// only read later, by WriteMSHeader.
        /// </summary>
        public SpectraWriter(string xmlFilePath, Params pars, RawInfo _rawinfo)
        {
            this.pars = pars;
            RawFilePath = xmlFilePath;

            rawInfo = _rawinfo;
        }
        ~SpectraWriter()
        {
            Close();
        }

        /// <summary>
        /// Closes every writer but keeps the dictionary entries so Drop can still find the paths;
        /// an error on one writer is logged and the rest are still closed.
        /// </summary>
        public void Close()
        {
            isOpen = false;
            foreach (var subfile in outputFiles.Values)
            {
                try
                {
                    subfile.Close();
                }
                catch (Exception e)
                {
                    Utils.MyError(e.Message);
                }
            }
        }
        /// <summary>
        /// Discards the output: closes the streams, then deletes each file this writer opened. No
        /// .xtract marker is created, so the run does not look complete.
        /// </summary>
        public void Drop()
        {
            Close();
            foreach (var fpath in outputFiles.Keys)
            {
                try
                {
                    if (File.Exists(fpath))
                    {
                        File.Delete(fpath);
                    }
                }
                catch (Exception e)
                {
                    Utils.MyError(e.Message);
                }
            }
        }
        /// <summary>
        /// All streams are closed, and so flushed, before the empty marker is created, so the
        /// marker only appears after the output is complete on disk.
        /// </summary>
        public void Finish()
        {
            Close();
            var xtractIdxFile = Path.Combine(outputPath, pureFileName + ".xtract");
            try
            {
                File.Create(xtractIdxFile).Close();
            }
            catch (Exception) { }//multi-thread conflict, just ignore

            Utils.MyInfo("Output Files Completed!");
        }

        /// <summary>
        /// Each extension in pars.exts yields at most one path, and the set merges duplicates, such
        /// as the single _HCDAST.mgf path produced for every extension that passes the filters when
        /// pfFlag and mgfFlag are both set.
        /// </summary>
        public HashSet<string> GetAllOutputPaths(MS spec)
        {
            HashSet<string> a = new HashSet<string>();
            foreach (ExtensionType e in pars.exts)
            {
                // MS1, MS2, PFD, MGF and MS3 apply only to their matching spectrum level;
                // extensions not named here apply to every level.
                if (e == ExtensionType.NONE || e == ExtensionType.MZML || e == ExtensionType.PFB || e == ExtensionType.PFC) continue;
                if (e == ExtensionType.MS1 && spec.spectrumType != SpectrumType.MS1) continue;
                if (e == ExtensionType.MS2 && spec.spectrumType != SpectrumType.MS2) continue;
                if (e == ExtensionType.PFD && spec.spectrumType != SpectrumType.MS2) continue;
                if (e == ExtensionType.MGF && spec.spectrumType != SpectrumType.MS2) continue;
                if (e == ExtensionType.MS3 && spec.spectrumType != SpectrumType.MS3) continue;

                if (pars.pfFlag && pars.mgfFlag)
                {
                    a.Add(Path.Combine(outputPath, string.Format("{0}_HCDAST.mgf", pureFileName)));
                }
                else if (pars.activationType == ActivationType.ALL || spec.spectrumType == SpectrumType.MS1)
                {
                    // With pureFileName "a", MGF gives "a.mgf" when all activation types are
                    // wanted; MS1 spectra always take this plain form.
                    a.Add(Path.Combine(outputPath, string.Format("{0}.{1}", pureFileName, e.ToString().ToLower())));
                }
                else
                {
                    // Reached only for spectra that are not MS1, so MS2 and MS3 spectra are taken
                    // to be TandemMS. Names take the form a.{activation}.{instrument}.ms2, and
                    // spectra whose activation type is NONE get no file here.
                    TandemMS spec2 = ((TandemMS)spec);
                    if (spec2.activationType != ActivationType.NONE)
                    {
                        a.Add(Path.Combine(outputPath, string.Format("{0}.{1}.{2}.{3}", pureFileName, spec2.activationType, spec2.instrumentType, e.ToString().ToLower())));
                    }
                }
            }
            return a;
        }



        /// <summary>
        /// Returns (directory with trailing separator, file name without last extension). Example:
        /// "C:\\d\\a.b.raw" gives ("C:\\d\\", "a.b"). Backslash takes precedence over slash. A dot
        /// inside a directory name is not taken as the file name's extension.
        /// </summary>
        public static Tuple<string, string> SplitPath(string fpath)
        {
            // With no separator i1 is 0, so "a.raw" gives ("", "a"); with no dot after i1, i2 is
            // the full length, so "d/a" gives ("d/", "a").
            int i1 = fpath.Contains("\\") ? fpath.LastIndexOf('\\') + 1 : (fpath.Contains("/") ? fpath.LastIndexOf('/') + 1 : 0);
            int i2 = fpath.LastIndexOf('.') >= i1 ? fpath.LastIndexOf('.') : fpath.Length;
            return Tuple.Create<string, string>(fpath.Substring(0, i1), fpath.Substring(i1, i2 - i1));
        }

        /// <summary>
        /// A spectrum with mismatched arrays, an unknown level or no peaks left after filtering is
        /// skipped with a warning and touches no file.
        /// </summary>
        public void Write(MS spec)
        {
            if (spec.PeakNum != spec.intensities.Count)
            {
                Utils.MyWarning($"The length of intensity array is not equal to mz array in scan {spec.scanNo}, Skipping...");
                return;
            }
            if (spec.spectrumType == SpectrumType.NONE)
            {
                Utils.MyWarning($"Cannot find ms level of scan {spec.scanNo}, Skipping...");
                return;
            }

            // The index advances only when nothing was removed, so consecutive near-zero peaks are
            // all dropped. Removing from both lists at the same index keeps each mass paired with
            // its intensity; the caller's spectrum is changed.
            for (int i = 0; i < spec.intensities.Count;)
            {
                if (spec.intensities[i] < 1e-10)
                {
                    spec.intensities.RemoveAt(i);
                    spec.masses.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }

            if (spec.PeakNum == 0)
            {
                Utils.MyWarning($"Find no peaks in scan {spec.scanNo}, Skipping...");
                return;
            }

            foreach (var fpath in GetAllOutputPaths(spec))
            {
                // new StreamWriter overwrites any existing file. The header is written only when
                // the file is first opened, and later spectra follow below it.
                if (!outputFiles.ContainsKey(fpath))
                {
                    outputFiles[fpath] = new StreamWriter(fpath);

                    if (fpath.EndsWith(".ms1") || fpath.EndsWith(".ms2") || fpath.EndsWith(".ms3"))
                    {
                        WriteMSHeader(outputFiles[fpath]);
                    }
                    else if (fpath.EndsWith(".mscsv"))
                    {
                        WriteMSCSVHeader(outputFiles[fpath]);
                    }
                }
                WriteSpectrum(spec, fpath, outputFiles[fpath]);
            }
        }

        public void WriteMSCSVHeader(StreamWriter stream)
        {
            stream.WriteLine("ScanNo\tCycleNo\tSeriesID\tPrecursorScan\tRetTime\tIonInjectionTime\tNumberofPeaks");
        }

        /// <summary>
        /// H records end in CRLF; instrument, duration and the DIA/DDA flag are written only when
        /// rawInfo is set.
        /// </summary>
        public void WriteMSHeader(StreamWriter stream)
        {
            stream.Write(string.Format("H\tCreationDate\t{0}\r\n", Utils.AscTime(DateTime.Now)));
            stream.Write(string.Format("H\tExtractor\t{0}\r\n", "xtract"));
            stream.Write(string.Format("H\tExtractorVersion\t{0}\r\n", "3.0.0" /*AssemblyVersion*/));
            stream.Write(string.Format("H\tComments\t{0}\r\n", "Owned by soldeNia Studio, 2014"));
            stream.Write(string.Format("H\tDataType\t{0}\r\n", pars.cent ? "Centroided" : "Profile"));
            if (rawInfo != null)
            {
                stream.Write(string.Format("H\tInstrument\t{0}\r\n", rawInfo.instrumentName));
                stream.Write(string.Format("H\tDuration\t{0}\r\n", rawInfo.duration));
                stream.Write(string.Format("H\t{0}\r\n", rawInfo.isDIA ? "DIA" : "DDA"));
            }
        }

        /// <summary>
        /// Charge fixes mutate the spectrum. Write calls this once per output path, so the same
        /// spectrum passes through it several times; a range already negated is left as it is.
        /// </summary>
        public void WriteSpectrum(MS spec, string fpath, StreamWriter stream)
        {
            // The lowerCharge >= 0 test keeps a later pass from mirroring again. A missing upper
            // charge (zero or less) is replaced before any mirroring.
            if ((spec.spectrumType == SpectrumType.MS2 || spec.spectrumType == SpectrumType.MS3) && ((TandemMS)spec).lowerCharge >= 0)
            {
                if (((TandemMS)spec).upperCharge <= 0)
                {
                    if (pars.diaFlag)
                    {//DIA 有precursor valid charge信息，可能为0，碰到这种情况用默认电荷2
                        ((TandemMS)spec).lowerCharge = ((TandemMS)spec).upperCharge = currentRawExpInfo.windowSeries[spec.seriesID].defaultCharge;
                    }
                    else
                    {
                        ((TandemMS)spec).lowerCharge = pars.lowerCharge;
                        ((TandemMS)spec).upperCharge = pars.upperCharge;
                    }
                }

                // Negative mode mirrors the range so it stays ascending. Example: 2..3 becomes
                // -3..-2. On the second path the range is already negative and the block is
                // skipped.
                if (!spec.polarity)
                {
                    int temp = ((TandemMS)spec).lowerCharge;
                    ((TandemMS)spec).lowerCharge = -((TandemMS)spec).upperCharge;
                    ((TandemMS)spec).upperCharge = -temp;
                }
            }

            // The format writer follows the path's extension. MGF is skipped when msType is 1, and
            // paths such as .mscsv match no branch.
            if (fpath.EndsWith(".ms1"))
            {
                WriteSpectrumMS1(spec, stream);
            }
            else if (fpath.EndsWith(".ms2"))
            {
                WriteSpectrumMS2((TandemMS)spec, stream);
            }
            else if (fpath.EndsWith(".pfd"))
            {
                WriteSpectrumPFD((TandemMS)spec, stream);
            }
            else if (fpath.EndsWith(".mgf") && spec.msType != 1)
            {
                WriteSpectrumMGF((TandemMS)spec, stream);
            }
            else if (fpath.EndsWith(".ms3"))
            {
                WriteSpectrumMS3((TandemMS)spec, stream);
            }
        }

        /// <summary>
        /// {0:D6} pads the scan to six digits and is used twice, so scan 123 gives
        /// "S\t000123\t000123". Each peak line comes from pars.peakFormat with mass, then
        /// intensity.
        /// </summary>
        public void WriteSpectrumMS1(MS spec, StreamWriter stream)
        {
            stream.Write(string.Format("S\t{0:D6}\t{0:D6}\r\n", spec.scanNo));
            stream.Write(string.Format("I\tNumberOfPeaks\t{0}\r\n", spec.PeakNum));
            stream.Write(string.Format("I\tRetTime\t{0:F6}\r\n", spec.retentionTime));
            stream.Write(string.Format("I\tIonInjectionTime\t{0:F6}\r\n", spec.ionInjectionTime));
            stream.Write(string.Format("I\tInstrumentType\t{0}\r\n", spec.instrumentType));
            if (pars.diaFlag)
            {
                stream.Write(string.Format("I\tCycle\t{0}\r\n", spec.cycleNo));
            }
            for (int i = 0; i < spec.PeakNum; i++)
            {
                stream.Write(string.Format(pars.peakFormat, spec.masses[i], spec.intensities[i]));
            }
        }

        /// <summary>
        /// Writes one full block per charge from lowerCharge to upperCharge, so a 2..3 range
        /// repeats the spectrum twice and a range with lower above upper writes nothing. The
        /// fill-ins below change the spectrum, so any writer called on it afterwards sees them.
        /// </summary>
        public void WriteSpectrumMS2(TandemMS spec, StreamWriter stream)
        {
            if (spec.monoIsotopicMz < 1e-10)
            {
                spec.monoIsotopicMz = spec.activationCenter;
            }
            if (spec.activationCenter < 1e-10)
            {
                spec.activationCenter = spec.monoIsotopicMz;
            }
            // Precursor m/z prefers the monoisotopic value when monoFlag is set and the value is
            // non-zero; otherwise it uses the activation center, each filled from the other above.
            double mh = pars.monoFlag && spec.monoIsotopicMz > 1e-10 ? spec.monoIsotopicMz : spec.activationCenter;
            for (int i = spec.lowerCharge; i <= spec.upperCharge; i++)
            {
                stream.Write(string.Format("S\t{0:D6}\t{0:D6}\t{1:G10}\r\n", spec.scanNo, mh));
                stream.Write(string.Format("I\tNumberOfPeaks\t{0}\r\n", spec.PeakNum));
                stream.Write(string.Format("I\tRetTime\t{0:F6}\r\n", spec.retentionTime));
                stream.Write(string.Format("I\tIonInjectionTime\t{0:F6}\r\n", spec.ionInjectionTime));
                stream.Write(string.Format("I\tActivationType\t{0}\r\n", spec.activationType));
                stream.Write(string.Format("I\tInstrumentType\t{0}\r\n", spec.instrumentType));
                stream.Write(string.Format("I\tPrecursorScan\t{0}\r\n", spec.precursorScan));
                stream.Write(string.Format("I\tActivationCenter\t{0:F2}\r\n", spec.activationCenter));
                stream.Write(string.Format("I\tMonoiosotopicMz\t{0:G10}\r\n", spec.monoIsotopicMz));
                if (pars.diaFlag)
                {
                    stream.Write(string.Format("I\tCycle\t{0}\r\n", spec.cycleNo));
                }
                if (pars.diaFlag)
                {
                    stream.Write(string.Format("I\tSeriesID\t{0}\r\n", spec.seriesID));
                }
                // The Z line holds the singly protonated mass: m/z times charge, minus one proton
                // mass for each charge beyond the first. Example: m/z 500 at charge 2 gives 1000
                // minus one proton mass; at charge 1 it is the m/z itself.
                stream.Write(string.Format("Z\t{0}\t{1:F6}\r\n", i, mh * i - (i - 1) * CalcParams.ATOM_MASS_PROTON));
                for (int j = 0; j < spec.PeakNum; j++)
                {
                    stream.Write(string.Format(pars.peakFormat, spec.masses[j], spec.intensities[j]));
                }
            }
        }

        /// <summary>
        /// Same block layout as MS2 but without the precursor scan, cycle and series lines. A zero
        /// monoisotopic m/z or activation center is not filled from the other.
        /// </summary>
        public void WriteSpectrumMS3(TandemMS spec, StreamWriter stream)
        {
            double mh = pars.monoFlag && spec.monoIsotopicMz > 1e-10 ? spec.monoIsotopicMz : spec.activationCenter;
            for (int i = spec.lowerCharge; i <= spec.upperCharge; i++)
            {
                stream.Write(string.Format("S\t{0:D6}\t{0:D6}\t{1:G10}\r\n", spec.scanNo, mh));
                stream.Write(string.Format("I\tNumberOfPeaks\t{0}\r\n", spec.PeakNum));
                stream.Write(string.Format("I\tRetTime\t{0:F6}\r\n", spec.retentionTime));
                stream.Write(string.Format("I\tIonInjectionTime\t{0:F6}\r\n", spec.ionInjectionTime));
                stream.Write(string.Format("I\tActivationType\t{0}\r\n", spec.activationType));
                stream.Write(string.Format("I\tInstrumentType\t{0}\r\n", spec.instrumentType));
                stream.Write(string.Format("I\tActivationCenter\t{0:F2}\r\n", spec.activationCenter));
                stream.Write(string.Format("I\tMonoiosotopicMz\t{0:G10}\r\n", spec.monoIsotopicMz));
                stream.Write(string.Format("Z\t{0}\t{1:F6}\r\n", i, mh * i - (i - 1) * CalcParams.ATOM_MASS_PROTON));
                for (int j = 0; j < spec.PeakNum; j++)
                {
                    stream.Write(string.Format(pars.peakFormat, spec.masses[j], spec.intensities[j]));
                }
            }
        }

        /// <summary>
        /// For each charge, an H section gives scan and retention time, activation and instrument
        /// type, and precursor scan with charge and precursor m/z; an M section of peaks follows.
        /// </summary>
        public void WriteSpectrumPFD(TandemMS spec, StreamWriter stream)
        {
            double mh = pars.monoFlag && spec.monoIsotopicMz > 1e-10 ? spec.monoIsotopicMz : spec.activationCenter;
            for (int i = spec.lowerCharge; i <= spec.upperCharge; i++)
            {
                stream.Write("H\r\n");
                stream.Write(string.Format("{0}\t{1:F6}\r\n", spec.scanNo, spec.retentionTime));
                stream.Write(string.Format("{0}\t{1}\r\n", spec.activationType, spec.instrumentType));
                stream.Write(string.Format("{0}\t{1}\t{2:G10}\r\n", spec.precursorScan, i, mh));
                stream.Write("M\r\n");
                for (int j = 0; j < spec.PeakNum; j++)
                {
                    stream.Write(string.Format(pars.peakFormat, spec.masses[j], spec.intensities[j]));
                }
            }
        }

        /// <summary>
        /// One BEGIN IONS/END IONS entry per charge. Example: file "a", scan 123, charge 2 gives
        /// TITLE=a.123.123.2.dta and CHARGE=2+. A mirrored charge -2 gives CHARGE=2-, and charge 0
        /// falls to the second branch as 0-.
        /// </summary>
        public void WriteSpectrumMGF(TandemMS spec, StreamWriter stream)
        {
            double mh = pars.monoFlag && spec.monoIsotopicMz > 1e-10 ? spec.monoIsotopicMz : spec.activationCenter;
            for (int i = spec.lowerCharge; i <= spec.upperCharge; i++)
            {
                stream.Write("BEGIN IONS\r\n");
                stream.Write(string.Format("TITLE={0}.{1}.{1}.{2}.dta\r\n", pureFileName, spec.scanNo, i));
                if (i > 0)
                {
                    stream.Write(string.Format("CHARGE={0}+\r\n", i));
                }
                else
                {
                    stream.Write(string.Format("CHARGE={0}-\r\n", -i));
                }
                stream.Write(string.Format("RTINSECONDS={0:F6}\r\n", spec.retentionTime));
                stream.Write(string.Format("PEPMASS={0:G10}\r\n", mh));
                for (int j = 0; j < spec.PeakNum; j++)
                {
                    stream.Write(string.Format(pars.peakFormat, spec.masses[j], spec.intensities[j]));
                }
                stream.Write("END IONS\r\n\r\n");
            }
        }
    }
}
