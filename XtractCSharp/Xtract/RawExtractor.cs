/*
 * Reads a Thermo raw file through the ThermoFisher CommonCore reader and writes its spectra
 * through one of three writers. Extract opens the file and builds RawInfo, either loaded from a
 * cached .rawInfo file or built from the run header and, in DIA mode, from the instrument method
 * text. It then walks every scan number from first to last, turning each into an MS or TandemMS
 * with ParseMS. Each tandem scan records the number of the most recent MS1 as its precursor scan.
 * In DIA mode, ExtractDIA groups MS2 scans into cycles by isolation window, holds MS1 scans until
 * the next MS2 arrives, and passes cycles, deconvolved when needed, to the DIA writer; Finish
 * saves RawInfo beside the raw file and finishes the writers, while a scan failure triggers Drop
 * before rethrowing.
 */
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.FilterEnums;
using ThermoFisher.CommonCore.Data.Interfaces;
using ThermoFisher.CommonCore.RawFileReader;
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Xtract
{
    /// <summary>
    /// A raw file extractor using ThermoFisher's dll to extract MS/MSn spectra and meta data.
    /// </summary>
    public class RawExtractor
    {
        /// <summary>
        /// Cleared by Drop, Close and Finish; only the constructor sets it to true.
        /// </summary>
        public bool isOpen = true;
        /// <summary>
        /// Scan number of the latest MS1 seen, shared by the normal and DIA paths; it stays -1
        /// until an MS1 appears, so tandem scans before any MS1 get -1 as their precursor scan.
        /// </summary>
        private int lastMS1No2DecidePrecursorScan = -1;
        /// <summary>
        /// Counter for renumbering deconvolved DIA spectra; ExtractDIA resets it to 1 and
        /// HandleEntireCycle increments it once per spectrum.
        /// </summary>
        private int newScanNo = 0;
        private string rawFilePath;
        private Params pars;
        private ThermoFisher.CommonCore.Data.Interfaces.IRawDataPlus rawFile;
        /// <summary>
        /// Only one of the three writers is created in a run: writer4DIA when diaFlag is set,
        /// otherwise writer4MSB when msbFlag is set, otherwise writer. The others stay null, hence
        /// the null checks in Drop, Close and Finish.
        /// </summary>
        private SpectraWriter writer;
        private SpectraWriterDIA writer4DIA;
        private SpectraWriterMSB writer4MSB;
        /// <summary>
        /// Built by ParseInstrumentData during Extract; Finish dumps it to disk, so Finish depends
        /// on Extract having reached that step.
        /// </summary>
        private RawInfo rawinfo;

        /// <summary>
        /// Create a raw extractor.
        /// </summary>
        public RawExtractor(Params pars, string rawFilePath)
        {
            // The raw file is not opened here; Extract opens it, so rawFile stays null until then.
            this.isOpen = true;
            this.pars = pars;
            this.rawFilePath = rawFilePath;
        }

        /// <summary>
        /// Close the writers and the file and delete all output files.
        /// </summary>
        public void Drop()
        {
            // Used by Extract and ExtractDIA when a scan fails to parse or write, so a failed run
            // leaves no partial output behind.
            this.isOpen = false;
            if (rawFile != null)
                rawFile.Dispose();
            if (writer != null)
                writer.Drop();
            if (writer4MSB != null)
                writer4MSB.Drop();
            if (writer4DIA != null)
                writer4DIA.Drop();
        }

        /// <summary>
        /// Close the writers and the file.
        /// </summary>
        public void Close()
        {
            this.isOpen = false;
            if (rawFile != null)
                rawFile.Dispose();
            if (writer != null)
                writer.Close();
            if (writer4MSB != null)
                writer4MSB.Close();
            if (writer4DIA != null)
                writer4DIA.Close();
        }

        /// <summary>
        /// After extracting, save meta data and close writers and the file.
        /// </summary>
        public void Finish()
        {
            //Ensure all resources are released
            rawinfo.DumpToFile(rawFilePath + ".rawInfo");
            // Runs after the .rawInfo dump above and releases in the same order as Close: the
            // reader first, then each writer that was created, finished rather than closed or
            // dropped.
            this.isOpen = false;
            if (rawFile != null)
                rawFile.Dispose();
            if (writer != null)
                writer.Finish();
            if (writer4MSB != null)
                writer4MSB.Finish();
            if (writer4DIA != null)
                writer4DIA.Finish();

            Utils.MyInfo("Extracted " + rawFilePath);
        }

        /// <summary>
        /// Parse Isolation Window information for Lumos DIA Data.
        /// </summary>
        private void ParseInstrumentLumosData()
        {
            // Reads the text of instrument method 1 line by line; each line is trimmed before
            // matching, so indentation and carriage returns do not affect the prefixes.
            var methodStr = rawFile.GetInstrumentMethod(1);
            var lines = methodStr.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();

                try {
                    // The duration is given in minutes and stored in seconds, e.g. "Method
                    // Duration (min)=60" gives 3600.
                    if (line.StartsWith("Method Duration (min)="))
                    {
                        string durationstr = line.Substring("Method Duration (min)=".Length).Trim();
                        rawinfo.duration = Convert.ToDouble(durationstr) * 60;
                    }
                    else if (line.StartsWith("Experiment"))
                    {
                        // An "Experiment" header starts an inner loop that fills one RawExpInfo
                        // from the following lines until the next "Experiment" line or the end of
                        // the text.
                        i++;
                        RawExpInfo expinfo = new RawExpInfo();
                        // Only MS2 experiments are kept. An "MSn Level =" line other than "MSn
                        // Level = 2" discards this experiment; the outer loop then goes on from
                        // the next line and acts only on duration and Experiment lines.
                        bool shouldAdd = true;
                        for (; i < lines.Length; i++)
                        {
                            line = lines[i].Trim();
                            if (line.StartsWith("Start Time (min) ="))
                            {
                                string starttimestr = line.Substring("Start Time (min) =".Length).Trim();
                                // Start and end times are also converted from minutes to seconds,
                                // e.g. 12.5 becomes 750.
                                expinfo.startRT = Convert.ToDouble(starttimestr) * 60;
                            }
                            else if (line.StartsWith("End Time (min) ="))
                            {
                                string endtimestr = line.Substring("End Time (min) =".Length).Trim();
                                expinfo.endRT = Convert.ToDouble(endtimestr) * 60;
                            }
                            else if (line.StartsWith("Collision Energy (%) ="))
                            {
                                string ncestr = line.Substring("Collision Energy (%) =".Length).Trim();
                                expinfo.nce = Convert.ToInt32(ncestr);
                            }
                            else if (line == ">>>>>>>>>>>>> Mass List Table <<<<<<<<<<<<<<")
                            {
                                // Skips forward to the table's column header row starting with
                                // "CompoundName|", then steps past it to the first data row.
                                for (; i < lines.Length && !lines[i].Trim().StartsWith("CompoundName|"); i++) ;
                                i++; //CompoundName|Formula|...
                                for (; i < lines.Length; i++)
                                {
                                    line = lines[i].Trim();
                                    if (line.StartsWith("Experiment"))
                                    {
                                        // Stepping back one line lets the enclosing loop's i++
                                        // land on this Experiment line again. That loop then steps
                                        // back too, so the outer loop starts the next experiment
                                        // here.
                                        i--;
                                        break;
                                    }
                                    var subs = line.Split('|');
                                    // A row needs at least eight pipe-separated fields: field 3 is
                                    // the window center m/z, field 4 the charge (blank gives 0)
                                    // and field 7 the width. Overlap is fixed at 0 for this
                                    // instrument.
                                    if (subs.Length >= 8)
                                    {
                                        var isowin = new IsolationWindowInfo();
                                        isowin.center = Convert.ToDouble(subs[3]);
                                        isowin.defaultCharge = subs[4].Trim().Length == 0 ? 0 : Convert.ToInt32(subs[4]);
                                        isowin.width = Convert.ToDouble(subs[7]);
                                        isowin.overlap = 0;
                                        expinfo.isolationWindowInfos.Add(isowin);
                                    }
                                }
                            }
                            else
                            {
                                if (line.StartsWith("MSn Level ="))
                                {
                                    if (line != "MSn Level = 2")
                                    {
                                        shouldAdd = false;
                                        break;
                                    }
                                }
                                else if (line.StartsWith("Experiment"))
                                {
                                    i--;
                                    break;
                                }

                            }
                        }
                        // Experiments dropped by a non-2 MSn level are never added, so expInfos
                        // indices refer only to MS2 experiments.
                        if (shouldAdd) rawinfo.expInfos.Add(expinfo);
                    }
                }
                catch (Exception)
                {
                    // The try covers a whole Experiment block. A bad number inside one therefore
                    // abandons that partly filled experiment without adding it, and parsing
                    // resumes after the failing line.
                    Utils.MyWarning("Unable to Parse Instrument Infomation From " + line.Trim());
                }
            }
        }

        /// <summary>
        /// Parse Isolation Window information for QE DIA Data.
        /// </summary>
        private void ParseInstrumentQEData()
        {
            // Builds a single RawExpInfo from the whole method text. Every window in it shares one
            // width, one offset and one default charge.
            var methodStr = rawFile.GetInstrumentMethod(1);
            // -1 means no "Isolation window" line has been seen yet; a second such line throws
            // BasicException.
            double isowin = -1;
            double isooff = 0;
            int defcharge = 0;
            var lines = methodStr.Split('\n');
            var expinfo = new RawExpInfo();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                try {
                    if (line.StartsWith("Method duration"))
                    {
                        string durationstr = line.Substring("Method duration".Length).Trim();
                        // A duration such as "Method duration 90 min" has its "min" suffix removed
                        // and gives 5400 seconds; any other suffix only logs a warning and keeps
                        // the run header value.
                        if (durationstr.EndsWith("min"))
                        {
                            durationstr = durationstr.Substring(0, durationstr.Length - 3);
                            rawinfo.duration = Convert.ToDouble(durationstr) * 60;
                        }
                        else
                        {
                            Utils.MyWarning("Unknown Method duration Format!" + line.Trim());
                        }
                    }

                    else if (line.StartsWith("Isolation window"))
                    {
                        if (isowin != -1)
                        {
                            throw new BasicException("Sorry But We only support General DIA settings for Thermo QE, that is only because the software author do not yet see multi-configured data. If you want to use multi-configured data, please contact dia-support@mailhost.example");
                        }
                        string isostr = line.Substring("Isolation window".Length).Trim();
                        // The "m/z" suffix is removed before parsing, e.g. "Isolation window 4.0
                        // m/z" gives a width of 4.0; the offset below is parsed the same way.
                        if (isostr.EndsWith("m/z"))
                        {
                            isostr = isostr.Substring(0, isostr.Length - 3);
                            isowin = Convert.ToDouble(isostr);
                        }
                        else
                        {
                            Utils.MyWarning("Unknown Isolation window Format!" + line.Trim());
                        }
                    }

                    else if (line.StartsWith("Isolation offset"))
                    {
                        string isostr = line.Substring("Isolation offset".Length).Trim();
                        if (isostr.EndsWith("m/z"))
                        {
                            isostr = isostr.Substring(0, isostr.Length - 3);
                            isooff = Convert.ToDouble(isostr);
                        }
                        else
                        {
                            Utils.MyWarning("Unknown Isolation offset Format!" + line.Trim());
                        }

                    }
                    else if (line.StartsWith("NCE / stepped NCE"))
                    {
                        string ncestr = line.Substring("NCE / stepped NCE".Length).Trim();
                        expinfo.nce = Convert.ToDouble(ncestr);
                    }
                    else if (line.StartsWith("(N)CE / stepped (N)CE"))
                    {
                        string ncestr = line.Substring("(N)CE / stepped (N)CE".Length).Trim();
                        // Handles both header spellings of the collision energy, with or without
                        // an "nce:" prefix before the number.
                        if (ncestr.StartsWith("nce:"))
                        {
                            ncestr = ncestr.Substring(4);
                            expinfo.nce = Convert.ToDouble(ncestr);
                        }
                        else
                        {
                            expinfo.nce = Convert.ToDouble(ncestr);
                        }
                    }
                    else if (line.StartsWith("Default charge state"))
                    {
                        defcharge = Convert.ToInt32(line.Substring("Default charge state".Length).Trim());
                    }

                    else if (line.StartsWith("Runtime"))
                    {
                        // The first and third space-separated tokens are the start and end in
                        // minutes. For tokens 10, -, 50 this gives 600 and 3000 seconds.
                        var strs = line.Substring("Runtime".Length).Trim().Split(' ');

                        expinfo.startRT = Convert.ToDouble(strs[0]) * 60;
                        expinfo.endRT = Convert.ToDouble(strs[2]) * 60;
                    }
                    else if (line == "INCLUSION LIST")
                    {
                        // The line after the header holds the entry count followed by "entries",
                        // e.g. "30 entries" gives 30.
                        line = lines[++i].Trim();
                        var entries = Convert.ToInt32(line.Substring(0, line.Length - "entries".Length));
                        line = lines[++i].Trim();
                        // Skips column header lines, which do not start with a digit, until the
                        // first data row.
                        while (line[0] > '9' || line[0] < '0')
                        {
                            line = lines[++i].Trim();
                        }

                        for (int j = 0; j < entries; j++)
                        {
                            while (line[0] > '9' || line[0] < '0')
                            {
                                line = lines[++i].Trim();
                            }
                            var isolationWindowInfo = new IsolationWindowInfo();
                            // The text before the first space in a row is the window center.
                            // Width, offset and charge are copied from what has been parsed so
                            // far, so they take effect only if they appear earlier in the method
                            // text than the table.
                            isolationWindowInfo.center = Convert.ToDouble(line.Substring(0, line.IndexOf(' ')));
                            isolationWindowInfo.defaultCharge = defcharge;
                            isolationWindowInfo.width = isowin;
                            isolationWindowInfo.overlap = isooff;
                            expinfo.isolationWindowInfos.Add(isolationWindowInfo);

                            // Moves to the next row; the loop reads exactly the announced number
                            // of entries, skipping non-numeric lines in between.
                            line = lines[++i].Trim();
                        }

                    }
                }
                catch (Exception e) when (!(e is BasicException))
                {
                    // The exception filter lets BasicException escape, so the multi-configuration
                    // error ends the parse; any other error on a line only logs a warning.
                    Utils.MyWarning("Unable to Parse Instrument Infomation From " + line.Trim());
                }
            }
            // The experiment is added even if no windows were found, so expInfos is not empty
            // after this method.
            rawinfo.expInfos.Add(expinfo);
        }

        /// <summary>
        /// Parse Isolation Window information for DIA Data.
        /// </summary>
        private void ParseInstrumentData()
        {
            // When a cached .rawInfo is loaded, no method text is parsed and diaFlag is not
            // applied to it, so the file's stored values are used as they are.
            if (pars.useOldRawinfoFlag && File.Exists(rawFilePath + ".rawInfo"))
            {
                Utils.MyInfo("Try to use old rawinfo.");
                this.rawinfo = RawInfo.LoadFromFile(rawFilePath + ".rawInfo");
            }
            else
            {
                Utils.MyInfo("Try to generate new rawinfo.");
                this.rawinfo = new RawInfo();
                this.rawinfo.isDIA = pars.diaFlag;
                // The name from the reader is prefixed so that the instrument checks below and the
                // stored metadata share one naming scheme.
                this.rawinfo.instrumentName = "Thermo_" + rawFile.GetInstrumentData().Name;
                // ExpectedRuntime is in minutes; this seconds value is replaced if the method text
                // states a duration.
                this.rawinfo.duration = rawFile.RunHeader.ExpectedRuntime * 60;


               if (pars.diaFlag) {
                    Utils.MyInfo("DIA Mode On.");
                    // QE is checked before Lumos, and the name is replaced by a fixed label. Any
                    // other instrument in DIA mode aborts extraction; in non-DIA mode no method
                    // text is parsed at all.
                    if (this.rawinfo.instrumentName.Contains("Q Exactive") || this.rawinfo.instrumentName.Contains("QE"))
                    {
                        this.rawinfo.instrumentName = "Thermo_QE";
                        Utils.MyInfo("Your instrument is Thermo QE");
                        ParseInstrumentQEData();
                    }
                    else if (this.rawinfo.instrumentName.Contains("Lumos"))
                    {
                        this.rawinfo.instrumentName = "Thermo_Lumos";
                        Utils.MyInfo("Your instrument is Thermo Lumos");
                        ParseInstrumentLumosData();
                    }
                    else
                    {
                        throw new Exception("Unable to Support DIA Instrument: " + this.rawinfo.instrumentName);
                    }
                }
            }

        }


        /// <summary>
        /// Parse a spectrum from the raw file for an index.
        /// </summary>
        public MS ParseMS(int scanNo)
        {
            MS ms = new MS();
            // Builds the spectrum from four reader queries on the same scan: scan event, scan
            // data, statistics and trailer entries.
            ms.scanNo = scanNo;

            //The retention time here is in munutes, but we use seconds.
            ms.retentionTime = this.rawFile.RetentionTimeFromScanNumber(scanNo) * 60;

            IScanEvent scanEvent = rawFile.GetScanEventForScanNumber(scanNo);
            Scan scan = Scan.FromFile(this.rawFile, scanNo);
            ScanStatistics scanStatistics = rawFile.GetScanStatsForScanNumber(scanNo);
            LogEntry logEntry = rawFile.GetTrailerExtraInformation(scanNo);

            // MS orders beyond MS3 leave spectrumType at its default.
            if (scanEvent.MSOrder == MSOrderType.Ms) ms.spectrumType = SpectrumType.MS1;
            if (scanEvent.MSOrder == MSOrderType.Ms2) ms.spectrumType = SpectrumType.MS2;
            if (scanEvent.MSOrder == MSOrderType.Ms3) ms.spectrumType = SpectrumType.MS3;

            if (scanEvent.MassAnalyzer == MassAnalyzerType.MassAnalyzerFTMS) ms.instrumentType = InstrumentType.FTMS;
            if (scanEvent.MassAnalyzer == MassAnalyzerType.MassAnalyzerITMS) ms.instrumentType = InstrumentType.ITMS;

            // Only negative polarity is written, so any other polarity keeps the MS default.
            if (scanEvent.Polarity == PolarityType.Negative) ms.polarity = false;

            // The injection time is found by its trailer label; if the label is absent the MS
            // default is kept.
            for (int i = 0; i < logEntry.Length; ++i)
            {
                if (logEntry.Labels[i] == "Ion Injection Time (ms):")
                {
                    ms.ionInjectionTime = GetTrailerDataValueDouble(scanNo, i);
                    break;
                }
            }

            // The scan event text is kept because ParseTandemMS later reads the activation type
            // and energy from it.
            ms.extraInfo = scanEvent.ToString();
            if (scanStatistics.IsCentroidScan)
            {
                ms.is_centroid = true;
            }
            else
            {
                ms.is_centroid = false;
            }

            //Here we check both the centroid and instrumentType
            if (pars.cent && !ms.is_centroid)
            {
                //If the file has a centroid stream of an FTMS scan, we use it.
                if (scan.HasCentroidStream && ms.instrumentType == InstrumentType.FTMS)
                {
                    // For a profile FTMS scan with a centroid stream, the stored centroids are
                    // used directly. Other profile scans have their segmented points centroided in
                    // place by MaxQuantCentroided.
                    var centScan = rawFile.GetCentroidStream(scanNo, false);
                    ms.masses = new List<double>(centScan.Masses);
                    ms.intensities = new List<double>(centScan.Intensities);
                }
                else
                {
                    var segScan = rawFile.GetSegmentedScanFromScanNumber(scanNo, scanStatistics);
                    ms.masses = new List<double>(segScan.Positions);
                    ms.intensities = new List<double>(segScan.Intensities);

                    CentroidedMethods.MaxQuantCentroided(ref ms);
                }
                // After either branch the spectrum holds centroided peaks, so it is marked
                // centroided whatever the file said.
                ms.is_centroid = true;
            }
            else
            {
                // Reached when centroiding is not requested or the scan is already centroided; the
                // stored points are copied as they are.
                var segScan = rawFile.GetSegmentedScanFromScanNumber(scanNo, scanStatistics);
                ms.masses = new List<double>(segScan.Positions);
                ms.intensities = new List<double>(segScan.Intensities);
            }

            if (ms.spectrumType == SpectrumType.MS2 || ms.spectrumType == SpectrumType.MS3)
                return ParseTandemMS(scanNo, scanEvent.MassCount - 1, ms);

            return ms;
        }

        private double GetTrailerDataValueDouble(int scanNo, int labelInd)
        {
            LogEntry logEntry = rawFile.GetTrailerExtraInformation(scanNo);
            object value = rawFile.GetTrailerExtraValue(scanNo, labelInd);

            if (value is String)
            {
                String temp = value.ToString().Trim();
                double angd;

                if (temp.Length == 0 || !Double.TryParse(temp, out angd))
                {
                    value = logEntry.Values[labelInd].Trim();
                }
            }

            if (value is String && value.ToString().Trim().Length == 0)
            {
                return 0.0;
            }

            return Convert.ToDouble(value);
        }

        /// <summary>
        /// Same fallback rules as GetTrailerDataValueDouble, applied to integers; a blank value
        /// gives 0.
        /// </summary>
        private int GetTrailerDataValueInt(int scanNo, int labelInd)
        {
            LogEntry logEntry = rawFile.GetTrailerExtraInformation(scanNo);
            object value = rawFile.GetTrailerExtraValue(scanNo, labelInd);

            if (value is String)
            {
                String temp = value.ToString().Trim();
                int angd;

                if (temp.Length == 0 || !Int32.TryParse(temp, out angd))
                {
                    value = logEntry.Values[labelInd].Trim();
                }
            }

            if (value is String && value.ToString().Trim().Length == 0)
            {
                return 0;
            }

            return Convert.ToInt32(value);
        }

        private TandemMS ParseTandemMS(int scanNo, int index, MS basicSpec)
        {
            TandemMS ms2 = basicSpec.ToTandemMS();
            LogEntry logEntry = rawFile.GetTrailerExtraInformation(scanNo);
            IScanEvent scanEvent = this.rawFile.GetScanEventForScanNumber(scanNo);

            for (int i = 0; i < logEntry.Length; ++i)
            {
                if (logEntry.Labels[i] == "Charge State:")
                {
                    // A charge of 0 or less is ignored, leaving the TandemMS default charge range.
                    // A positive charge sets both bounds, e.g. 3 gives lowerCharge = upperCharge =
                    // 3.
                    int charge = GetTrailerDataValueInt(scanNo, i);
                    if (charge > 0)
                    {
                        ms2.lowerCharge = ms2.upperCharge = charge;
                    }
                }

                if (logEntry.Labels[i] == "Monoisotopic M/Z:")
                {
                    ms2.monoIsotopicMz = GetTrailerDataValueDouble(scanNo, i);
                }
            }

            ms2.activationCenter = scanEvent.GetReaction(index).PrecursorMass;
            // A missing or zero monoisotopic m/z falls back to the first mass in the scan filter.
            if (ms2.monoIsotopicMz < 1e-10)
            {
                IScanFilter filter = this.rawFile.GetFilterForScanNumber(scanNo);
                ms2.monoIsotopicMz = Convert.ToDouble(filter.GetMass(0));
            }

            // The scan event text is uppercased and cut from its first '@', so only the activation
            // part is searched below.
            string extraInfo = ms2.extraInfo.ToUpper().Substring(ms2.extraInfo.ToLower().IndexOf('@'));
            // The energy is the text after the last '@' and its three-letter tag, up to the last
            // '['. For example, "@HCD30.00 [150-2000]" gives 30.00.
            ms2.nce = Convert.ToDouble(extraInfo.Substring(
                extraInfo.LastIndexOf('@') + 4, extraInfo.LastIndexOf('[') - extraInfo.LastIndexOf('@') - 4));
            // The combined ETD checks come first because those strings also contain the single
            // tags, which would otherwise match CID or HCD alone.
            if (extraInfo.Contains("@ETD") && extraInfo.Contains("@CID"))
                ms2.activationType = ActivationType.ETCID;
            else if (extraInfo.Contains("@ETD") && extraInfo.Contains("@HCD"))
                ms2.activationType = ActivationType.ETHCD;
            else if (extraInfo.Contains("@CID")) ms2.activationType = ActivationType.CID;
            else if (extraInfo.Contains("@HCD")) ms2.activationType = ActivationType.HCD;
            else if (extraInfo.Contains("@ETD")) ms2.activationType = ActivationType.ETD;
            else Utils.MyWarning(String.Format("Tandem MS({0}) has unknown activation Type, skipped. Info: {1}",
                    scanNo, ms2.extraInfo));

            return ms2;
        }

        /// <summary>
        /// Extract all spectra of a raw file using the ThermoFisher's dll.
        /// Extract normally.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void Extract()
        {
            // The existence check happens before the reader is created, so a missing path gives
            // FileNotFoundException instead of a reader error.
            if (!File.Exists(rawFilePath))
                throw new FileNotFoundException("Raw file doesn't exist.", rawFilePath);
            Utils.MyInfo("Begin to extract " + rawFilePath);

            this.rawFile = RawFileReaderAdapter.FileFactory(rawFilePath);
            // A file that is not open, reports an error or is still being acquired is rejected,
            // and the reader is disposed before throwing.
            if (!this.rawFile.IsOpen || this.rawFile.IsError || this.rawFile.InAcquisition)
            {
                this.rawFile.Dispose();
                throw new InvalidRawFileException(rawFilePath);
            }

            // The first MS device must be selected before any instrument or scan query, including
            // those in ParseInstrumentData.
            this.rawFile.SelectInstrument(Device.MS, 1);
            ParseInstrumentData();

            //make an mgf writer for each raw file
            if (pars.diaFlag)
            {
                // DIA extraction uses its own writer, created inside ExtractDIA, and ends the run
                // here.
                ExtractDIA(pars.deconvFlag);
                Finish();
                return;
            }

            if (pars.msbFlag)
            {
                this.writer4MSB = new SpectraWriterMSB(rawFilePath, pars, this.rawinfo);
                //make output file in output directory based on arguments.
            }
            else
            {
                this.writer = new SpectraWriter(rawFilePath, pars, this.rawinfo);
                writer.rawInfo = this.rawinfo;
                //make output file in output directory based on arguments.

            }

            // The scan range is inclusive at both ends.
            int firstScanNumber = rawFile.RunHeaderEx.FirstSpectrum;
            int lastScanNumber = rawFile.RunHeaderEx.LastSpectrum;

            for (int i = firstScanNumber; i <= lastScanNumber; i++)
            {
                MS ms = null;
                try
                {
                    // A parse failure drops all outputs and rethrows with the scan number
                    // attached.
                    ms = ParseMS(i);
                }
                catch (Exception exc)
                {
                    Drop();
                    throw new ScanParseException(i, exc);
                }
                
                try
                {
                    // Every non-MS1 scan, MS3 included, gets the latest MS1 as precursorScan
                    // rather than the MS2 it came from.
                    if (ms.spectrumType == SpectrumType.MS1)
                        lastMS1No2DecidePrecursorScan = ms.scanNo;
                    else
                        (ms as TandemMS).precursorScan = lastMS1No2DecidePrecursorScan;

                    if (pars.msbFlag)
                        writer4MSB.Write(ms);
                    else
                        writer.Write(ms);

                }    
                catch (Exception exc)
                {
                    Drop();
                    throw new ScanWriteException(i, exc);
                }

                if (i % 200 == 0)
                {
                    // Progress is logged when the scan number is a multiple of 200. With scans 1
                    // to 1000, scan 200 logs 20.00%.
                    Utils.MyInfo(String.Format("<Output files>: {0:F2}%", ((i - firstScanNumber + 1) * 100.0 / (lastScanNumber - firstScanNumber + 1))));
                }
                if ((i % 10000) == 0)
                {
                    // Every 10000th scan number forces a full collection, releasing spectra from
                    // earlier scans.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

            }

            // Reached only when every scan was parsed and written; failures leave through Drop
            // instead.
            Finish();

        }


        /// <summary>
        /// MS1 spectra update the shared precursor scan number, and following MS2 spectra take it.
        /// Because the field is shared, MS2s at the start of a cycle keep the MS1 from an earlier
        /// cycle.
        /// </summary>
        private void WriteDIAMS(List<MS> msList)
        {
            foreach (var ms in msList)
            { 
                if (ms.spectrumType == SpectrumType.MS1) {
                    this.lastMS1No2DecidePrecursorScan = ms.scanNo;
                    writer4DIA.Write(ms);
                }
                else
                {
                    (ms as TandemMS).precursorScan = lastMS1No2DecidePrecursorScan;
                    writer4DIA.Write(ms);
                }

            }


        }
        /// <summary>
        /// Takes one cycle out of the store, deconvolved or as stored, checks it, updates the
        /// experiment's scan and cycle bounds and writes it. An empty cycle is skipped with a
        /// warning.
        /// </summary>
        private void HandleEntireCycle(ref MSStore4DIA msStore4DIA,
            ref DefaultDeconvMethod deconvMethod, bool needDeconv, int cycle)
        {
            List<MS> msList;
            if (needDeconv)
            {
                msList = deconvMethod.DeconvEntireCycle(msStore4DIA, cycle);
            } else
            {
                msList = msStore4DIA.PopEntireCycle(cycle);
            }

            if (msList.Count == 0)
            {
                Utils.MyWarning(String.Format("Ignore cycle: {0} since it is empty!", cycle));
                return;
            }

            // With deconvolution the experiment info comes from the deconvolver; otherwise it is
            // looked up by the expID of the first spectrum in the cycle.
            var expInfo = needDeconv ? deconvMethod.GetNewExpInfo() : rawinfo.expInfos[msList[0].expID];
            // A cycle with fewer spectra than windows is skipped unless its first spectrum is an
            // MS1. For example, 28 MS2 for 30 windows is skipped, but 1 MS1 followed by 28 MS2 is
            // written.
            if (msList.Count < expInfo.isolationWindowInfos.Count && msList[0].spectrumType != SpectrumType.MS1)
            {
                Utils.MyWarning(String.Format("Ignore cycle: {0} since it is not full!", cycle));
                return;
            }

            if (msList.Count > 0)
            {
                if (needDeconv)
                {
                    for (int i = 0; i < msList.Count; ++i)
                    {
                        // Deconvolved spectra get new consecutive scan numbers starting from
                        // newScanNo, replacing the original ones.
                        msList[i].scanNo = newScanNo++;
                    }
                }

                // A startScanNo of -1 marks an experiment with no written cycle yet; the first
                // written cycle sets the start, and every cycle moves the end.
                if (expInfo.startScanNo == -1)
                {
                    expInfo.startScanNo = msList[0].scanNo;
                    expInfo.startCycleNo = cycle;
                }
                expInfo.endScanNo = msList[msList.Count - 1].scanNo;
                expInfo.endCycleNo = cycle;
            }
            WriteDIAMS(msList);
        }
        /// <summary>
        /// Extract DIA file Isolation Window info and spectra and parse to data members.
        /// </summary>
        /// <param name="canDeconv">If centroided data DIA, can de-conv</param>
        [HandleProcessCorruptedStateExceptions]
        public void ExtractDIA(bool canDeconv)
        {
            // Renumbering for deconvolved spectra starts at 1 in each DIA run.
            newScanNo = 1;

            // At least one experiment is needed, since the first one sets up the store, the
            // deconvolver and the writer below.
            if (rawinfo.expInfos.Count == 0)
            {
                throw new Exception("Fatal: Cannot read Any Isolation Window Infos!");
            }


            if (pars.deisotopeFlag)
            {
                Utils.MyInfo("Output deisotoped ms2.");
            }

            int expID = 0;
            int currentCycle = 0;

            //Write MS2 spectra to file
            this.writer4DIA = new SpectraWriterDIA(rawFilePath, pars, this.rawinfo);
            // Whether to deconvolve is decided per experiment and is decided again each time the
            // experiment changes.
            var needDeconv = canDeconv && DefaultDeconvMethod.IsRawExpInfoNeedDeconv(rawinfo.expInfos[expID]);
            var msStore = new MSStore4DIA(rawinfo.expInfos[expID]);
            var deconvMethod = needDeconv ? new DefaultDeconvMethod(rawinfo.expInfos[expID]) : null;
            // The writer is given the info of the current experiment, or the deconvolver's version
            // of it when deconvolving.
            this.writer4DIA.currentRawExpInfo = needDeconv ? deconvMethod.GetNewExpInfo() : rawinfo.expInfos[expID];

            int firstScanNumber = rawFile.RunHeaderEx.FirstSpectrum;
            int lastScanNumber = rawFile.RunHeaderEx.LastSpectrum;


            // MS1 scans are held until the next MS2, because their cycle and experiment are taken
            // from that MS2.
            List<MS> bufferedMS1s = new List<MS>();
            for (int i = firstScanNumber; i <= lastScanNumber; i++)
            {
                MS ms;
                try
                {
                    ms = ParseMS(i);
                }
                catch (Exception exc)
                {
                    Drop();
                    throw new ScanParseException(i, exc);
                }


                if (ms.spectrumType == SpectrumType.MS1)
                {
                    bufferedMS1s.Add(ms);
                }
                else if (ms.spectrumType == SpectrumType.MS2)
                {
                    TandemMS ms2 = ms as TandemMS;
                    if (pars.deisotopeFlag) ms2 = MSUtils.DeIsotope(ms2);
                    // An MS2 that matches no experiment aborts the run after dropping the outputs.
                    var _expID = rawinfo.FindExpId(ms2);
                    if (_expID == -1)
                    {
                        Drop();
                        throw new Exception(String.Format("Cannot find Exp Info for Scan {0}", ms2.scanNo));
                    }
                    ms2.windowID = rawinfo.FindWindowId(ms2, _expID);
                    // Window 0 opens a new cycle, and any other window stays in the current one.
                    // With currentCycle 3, window 0 gives cycle 4 and window 5 gives cycle 3.
                    ms2.cycle = ms2.windowID == 0 ? currentCycle + 1 : currentCycle;
                    ms2.expID = _expID;

                    if (ms2.cycle != currentCycle)
                    {
                        // On each new cycle, the cycle five back is popped and discarded. With
                        // currentCycle 7 this is cycle 2.
                        msStore.PopEntireCycle(currentCycle - 4 - 1);
                    }

                    // An experiment change must coincide with a new cycle. Then the last three
                    // cycles of the old experiment are written, cycles up to four back are cleared
                    // from the old store, the deconvolved info is saved back, and the store,
                    // deconvolver and writer info are rebuilt for the new experiment.
                    if (_expID != expID)
                    {

                        if (ms2.cycle == currentCycle)
                        {
                            //A new cycle means a new expID
                            throw new Exception("A new experiment does not carry a new cycle!!!!Ask the coder!");
                        } 
                        else
                        {
                            //the last cycle is not complete but it is time to change cycle
                            for (int j = currentCycle - 2; j <= currentCycle; j++)
                                HandleEntireCycle(ref msStore, ref deconvMethod, needDeconv, j);
                        }
                        
                        //We should pop Stored data.
                        for (int j = currentCycle - 4; j <= currentCycle; j++)
                            msStore.PopEntireCycle(j);

                        //We should also change expInfo
                        if (needDeconv)
                            rawinfo.expInfos[expID] = deconvMethod.GetNewExpInfo();

                        // From here the new experiment's store receives this MS2 and any held
                        // MS1s.
                        expID = _expID;
                        msStore = new MSStore4DIA(rawinfo.expInfos[expID]);
                        needDeconv = canDeconv && DefaultDeconvMethod.IsRawExpInfoNeedDeconv(rawinfo.expInfos[expID]);
                        deconvMethod = needDeconv ? new DefaultDeconvMethod(rawinfo.expInfos[expID]) : null;
                        this.writer4DIA.currentRawExpInfo = needDeconv ? deconvMethod.GetNewExpInfo() : rawinfo.expInfos[expID];

                    }
                    else if (ms2.cycle != currentCycle)
                    {
                        // Within one experiment, cycles are written two behind: when cycle 8
                        // starts, cycle 6 is handled, while cycles 7 and 8 stay in the store.
                        this.HandleEntireCycle(ref msStore, ref deconvMethod, needDeconv, currentCycle - 2); //Pop the cycle-2
                    }

                    // Added after a change of experiment, so the new store holds them.
                    if (bufferedMS1s.Count > 0)
                    {
                        foreach (var bufferedMS1 in bufferedMS1s)
                        {
                            // Held MS1s take the cycle and experiment of this MS2. They are added
                            // after any experiment switch above, so they land in the current
                            // store.
                            bufferedMS1.cycle = ms2.cycle;
                            bufferedMS1.expID = ms2.expID;
                            msStore.AddMS1(bufferedMS1);
                        }
                        bufferedMS1s.Clear();
                    }

                    msStore.AddMS2(ms2);
                    // The cycle counter advances only through MS2 scans; MS1 scans never change
                    // it.
                    currentCycle = ms2.cycle;
                }
                else
                {
                    Drop();
                    // Any scan that is neither MS1 nor MS2 aborts DIA extraction after dropping
                    // the outputs.
                    throw new Exception("We can only process MS1 & MS2 in DIA mode currently.");
                }


                if (i % 200 == 0)
                {
                    // Same progress and memory handling as in Extract, based on the raw scan
                    // number.
                    Utils.MyInfo(String.Format("<Output files>: {0:F2}%", ((i - firstScanNumber + 1) * 100.0 / (lastScanNumber - firstScanNumber + 1))));
                }
                if ((i % 10000) == 0)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            if (bufferedMS1s.Count > 0)
            {
                foreach (var bufferedMS1 in bufferedMS1s)
                {
                    // MS1 scans after the last MS2 are attached to the final cycle of the current
                    // experiment.
                    bufferedMS1.cycle = currentCycle;
                    bufferedMS1.expID = expID;
                    msStore.AddMS1(bufferedMS1);
                }
                bufferedMS1s.Clear();
            }


            // The three most recent cycles, which the loop has not yet written because of the
            // two-cycle lag, are written here.
            for (int j = currentCycle - 2; j <= currentCycle; j++)
                this.HandleEntireCycle(ref msStore, ref deconvMethod, needDeconv, j);

            // The writer's and RawInfo's experiment info are updated last, so that Finish dumps
            // the bounds set by the final cycles.
            this.writer4DIA.currentRawExpInfo = needDeconv ? deconvMethod.GetNewExpInfo() : rawinfo.expInfos[expID];

            if (needDeconv)
                rawinfo.expInfos[expID] = deconvMethod.GetNewExpInfo();

        }

    }
}
