/*
 * Writes the spectra extracted from one input file into text peak lists (MS1, MS2, MS3, PFD, MGF).
 * For each spectrum it picks target files from the requested formats, the spectrum's MS level and,
 * unless activation is ALL, its activation and instrument type. Output streams open lazily on the
 * first spectrum routed to them and are kept in outputFiles, keyed by path. A run feeds spectra
 * through Write and ends with either Finish, which closes the streams and creates an empty .xtract
 * marker, or Drop, which closes the streams and deletes every file written. Setting RawFilePath
 * first removes a marker left by an earlier run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Xtract
{
    public class SpectraWriter
    {

        string _rawFilePath = "";
        public string RawFilePath
        {
            get
            {
                return _rawFilePath;
            }
            set
            {
                // The folder, with its trailing separator, and the bare name come from the input
                // path; pars.OutputPath replaces the folder when set. This reads pars, so pars
                // must be assigned before this property.
                _rawFilePath = value;
                var t = SplitPath(_rawFilePath);
                outputPath = t.Item1;
                pureFileName = t.Item2;

                if (pars.OutputPath.Length > 0)
                {
                    outputPath = pars.OutputPath;
                }

                // The marker is deleted as soon as a new run starts on this input, so a leftover
                // marker cannot make unfinished outputs look complete.
                string ftarget = Path.Combine(outputPath, pureFileName + ".xtract");
                if (File.Exists(ftarget))
                {
                    File.Delete(ftarget);
                }
            }
        }

        public bool isOpen;
        public string pureFileName = "";
        public string outputPath = "";
        public RawInfo rawInfo;
        /// <summary>
        /// Must be set before a DIA MS2 spectrum without a charge is written, because WriteSpectrum
        /// looks up its isolation window by windowID.
        /// </summary>
        public RawExpInfo currentRawExpInfo;

        public Params pars;
        /// <summary>
        /// Keys are full output paths. Close closes the values and Drop deletes the files named by
        /// the keys.
        /// </summary>
        public Dictionary<string, StreamWriter> outputFiles = new Dictionary<string, StreamWriter>();

        public SpectraWriter(string xmlFilePath, Params pars, RawInfo _rawinfo)
        {
            this.isOpen = true;
            // pars is assigned before RawFilePath because the setter reads pars.OutputPath.
            this.pars = pars;
            this.RawFilePath = xmlFilePath;
            // rawInfo may be null; WriteMSHeader then leaves out the instrument, duration and
            // DIA/DDA lines.
            this.rawInfo = _rawinfo;
        }

        ~SpectraWriter()
        {
            // The finalizer closes any streams still open. After Finish or Drop this closes
            // writers that are already closed, which StreamWriter allows.
            this.Close();
        }

        /// <summary>
        /// Each stream is closed in its own try, so a failure is logged and the other streams still
        /// close; the entries stay in outputFiles.
        /// </summary>
        public void Close()
        {
            this.isOpen = false;
            foreach (var stream in outputFiles.Values)
            {
                try
                {
                    stream.Close();
                }
                catch (Exception ex)
                {
                    Utils.MyError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Only files opened for writing are deleted; the .xtract marker is left alone.
        /// </summary>
        public void Drop()
        {
            this.Close();
            foreach (var f in outputFiles.Keys)
            {
                try
                {
                    if (File.Exists(f))
                    {
                        File.Delete(f);
                    }
                }
                catch (Exception ex)
                {
                    Utils.MyError(ex.Message);
                }
            }
        }

        public void Finish()
        {
            this.Close();
            // The empty marker is created only after all streams are closed, so its presence means
            // the outputs are fully written.
            File.Create(Path.Combine(outputPath, pureFileName + ".xtract")).Close();
            Utils.MyInfo(string.Format("Output Files Completed!"));
        }

        /// <summary>
        /// A requested format is kept only for its own MS level: MS1 for MS1 spectra, MS2, PFD and
        /// MGF for MS2, and MS3 for MS3. A format not tested below is not filtered by level, and
        /// NONE is skipped.
        /// </summary>
        public HashSet<string> GetAllOutputPaths(MS spec)
        {
            HashSet<string> toWriteTargets = new HashSet<string>();
            foreach (var ext in pars.exts)
            {
                if (ext == ExtensionType.NONE)
                {
                    continue;
                }
                if (ext == ExtensionType.MS1 && spec.spectrumType != SpectrumType.MS1)
                {
                    continue;
                }
                if (ext == ExtensionType.MS2 && spec.spectrumType != SpectrumType.MS2)
                {
                    continue;
                }
                if (ext == ExtensionType.PFD && spec.spectrumType != SpectrumType.MS2)
                {
                    continue;
                }
                if (ext == ExtensionType.MGF && spec.spectrumType != SpectrumType.MS2)
                {
                    continue;
                }
                if (ext == ExtensionType.MS3 && spec.spectrumType != SpectrumType.MS3)
                {
                    continue;
                }
                // Unless activation is ALL, tandem spectra go to separate files named
                // name.activation.instrument.ext, and spectra with activation NONE are dropped.
                // MS1 spectra, and every spectrum under ALL, go to name.ext. The cast assumes
                // every non-MS1 spectrum is a TandemMS.
                if (pars.activationType != ActivationType.ALL  && spec.spectrumType != SpectrumType.MS1)
                {
                    TandemMS ms2 = (TandemMS)spec;
                    if (ms2.activationType == ActivationType.NONE)
                    {
                        continue;
                    }
                    toWriteTargets.Add(Path.Combine(outputPath, string.Format("{0}.{1}.{2}.{3}", pureFileName, ms2.activationType, ms2.instrumentType, ext.ToString().ToLower())));
                }
                else
                {
                    toWriteTargets.Add(Path.Combine(outputPath, string.Format("{0}.{1}", pureFileName, ext.ToString().ToLower())));
                }

            }
            return toWriteTargets;
        }

        public static Tuple<string, string> SplitPath(string fpath)
        {
            // Splits at the last backslash if there is one, otherwise at the last slash. The
            // extension is cut at the last dot only when that dot is in the file name:
            // C:\data\run.raw gives (C:\data\, run), dir.v2/run gives (dir.v2/, run), and run
            // gives ("", run).
            int startIdx = fpath.Contains(@"\") ? fpath.LastIndexOf('\\') + 1 : fpath.Contains(@"/") ? fpath.LastIndexOf('/') + 1 : 0;
            int endIdx = fpath.LastIndexOf('.') >= startIdx ? fpath.LastIndexOf('.') : fpath.Length;
            return Tuple.Create(fpath.Substring(0, startIdx), fpath.Substring(startIdx, endIdx - startIdx));
        }

        public void Write(MS spec)
        {
            // A spectrum whose intensity list does not match its peak count, or whose MS level is
            // unknown, is skipped with a warning instead of being written.
            if (spec.PeakNum != spec.intensities.Count)
            {
                Utils.MyWarning(String.Format("The length of intensity array is not equal to mz array in scan {0}, Skipping...", spec.scanNo));
                return;
            }
            if (spec.spectrumType == SpectrumType.NONE)
            {
                Utils.MyWarning(String.Format("Cannot find ms level of scan {0}, Skipping...", spec.scanNo));
                return;
            }

            // remove 0
            for (int i = 0; i < spec.intensities.Count; i++)
            {
                // Near-zero intensities and their masses are removed together, keeping the two
                // lists aligned. The inner loop is needed because RemoveAt moves the next peak
                // into index i; for example, intensities [0, 0, 7] lose both zeros at i = 0 and
                // leave [7]. spec is changed in place.
                while(i < spec.intensities.Count && spec.intensities[i] < 1e-10)
                {
                    spec.intensities.RemoveAt(i);
                    spec.masses.RemoveAt(i);
                }
            }

            // Checked after the zero removal, so a spectrum of only zero peaks is skipped as well.
            if (spec.PeakNum == 0)
            {
                Utils.MyWarning(String.Format("Find no peaks in scan {0}, Skipping...", spec.scanNo));
                return;
            }

            foreach (var filePath in GetAllOutputPaths(spec))
            {
                if (!outputFiles.ContainsKey(filePath))
                {
                    // A writer is created the first time a path comes up, and its header is
                    // written only then; new StreamWriter(path) overwrites any existing file.
                    this.outputFiles[filePath] = new StreamWriter(filePath);
                    if (filePath.EndsWith(".ms1") || filePath.EndsWith(".ms2") || filePath.EndsWith(".ms3"))
                    {
                        this.WriteMSHeader(outputFiles[filePath]);
                    }
                    else if (filePath.EndsWith(".mscsv"))
                    {
                        this.WriteMSCSVHeader(outputFiles[filePath]);
                    }
                }
                // The same spec is written once per target, and the first WriteSpectrum call may
                // already have changed its charges.
                this.WriteSpectrum(spec, filePath, outputFiles[filePath]);
            }
        }

        public void WriteMSCSVHeader(StreamWriter stream)
        {
            stream.WriteLine(string.Format("ScanNo\tCycleNo\tWindowNo\tPrecursorScan\tRetTime\tIonInjectionTime\tNumberofPeaks"));
        }

        public void WriteMSHeader(StreamWriter stream)
        {
            // Lines end in an explicit CRLF rather than WriteLine, so the line ending does not
            // depend on the platform.
            stream.Write(String.Format("H\tCreationDate\t{0}\r\n", Utils.AscTime(DateTime.Now)));
            stream.Write(String.Format("H\tExtractor\t{0}\r\n", "xtract"));
            stream.Write(String.Format("H\tExtractorVersion\t{0}\r\n", "3.0.0"));
            stream.Write(String.Format("H\tComments\t{0}\r\n", "Owned by soldeNia Studio, 2014"));
            stream.Write(String.Format("H\tDataType\t{0}\r\n", pars.cent ? "Centroided" : "Profile"));
            stream.Write(String.Format("H\tVendor\tThermo\r\n"));
            if(rawInfo != null)
            {
                stream.Write(String.Format("H\tInstrument\t{0}\r\n", rawInfo.instrumentName));
                stream.Write(String.Format("H\tDuration\t{0}\r\n", rawInfo.duration));
                stream.Write(String.Format("H\t{0}\r\n", rawInfo.isDIA ? "DIA" : "DDA"));
            }
        }

        public void WriteSpectrum(MS spec, String fpath, StreamWriter stream)
        {
            // Charges are filled in only for MS2 spectra whose lowerCharge is at least 0; an
            // upperCharge of 0 or less means no charge was given. DIA spectra take their window's
            // default charge, and DDA spectra take the configured range.
            if(spec.spectrumType == SpectrumType.MS2 && ((TandemMS)spec).lowerCharge >= 0)
            {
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
                // For negative polarity the range is negated and swapped so lower stays at or
                // below upper, e.g. 2..3 becomes -3..-2; the per-charge loops rely on that order.
                // With an upper charge of at least 1, lowerCharge turns negative, so calls for the
                // same spectrum's other files skip this block and do not flip it back.
                if (!spec.polarity)
                {
                    int t = ((TandemMS)spec).lowerCharge;
                    ((TandemMS)spec).lowerCharge = -((TandemMS)spec).upperCharge;
                    ((TandemMS)spec).upperCharge = -t;
                }           
            }

            // The writer is chosen by file suffix; every non-MS1 writer casts to TandemMS.
            if(fpath.EndsWith(".ms1"))
            {
                this.WriteSpectrumMS1(spec, stream);
            }
            else if (fpath.EndsWith(".ms2"))
            {
                this.WriteSpectrumMS2((TandemMS)spec, stream);
            }
            else if (fpath.EndsWith(".pfd"))
            {
                this.WriteSpectrumPFD((TandemMS)spec, stream);
            }
            else if (fpath.EndsWith(".mgf"))
            {
                this.WriteSpectrumMGF((TandemMS)spec, stream);
            }
            else if (fpath.EndsWith(".ms3"))
            {
                this.WriteSpectrumMS3((TandemMS)spec, stream);
            }
        }

        public void WriteSpectrumMS1(MS spec, StreamWriter stream)
        {
            // The scan number appears twice, padded to six digits: scan 42 gives 000042 000042.
            stream.Write(String.Format("S\t{0:D6}\t{0:D6}\r\n", spec.scanNo));
            stream.Write(String.Format("I\tNumberOfPeaks\t{0}\r\n", spec.PeakNum));
            stream.Write(String.Format("I\tRetTime\t{0:F6}\r\n", spec.retentionTime));
            stream.Write(String.Format("I\tIonInjectionTime\t{0:F6}\r\n", spec.ionInjectionTime));
            stream.Write(String.Format("I\tInstrumentType\t{0}\r\n", spec.instrumentType));
            if (pars.diaFlag)
            {
                stream.Write(String.Format("I\tCycle\t{0}\r\n", spec.cycle));
            }

            for (int i = 0; i < spec.PeakNum; i++)
            {
                stream.Write(String.Format(pars.peakFormat, spec.masses[i], spec.intensities[i]));
            }
        }

        public void WriteSpectrumMS2(TandemMS spec, StreamWriter stream)
        {
            double mass = (pars.monoFlag && spec.monoIsotopicMz > 1e-10) ? spec.monoIsotopicMz : spec.activationCenter;

            if (spec.monoIsotopicMz < 1e-10) {
                spec.monoIsotopicMz = spec.activationCenter;
            }

            if (spec.activationCenter < 1e-10)
            {
                spec.activationCenter = spec.monoIsotopicMz;
            }

            
            // A full block is written for each candidate charge, so 2..3 writes the scan twice
            // with Z lines for 2 and 3; an empty range writes nothing.
            for (int c = spec.lowerCharge; c <= spec.upperCharge; c++)
            {
                stream.Write(String.Format("S\t{0:D6}\t{0:D6}\t{1:G10}\r\n", spec.scanNo, mass));
                stream.Write(String.Format("I\tNumberOfPeaks\t{0}\r\n", spec.PeakNum));
                stream.Write(String.Format("I\tRetTime\t{0:F6}\r\n", spec.retentionTime));
                stream.Write(String.Format("I\tIonInjectionTime\t{0:F6}\r\n", spec.ionInjectionTime));
                stream.Write(String.Format("I\tActivationType\t{0}\r\n", spec.activationType));
                stream.Write(String.Format("I\tInstrumentType\t{0}\r\n", spec.instrumentType));
                stream.Write(String.Format("I\tPrecursorScan\t{0}\r\n", spec.precursorScan));
                stream.Write(String.Format("I\tActivationCenter\t{0:F2}\r\n", spec.activationCenter));
                stream.Write(String.Format("I\tMonoiosotopicMz\t{0:G10}\r\n", spec.monoIsotopicMz));
                // Cycle and WindowID lines appear only in DIA mode.
                if (pars.diaFlag)
                {
                    stream.Write(String.Format("I\tCycle\t{0}\r\n", spec.cycle));
                }
                if (pars.diaFlag)
                {
                    stream.Write(String.Format("I\tWindowID\t{0}\r\n", spec.windowID));
                }
                // The Z mass is mass times c minus (c - 1) protons, the singly protonated mass:
                // for c = 1 it equals mass, and m/z 500 at c = 2 gives 1000 minus one proton mass.
                stream.Write(String.Format("Z\t{0}\t{1:F6}\r\n", c, mass * c - (c - 1) * CalcParams.ATOM_MASS_PROTON));
                
                for (int i = 0; i < spec.PeakNum; i++)
                {
                    stream.Write(String.Format(pars.peakFormat, spec.masses[i], spec.intensities[i]));
                }
            }
        }

        public void WriteSpectrumMS3(TandemMS spec, StreamWriter stream)
        {
            double mass = (pars.monoFlag && spec.monoIsotopicMz > 1e-10) ? spec.monoIsotopicMz : spec.activationCenter;
            for (int c = spec.lowerCharge; c <= spec.upperCharge; c++)
            {
                stream.Write(String.Format("S\t{0:D6}\t{0:D6}\t{1:G10}\r\n", spec.scanNo, mass));
                stream.Write(String.Format("I\tNumberOfPeaks\t{0}\r\n", spec.PeakNum));
                stream.Write(String.Format("I\tRetTime\t{0:F6}\r\n", spec.retentionTime));
                stream.Write(String.Format("I\tIonInjectionTime\t{0:F6}\r\n", spec.ionInjectionTime));
                stream.Write(String.Format("I\tActivationType\t{0}\r\n", spec.activationType));
                stream.Write(String.Format("I\tInstrumentType\t{0}\r\n", spec.instrumentType));
                stream.Write(String.Format("I\tActivationCenter\t{0:F2}\r\n", spec.activationCenter));
                stream.Write(String.Format("I\tMonoiosotopicMz\t{0:G10}\r\n", spec.monoIsotopicMz));
                stream.Write(String.Format("Z\t{0}\t{1:F6}\r\n", c, mass * c - (c - 1) * CalcParams.ATOM_MASS_PROTON));

                for (int i = 0; i < spec.PeakNum; i++)
                {
                    stream.Write(String.Format(pars.peakFormat, spec.masses[i], spec.intensities[i]));
                }
            }
        }

        public void WriteSpectrumPFD(TandemMS spec, StreamWriter stream)
        {
            double mass = (pars.monoFlag && spec.monoIsotopicMz > 1e-10) ? spec.monoIsotopicMz : spec.activationCenter;
            // Each charge gets an H block (scan and retention time, activation and instrument,
            // precursor scan, charge and mass) followed by M and the peaks; there is no closing
            // marker, so the next H starts the next entry.
            for (int c = spec.lowerCharge; c <= spec.upperCharge; c++)
            {
                stream.Write("H\r\n");
                stream.Write(String.Format("{0}\t{1:F6}\r\n", spec.scanNo, spec.retentionTime));
                stream.Write(String.Format("{0}\t{1}\r\n", spec.activationType, spec.instrumentType));
                stream.Write(String.Format("{0}\t{1}\t{2:G10}\r\n", spec.precursorScan, c, mass));
                stream.Write("M\r\n");

                for (int i = 0; i < spec.PeakNum; i++)
                {
                    stream.Write(String.Format(pars.peakFormat, spec.masses[i], spec.intensities[i]));
                }
            }
        }

        public void WriteSpectrumMGF(TandemMS spec, StreamWriter stream)
        {
            double mass = (pars.monoFlag && spec.monoIsotopicMz > 1e-10) ? spec.monoIsotopicMz : spec.activationCenter;
            for (int c = spec.lowerCharge; c <= spec.upperCharge; c++)
            {
                stream.Write("BEGIN IONS\r\n");
                // Unlike the other formats, the scan number here is not padded: scan 42 at charge
                // 2 gives run.42.42.2.dta.
                stream.Write(String.Format("TITLE={0}.{1}.{1}.{2}.dta\r\n", pureFileName, spec.scanNo, c));
                // The sign is written after the number: 2 gives 2+ and -2 gives 2-, while a charge
                // of 0 falls to the else branch and is written as 0-.
                if (c > 0)
                {
                    stream.Write(String.Format("CHARGE={0}+\r\n", c));
                }
                else
                {
                    stream.Write(String.Format("CHARGE={0}-\r\n", -c));
                }
                stream.Write(String.Format("RTINSECONDS={0:F6}\r\n", spec.retentionTime));
                stream.Write(String.Format("PEPMASS={0:G10}\r\n", mass));
                for (int i = 0; i < spec.PeakNum; i++)
                {
                    stream.Write(String.Format(pars.peakFormat, spec.masses[i], spec.intensities[i]));
                }
                // The blank line after END IONS separates one entry from the next.
                stream.Write("END IONS\r\n\r\n");
            }
        }

    }
}
