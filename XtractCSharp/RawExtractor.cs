/*
 * Reads one raw mass spectrometry file through the RawFileReader library and writes its spectra
 * through the writers that the Params flags select. Extract opens the file and builds a RawInfo,
 * either loaded from an earlier dump or parsed from the instrument method text, with DIA window
 * parsing when DIA is on. It then collects FAIMS compensation voltages from the scan filters,
 * creates writers, and walks the scans in one of three ways: once per voltage, through
 * ExtractDIA's cycle assembly, or in plain scan order. ParseMS turns each scan into an MS or
 * TandemMS, and tandem scans without a usable precursor take the last MS1 recorded in a shared
 * field. On failure the code calls Drop; on success it calls Finish, which also dumps the RawInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Xml;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.FilterEnums;
using ThermoFisher.CommonCore.Data.Interfaces;
using ThermoFisher.CommonCore.RawFileReader;

namespace XtractCSharp
{
    /// <summary>
    /// Holds one raw file, its parameter set, the RawInfo built from it and up to five writers. An
    /// instance serves one extraction, since isOpen only ever changes from true to false.
    /// </summary>
    public class RawExtractor
    {
        /// <summary>
        /// Starts true before any file is opened. Drop, Close and Finish each set it to false, and
        /// no code here sets it back.
        /// </summary>
        public bool isOpen = true;
        /// <summary>
        /// Counter used to renumber spectra produced by deconvolution. ExtractDIA resets it to 1,
        /// and HandleEntireCycle gives each deconvolved spectrum the next value.
        /// </summary>
        private int newScanNo = 0;
        private string rawFilePath;
        private Params pars;
        /// <summary>
        /// Opened in Extract. Every parse and mzML method reads scans from it, so those methods
        /// only work after Extract has opened it and before a shutdown method disposes it.
        /// </summary>
        private IRawDataPlus rawFile;
        /// <summary>
        /// Extract creates only the writers its flags select, and any of these may stay null. Drop,
        /// Close and Finish check each one for null before using it.
        /// </summary>
        private SpectraWriter writer;
        private SpectraWriterPFB writerPFB;
        private SpectraWriterPF writerPF;
        private StreamWriter faims_scan_no_dic_writer;
        private SpectraWriterDIADB writer4DIA;
        private SpectraWriterMSB writer4MSB;
        /// <summary>
        /// Scan number of the most recent MS1 seen by whichever loop is running. It starts at -1,
        /// so a tandem scan that needs a fallback precursor before any MS1 has been read gets -1.
        /// </summary>
        private int lastMS1No2DecidePrecursorScan = -1;

        /// <summary>
        /// Set by ParseInstrumentData inside Extract. Finish dereferences it, so Finish must not
        /// run before that step.
        /// </summary>
        private RawInfo rawinfo;
        

        /// <summary>
        /// Only stores its arguments. Nothing is opened or parsed until Extract runs.
        /// </summary>
        public RawExtractor(Params pars, string rawFilePath)
        {
            this.pars = pars;
            this.rawFilePath = rawFilePath;
        }

        /// <summary>
        /// Shutdown used after a failure. It disposes the raw file and calls Drop on each writer
        /// that was created. Unlike Finish, it writes no rawinfo dump.
        /// </summary>
        public void Drop()
        {
            isOpen = false;
            if (rawFile != null) { 
                rawFile.Dispose(); 
                
                }
            if (writer != null) writer.Drop();
            if (writerPFB != null) writerPFB.Drop();
            if (writerPF != null)  writerPF.Drop();
            if (writer4MSB != null) writer4MSB.Drop();
            if (writer4DIA != null) writer4DIA.Drop();
            
        }

        /// <summary>
        /// Same shutdown order as Drop, but it calls Close on the writers. It also skips the
        /// rawinfo dump.
        /// </summary>
        public void Close()
        {
            isOpen = false;
            if (rawFile != null)
            {
                rawFile.Dispose();
            }
            if (writer != null) writer.Close();
            if (writerPFB != null) writerPFB.Close();
            if (writerPF != null) writerPF.Close();
            if (writer4MSB != null) writer4MSB.Close();
            if (writer4DIA != null) writer4DIA.Close();
        }

        /// <summary>
        /// Shutdown used after success. The rawinfo is dumped first, to the path Params derives
        /// from the raw file path. The raw file is disposed next, and only then are the writers
        /// finished.
        /// </summary>
        public void Finish()
        {
            rawinfo.DumpToFile(pars.GetRawInfoPath(rawFilePath));
            isOpen = false;
            if (rawFile != null)
            {
                rawFile.Dispose();
            }
            if (writer != null) writer.Finish();
            if (writerPFB != null) writerPFB.Finish();
            if (writerPF != null) writerPF.Finish();
            if (writer4MSB != null) writer4MSB.Finish();
            if (writer4DIA != null) writer4DIA.Finish();
            Utils.MyInfo($"Extracted {this.rawFilePath}");
        }

        private void ParseInstrumentLumosData()
        {
            // The method text is split on '\n' only, so each line is trimmed to remove any
            // trailing '\r' before it is matched against a label.
            string[] lines = this.rawFile.GetInstrumentMethod(1).Split('\n');
            for (int lineInd = 0; lineInd < lines.Length; lineInd++)
            {
                string line = lines[lineInd].Trim();
                try
                {
                    if (line.StartsWith("Method Duration (min)="))
                    {
                        //Method Duration(min) = 107.45
                        string durationS = line.Substring("Method Duration (min)=".Length).Trim();
                        // Converts minutes to seconds. For example, 107.45 min becomes 6447 s.
                        this.rawinfo.duration = Convert.ToDouble(durationS) * 60;
                    }
                    else if (line.StartsWith("Experiment"))
                    {
                        // Moves past the Experiment header so the block loop starts on the first
                        // setting line. This loop shares lineInd with the outer loop, so the outer
                        // loop never parses the lines consumed here again.
                        lineInd++;
                        RawExpInfo rawExpInfo = new RawExpInfo();
                        // Remains true unless an MSn Level line names a level other than 2. In
                        // that case the whole block is discarded.
                        bool have_add_winInfo = true;
                        for (; lineInd < lines.Length; lineInd++)
                        {
                            line = lines[lineInd].Trim();
                            if (line.StartsWith("Start Time (min) ="))
                            {
                                string startRTS = line.Substring("Start Time (min) =".Length).Trim();
                                rawExpInfo.startRT = Convert.ToDouble(startRTS) * 60;
                            }
                            else if (line.StartsWith("End Time (min) ="))
                            {
                                string endRTS = line.Substring("End Time (min) =".Length).Trim();
                                rawExpInfo.endRT = Convert.ToDouble(endRTS) * 60;
                            }
                            else if (line.StartsWith("Collision Energy (%) ="))
                            {
                                string nceS = line.Substring("Collision Energy (%) =".Length).Trim();
                                // Convert.ToInt32 accepts only an integer here. Any other text
                                // throws, the outer catch logs a warning, and this experiment is
                                // never added.
                                rawExpInfo.nce = Convert.ToInt32(nceS);
                            }
                            else if (line == ">>>>>>>>>>>>> Mass List Table <<<<<<<<<<<<<<")
                            {
                                //Mass List Table
                                for (; lineInd < lines.Length; lineInd++)
                                {
                                    if (lines[lineInd].Trim().StartsWith("CompoundName|")) break;
                                }
                                lineInd++;
                                for (; lineInd < lines.Length; lineInd++)
                                {
                                    line = lines[lineInd].Trim();
                                    //no mass list table in this experiment.=> switch into next Exp.
                                    if (line.StartsWith("Experiment"))
                                    {

                                        lineInd--;
                                        break;
                                    }
                                    // A row must have at least 8 '|' fields. Field 3 is the window
                                    // center, field 4 is the charge (blank gives 0) and field 7 is
                                    // the width. For example, fields "500.0", "" and "8.0" give
                                    // center 500, charge 0 and width 8. Shorter rows, such as
                                    // blank lines, are ignored.
                                    string[] items = line.Split('|');
                                    if (items.Length >= 8)
                                    {
                                        IsolationWindowInfo winfo = new IsolationWindowInfo();
                                        winfo.center = Convert.ToDouble(items[3]);
                                        winfo.defaultCharge = items[4].Trim().Length == 0 ? 0 : Convert.ToInt32(items[4]);
                                        winfo.width = Convert.ToDouble(items[7]);
                                        rawExpInfo.windowSeries.Add(winfo);
                                    }
                                }

                            }
                            else
                            {
                                if (line.StartsWith("MSn Level ="))
                                {
                                    // This is an exact string match, so any other level, or
                                    // different spacing around '=', counts as not MS2 and drops
                                    // the block.
                                    if (line != "MSn Level = 2") //only for MS2
                                    {
                                        have_add_winInfo = false;
                                        break;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                if (line.StartsWith("Experiment"))
                                {
                                    lineInd--;
                                    break;
                                }
                            }
                        }
                        if (have_add_winInfo)
                            this.rawinfo.expInfos.Add(rawExpInfo);
                    }
                }
                catch (Exception)
                {
                    // A failing line costs only that line, or the rest of its experiment block.
                    // Parsing resumes at the next line.
                    Utils.MyWarning("Unable to Parse Instrument Infomation From " + line.Trim());
                }
            }
        }

        /// <summary>
        /// Collects global settings from the method text into local variables. When the INCLUSION
        /// LIST section is reached, it builds the isolation windows and the experiments from them.
        /// Because the list is processed the moment it is reached, the window width, default
        /// charge, NCE and runtime must appear earlier in the text. Otherwise the windows get the
        /// initial values -1, 0, 0 and 0.
        /// </summary>
        private void ParseInstrumentQEData()
        {
            string instrumentMethod = rawFile.GetInstrumentMethod(1);
            // -1 means no isolation window line has been seen yet. The check at the next window
            // line depends on this value.
            double isolationWindow = -1;
            int defaultCharge = 0;
            double NCE = 0;
            double runtimeStartMin = 0;
            double runtimeEndMin = 0;
            string[] lines = instrumentMethod.Split('\n');
            for (int lineInd = 0; lineInd < lines.Length; lineInd++)
            {
                string line = lines[lineInd].Trim();
                try
                {
                    if (line.StartsWith("Method duration"))
                    {
                        //Method duration   : 40.00 min
                        string durationS = line.Substring("Method duration".Length).Trim();
                        // Keeps the value only when it ends in "min". That unit is removed before
                        // the minutes are converted to seconds.
                        if (durationS.EndsWith("min"))
                        {
                            durationS = durationS.Substring(0, durationS.Length - 3);
                            this.rawinfo.duration = Convert.ToDouble(durationS) * 60;
                        }
                        else
                        {
                            Utils.MyWarning("Unknown Method duration Format!" + line.Trim());
                        }
                    }
                    else if (line.StartsWith("Isolation window"))
                    {
                        // A second isolation window line is rejected, and the catch below lets
                        // the rejection through, so the extraction stops.
                        if (isolationWindow != -1)
                        {
                            throw new BasicException("Sorry But We only support General DIA settings for Thermo QE, that is only because the software author do not yet see multi-configured data. If you want to use multi-configured data, please contact support@mslab.example");
                        }
                        // Isolation window  : 8.0 m/z
                        string isolationWindowS = line.Substring("Isolation window".Length).Trim();
                        if (isolationWindowS.EndsWith("m/z"))
                        {
                            isolationWindowS = isolationWindowS.Substring(0, isolationWindowS.Length - 3);
                            isolationWindow = Convert.ToDouble(isolationWindowS);
                        }
                        else
                        {
                            Utils.MyWarning("Unknown Isolation window Format!" + line.Trim());
                        }
                    }
                    else if (line.StartsWith("NCE / stepped NCE"))
                    {
                        // NCE / stepped NCE : 20.0     
                        NCE = Convert.ToDouble(line.Substring("NCE / stepped NCE".Length).Trim());
                    }
                    else if (line.StartsWith("(N)CE / stepped (N)CE"))
                    {
                        // NCE / stepped NCE : 20.0     
                        string nceS = line.Substring("(N)CE / stepped (N)CE".Length).Trim();
                        // Handles both forms of the value, with and without an "nce:" prefix, and
                        // stores either one as the same number.
                        if (nceS.StartsWith("nce:"))
                        {
                            nceS = nceS.Substring(4);
                            NCE = Convert.ToDouble(nceS);
                        }
                        else
                        {
                            NCE = Convert.ToDouble(nceS);
                        }
                    }
                    else if (line.StartsWith("Default charge state"))
                    {
                        // Default charge state: 3  
                        defaultCharge = Convert.ToInt32(line.Substring("Default charge state".Length).Trim());
                    }
                    else if (line.StartsWith("Runtime"))
                    {
                        //Runtime           : 0.00 - 42.00 min
                        string[] items = line.Substring("Runtime".Length).Trim().Split(' ');
                        // Tokens 0 and 2 are the start and end, with the separator at index 1.
                        // Despite their names, the two variables hold seconds after the
                        // multiplication by 60.
                        runtimeStartMin = Convert.ToDouble(items[0]) * 60;
                        runtimeEndMin = Convert.ToDouble(items[2]) * 60;
                    }
                    else if (line == "INCLUSION LIST")
                    {
                        line = lines[++lineInd].Trim();
                        // Removes the trailing word "entries" and parses what is left. For
                        // example, "12 entries" becomes "12 ", which Convert.ToInt32 accepts as 12
                        // because it allows surrounding whitespace.
                        int totalEntries = Convert.ToInt32(line.Substring(0, line.Length - "entries".Length));
                        line = lines[++lineInd];
                        if (!line.Trim().StartsWith("Mass")) throw new Exception("Unknown instrumentMethod format: !line.Trim().StartsWith(Mass)");
                        // Column positions come from the header row, and data rows are later
                        // sliced at these character positions, so the table is read as
                        // fixed-width. The start-time slot is the run of blanks before the "Start"
                        // heading. The end-time slot runs from the end of "Start" to the end of
                        // "End".
                        int massbgInd = line.IndexOf("Start");
                        int massedInd = massbgInd - 1;
                        while (massedInd >= 0 && line[massedInd - 1] == ' ') { massedInd--; }

                        int startbgInd = massbgInd + "Start".Length;
                        int startedInd = line.IndexOf("End");
                        int endbgInd = startbgInd;
                        int endedInd = startedInd + "End".Length;
                        bool startEndIsFound = false;

                        var rtSeriesStarts = new List<double>();
                        var rtSeriesEnds = new List<double>();

                        line = lines[++lineInd];
                        // Skips any lines between the header and the first row that begins with a
                        // digit.
                        while (line.Trim()[0] > '9' || line.Trim()[0] < '0')
                        {
                            line = lines[++lineInd];
                        }

                        for (int i = 0; i < totalEntries; i++)
                        {
                            string trimmedLine = line.Trim();
                            // Each entry first skips lines that do not begin with a digit. Its
                            // center is the text before the first space of the trimmed row. Width
                            // and charge come from the global settings, so all windows share one
                            // width.
                            while (trimmedLine[0] > '9' || trimmedLine[0] < '0')
                            {
                                line = lines[++lineInd];
                                trimmedLine = line.Trim();
                            }

                            IsolationWindowInfo info = new IsolationWindowInfo();

                            info.center = Convert.ToDouble(trimmedLine.Substring(0, trimmedLine.IndexOf(' ')));
                            info.defaultCharge = defaultCharge;
                            info.width = isolationWindow;
                            
                            // A non-blank start slot means this row carries its own time range.
                            // Both the start and end values are then read in minutes and converted
                            // to seconds.
                            if (line.Substring(massedInd, massbgInd - massedInd).Trim().Length > 0)
                            {
                                startEndIsFound = true;
                                var rtSeriesStartMs = Convert.ToDouble(line.Substring(massedInd, massbgInd - massedInd)) * 60;
                                var rtSeriesEndMs = Convert.ToDouble(line.Substring(startbgInd, endedInd - startbgInd)) * 60;

                                rtSeriesStarts.Add(rtSeriesStartMs);
                                rtSeriesEnds.Add(rtSeriesEndMs);
                            }
                            else
                            {
                                // A row without times spans the whole run, which keeps both lists
                                // indexed by window.
                                rtSeriesStarts.Add(runtimeStartMin);
                                rtSeriesEnds.Add(runtimeEndMin);
                            }
                            this.rawinfo.isolationWindowInfos.Add(info);
                            line = lines[++lineInd];
                        }

                        if (startEndIsFound)
                        {
                            List<double> startMs = new List<double>(rtSeriesStarts);
                            startMs.Sort();
                            startMs.Reverse();
                            double endMs = runtimeEndMin;
                            for (int i = 0; i < startMs.Count; i++)
                            {
                                if (i > 0 && Math.Abs(startMs[i] - startMs[i - 1]) < 1e-10) continue;
                                RawExpInfo expInfo = new RawExpInfo();
                                expInfo.startRT = startMs[i];
                                expInfo.endRT = endMs;
                                expInfo.nce = NCE;
                                expInfo.windowSeries = new List<IsolationWindowInfo>();
                                this.rawinfo.expInfos.Add(expInfo);
                                endMs = startMs[i];
                            }
                            this.rawinfo.expInfos.Reverse();
                            
                            //cv assignment.
                            for (int info_ind = 0; info_ind < rawinfo.isolationWindowInfos.Count; info_ind++)
                            {
                                for (int exp_ind = 0; exp_ind < rawinfo.expInfos.Count; exp_ind++)
                                {
                                    if (rawinfo.expInfos[exp_ind].endRT <= rtSeriesStarts[info_ind] + 1e-10)
                                    {
                                        continue;
                                    }
                                    if (!(rawinfo.expInfos[exp_ind].endRT <= rtSeriesEnds[info_ind] + 1e-10))
                                    {
                                        break;
                                    }
                                    rawinfo.expInfos[exp_ind].windowSeries.Add(rawinfo.isolationWindowInfos[info_ind]);
                                }
                            }
                        }
                        else
                        {
                            // With no per-window times, one experiment covers the whole runtime
                            // and receives a copy of every window.
                            RawExpInfo expInfo = new RawExpInfo();
                            expInfo.startRT = runtimeStartMin;
                            expInfo.endRT = runtimeEndMin;
                            expInfo.nce = NCE;
                            expInfo.windowSeries = new List<IsolationWindowInfo>(rawinfo.isolationWindowInfos);
                            this.rawinfo.expInfos.Add(expInfo);
                        }
                    }
                }
                catch (Exception e) when (!(e is BasicException))
                {
                    Utils.MyWarning("Unable to Parse Instrument Infomation From " + line.Trim());
                }

            }
        }

        private void ParseInstrumentData()
        {
            // When an earlier dump is reused, none of the instrument parsing below runs, and
            // pars.diaFlag is not applied to the loaded RawInfo.
            if (pars.useOldRawinfoFlag && File.Exists(pars.GetRawInfoPath(rawFilePath)))
            {
                Utils.MyInfo("Try to use old rawinfo.");
                this.rawinfo = RawInfo.LoadFromFile(pars.GetRawInfoPath(rawFilePath));
            }
            else
            {
                Utils.MyInfo("Try to generate new rawinfo.");
                this.rawinfo = new RawInfo();
                rawinfo.isDIA = pars.diaFlag;
                rawinfo.instrumentName = "Thermo_" + rawFile.GetInstrumentData().Name;
                // ExpectedRuntime is in minutes, and this converts it to seconds. Either
                // instrument parser may overwrite it later with the method's own duration.
                rawinfo.duration = rawFile.RunHeader.ExpectedRuntime * 60;
                if (pars.diaFlag)
                {
                    Utils.MyInfo("DIA Mode On.");
                    // The parser is chosen by substrings of the reported instrument name, and
                    // instrumentName is replaced by a fixed label. Any other instrument with DIA
                    // on throws.
                    if (rawinfo.instrumentName.Contains("Q Exactive") || rawinfo.instrumentName.Contains("QE"))
                    {
                        rawinfo.instrumentName = "Thermo_QE";
                        Utils.MyInfo("Your instrument is Thermo QE");
                        ParseInstrumentQEData();
                    }
                    else if (rawinfo.instrumentName.Contains("Lumos"))
                    {
                        rawinfo.instrumentName = "Thermo_Lumos";
                        Utils.MyInfo("Your instrument is Thermo Lumos");
                        ParseInstrumentLumosData();
                    }
                    else
                    {
                        throw new Exception("Unable to Support DIA Instrument: " + rawinfo.instrumentName);
                    }
                    rawinfo.RefillWinInfosFromSeries();
                }
            }
        }

        /// <summary>
        /// A light parse that reads the scan number, the retention time in seconds, the MS level
        /// and the master scan, but no peaks. Levels above MS3 leave spectrumType as the MS
        /// constructor set it. Three spellings of the master-scan label are accepted, and a later
        /// match overwrites an earlier one.
        /// </summary>
        public MS ParsePartMS(int scanNo)
        {
            MS spec = new MS();
            spec.scanNo = scanNo;
            spec.retentionTime = Convert.ToSingle(rawFile.RetentionTimeFromScanNumber(scanNo) * 60);
            var scanEvent = rawFile.GetScanEventForScanNumber(scanNo);
            if (scanEvent.MSOrder == MSOrderType.Ms)
            {
                spec.spectrumType = SpectrumType.MS1;
            }
            else if (scanEvent.MSOrder == MSOrderType.Ms2)
            {
                spec.spectrumType = SpectrumType.MS2;
            }
            else if (scanEvent.MSOrder == MSOrderType.Ms3)
            {
                spec.spectrumType = SpectrumType.MS3;
            }

            var trailers = rawFile.GetTrailerExtraInformation(scanNo);
            for (int i = 0; i < trailers.Length; i++)
            {
                if (trailers.Labels[i] == "Master Scan Number:" || trailers.Labels[i] == "Master Scan Number" || trailers.Labels[i] == "Master Index:") {
                    spec.masterScan = Convert.ToInt32(trailers.Values[i]);
                }
            }
            return spec;
        }

        /// <summary>
        /// Full parse of one scan into an MS. MS2 and MS3 scans are returned as a TandemMS through
        /// ParseTandemMS. The retention time is converted from minutes to seconds, so 12.5 min is
        /// stored as 750 s.
        /// </summary>
        public MS ParseMS(int scanNo)
        {
            MS spec = new MS();
            spec.scanNo = scanNo;
            
            spec.retentionTime = Convert.ToSingle(rawFile.RetentionTimeFromScanNumber(scanNo) * 60);
            var scanEvent = rawFile.GetScanEventForScanNumber(scanNo);
            var filter = rawFile.GetFilterForScanNumber(scanNo);
            
            var scan = Scan.FromFile(rawFile, scanNo);
            var scanStats = rawFile.GetScanStatsForScanNumber(scanNo);
            var trailers = rawFile.GetTrailerExtraInformation(scanNo);
            if (scanEvent.MSOrder == MSOrderType.Ms)
            {
                spec.spectrumType = SpectrumType.MS1;
            }
            else if (scanEvent.MSOrder == MSOrderType.Ms2)
            {
                spec.spectrumType = SpectrumType.MS2;
            }
            else if (scanEvent.MSOrder == MSOrderType.Ms3)
            {
                spec.spectrumType = SpectrumType.MS3;
            }
            if (scanEvent.MassAnalyzer == MassAnalyzerType.MassAnalyzerFTMS)
            {
                spec.instrumentType = InstrumentType.FTMS;
            }
            else if (scanEvent.MassAnalyzer == MassAnalyzerType.MassAnalyzerITMS)
            {
                spec.instrumentType = InstrumentType.ITMS;
            }
            else if (scanEvent.MassAnalyzer == MassAnalyzerType.MassAnalyzerASTMS)
            {
                spec.instrumentType = InstrumentType.ASTMS;
            }

            
            // Only negative polarity is written. Any other polarity keeps the MS default.
            if (scanEvent.Polarity == PolarityType.Negative)
            {
                spec.polarity = false;
            }

            

            // Takes the first "Ion Injection Time (ms):" trailer and stops there. Without one, the
            // field keeps its default.
            for (int i = 0; i < trailers.Length; i++)
            {
                if (trailers.Labels[i] == "Ion Injection Time (ms):")
                {
                    spec.ionInjectionTime = Convert.ToSingle(GetTrailerDataValueDouble(scanNo, i));
                    break;
                }
            }


            // The scan event text is kept because ParseTandemMS later reads the activation type
            // and NCE from it.
            spec.extraInfo = scanEvent.ToString();

            if (scanStats.IsCentroidScan)
            {
                spec.is_centroid = true;
            }
            else
            {
                spec.is_centroid = false;
            }

            // Centroiding happens only when pars.cent is set and the scan is profile data. FTMS
            // and ASTMS scans that have a centroid stream use the instrument's centroids. Every
            // other profile scan runs its segmented peaks through MaxQuantCentroided. When
            // centroiding is off, the segmented data is used as stored, profile or not.
            if (pars.cent && !spec.is_centroid)
            {
                if (scan.HasCentroidStream && (spec.instrumentType == InstrumentType.FTMS || spec.instrumentType == InstrumentType.ASTMS))
                {
                    CentroidStream cs = rawFile.GetCentroidStream(scanNo, false);
                    spec.masses = new List<double>(cs.Masses);
                    // Intensities are narrowed to float, so values keep only single precision from
                    // this point on.
                    spec.intensities = new List<float>(cs.Intensities.Select(x => System.Convert.ToSingle(x)));
                }
                else
                {
                    var ss = rawFile.GetSegmentedScanFromScanNumber(scanNo, scanStats);
                    spec.masses = new List<double>(ss.Positions);
                    spec.intensities = new List<float>(ss.Intensities.Select(x => System.Convert.ToSingle(x)));
                    CentroidedMethods.MaxQuantCentroided(ref spec);
                }
                spec.is_centroid = true;
            }
            else
            {
                var ss = rawFile.GetSegmentedScanFromScanNumber(scanNo, scanStats);
                spec.masses = new List<double>(ss.Positions);
                spec.intensities = new List<float>(ss.Intensities.Select(x => System.Convert.ToSingle(x)));
            }

            if (spec.spectrumType == SpectrumType.MS2 || spec.spectrumType == SpectrumType.MS3)
            {
                // MassCount - 1 selects the last precursor stage of the event. An MS3 event with
                // two reactions therefore uses reaction index 1.
                return ParseTandemMS(scanNo, scanEvent.MassCount - 1, spec);
            }

            return spec;
        }

        private double GetTrailerDataValueDouble(int scanNo, int labelInd)
        {
            var trailers = rawFile.GetTrailerExtraInformation(scanNo);
            object dataValue = rawFile.GetTrailerExtraValue(scanNo, labelInd);
            if (dataValue is string)
            {
                string s = dataValue.ToString().Trim();
                double val;
                if (s.Length == 0 || !double.TryParse(s, out val))
                {
                    dataValue = trailers.Values[labelInd].Trim();
                }
            }
            if (dataValue is string && dataValue.ToString().Trim().Length == 0)
            {
                return 0;
            }
            return Convert.ToDouble(dataValue);
        }

        /// <summary>
        /// Integer version of the same fallback. Text that is neither blank nor a valid integer,
        /// such as "3.0", makes Convert.ToInt32 throw.
        /// </summary>
        private int GetTrailerDataValueInt(int scanNo, int labelInd)
        {
            var trailers = rawFile.GetTrailerExtraInformation(scanNo);
            object dataValue = rawFile.GetTrailerExtraValue(scanNo, labelInd);
            if (dataValue is string)
            {
                string s = dataValue.ToString().Trim();
                int val;
                if (s.Length == 0 || !int.TryParse(s, out val))
                {
                    dataValue = trailers.Values[labelInd].Trim();
                }
            }
            if (dataValue is string && dataValue.ToString().Trim().Length == 0)
            {
                return 0;
            }
            return Convert.ToInt32(dataValue);
        }

        private TandemMS ParseTandemMS(int scanNo, int index, MS basicSpec)
        {
            // Builds the tandem record from the already parsed base spectrum. The trailers and
            // scan event are then read again to add the precursor details.
            var tandem = basicSpec.ToTandemMS();

            var trailers = rawFile.GetTrailerExtraInformation(scanNo);
            var scanEvent = rawFile.GetScanEventForScanNumber(scanNo);
            
            for (int i = 0; i < trailers.Length; i++)
            {
                if (trailers.Labels[i] == "Charge State:")
                {
                    int val_charge = GetTrailerDataValueInt(scanNo, i);
                    // A charge of 0 or less means unknown, and the charge bounds stay at their
                    // defaults. A positive charge pins both the lower and upper bound to that
                    // value.
                    if (val_charge > 0)
                        tandem.lowerCharge = tandem.upperCharge = val_charge;
                }
                else if (trailers.Labels[i] == "Master Scan Number:" || trailers.Labels[i] == "Master Scan Number" || trailers.Labels[i] == "Master Index:")
                {
                    tandem.masterScan = Convert.ToInt32(trailers.Values[i]);
                    // The master scan is also used as the precursor. Extract later replaces a
                    // precursor of 0 or 1 with the last MS1 it saw.
                    tandem.precursorScan = tandem.masterScan;
                }
                else if (trailers.Labels[i] == "HCD Energy:")
                {
                    tandem.nce = trailers.Values[i];
                }
                else if (trailers.Labels[i] == "Monoisotopic M/Z:")
                {
                    tandem.monoIsotopicMz = GetTrailerDataValueDouble(scanNo, i);
                }
            }
            tandem.activationCenter = scanEvent.GetReaction(index).PrecursorMass;
            tandem.activationWindow = scanEvent.GetIsolationWidth(index);

            // A missing or zero "Monoisotopic M/Z:" trailer falls back to the first mass in the
            // scan filter.
            if (tandem.monoIsotopicMz < 1e-10)
            {
                var scanFilter = rawFile.GetFilterForScanNumber(scanNo);
                tandem.monoIsotopicMz = scanFilter.GetMass(0);
            }



            string extraInfo = tandem.extraInfo.ToUpper().Substring(Math.Max(0, tandem.extraInfo.ToLower().IndexOf('@')));
            if (tandem.nce.Length == 0)
            {
                // Used only when no "HCD Energy:" trailer was found. It takes the text after the
                // last '@' plus a three-letter code, up to the last '['. In the example above,
                // this is Substring(4, 6), which gives "30.00 ".
                tandem.nce = extraInfo.Substring(extraInfo.LastIndexOf('@') + 4, Math.Max(0, extraInfo.LastIndexOf('[') - extraInfo.LastIndexOf('@') - 4));
            }
            // The combined activations are tested first, so a scan showing both ETD and HCD is
            // labeled EThcD rather than HCD. With no match, only a warning is logged,
            // activationType keeps its default and the scan is still returned.
            if (extraInfo.Contains("@ETD") && extraInfo.Contains("@CID"))
            {
                tandem.activationType = ActivationType.ETCID;
            }
            else if (extraInfo.Contains("@ETD") && extraInfo.Contains("@HCD"))
            {
                tandem.activationType = ActivationType.EThcD;
            }
            else if (extraInfo.Contains("@CID"))
            {
                tandem.activationType = ActivationType.CID;
            }
            else if (extraInfo.Contains("@HCD"))
            {
                tandem.activationType = ActivationType.HCD;
            }
            else if (extraInfo.Contains("@ETD"))
            {
                tandem.activationType = ActivationType.ETD;
            }
            else
            {
                Utils.MyWarning(String.Format("Tandem MS({0}) has unknown activation Type, skipped. Info: {1}", scanNo, tandem.extraInfo));
            }

            return tandem;
        }

        /// <summary>
        /// Parses and writes one scan outside the loops in Extract. The writer it needs must
        /// already exist: writerPFB when pfbFlag or onlyPfcFlag is set, writer4MSB when msbFlag is
        /// set, and writer otherwise. It records MS1 scan numbers but does not fill in missing
        /// precursors. The attribute lets these catch blocks see corrupted-state exceptions on .NET
        /// Framework.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void ParseAndWrite(int scanNo)
        {
            MS spec = null;
            try
            {
                spec = ParseMS(scanNo);
            }
            catch (Exception e)
            {
                Drop();
                throw new ScanParseException(scanNo, e);
            }

            try
            {
                if (spec.spectrumType == SpectrumType.MS1)
                {
                    lastMS1No2DecidePrecursorScan = spec.scanNo;
                }
                if (pars.pfbFlag || pars.onlyPfcFlag)
                {
                    writerPFB.Write(spec);
                }
                else if (pars.msbFlag)
                {
                    writer4MSB.Write(spec);
                }
                else
                {
                    writer.Write(spec);
                }
            }
            catch (Exception e)
            {
                Drop();
                throw new ScanWriteException(scanNo, e);
            }
        }

        public void Extract()
        {
            if (!File.Exists(rawFilePath))
            {
                throw new FileNotFoundException("Raw file doesn't exist.", rawFilePath);
            }
            Utils.MyInfo($"Begin to extract {this.rawFilePath}");
            rawFile = RawFileReaderAdapter.FileFactory(rawFilePath);
            // A file that failed to open, reports an error or is still being acquired is rejected.
            // It is disposed before the exception is thrown.
            if (!rawFile.IsOpen || rawFile.IsError || rawFile.InAcquisition)
            {
                rawFile.Dispose();
                throw new InvalidRawFileException(rawFilePath);
            }
            // Every later scan, filter and trailer call reads from the first MS device selected
            // here.
            rawFile.SelectInstrument(ThermoFisher.CommonCore.Data.Business.Device.MS, 1);
            
            ParseInstrumentData();
            
            // Both bounds are inclusive scan numbers, and every loop below runs from first through
            // last.
            int first = rawFile.RunHeaderEx.FirstSpectrum, last = rawFile.RunHeaderEx.LastSpectrum;

            //faims
            var dict_voltage = new Dictionary<double, int>();
            var scan_voltage_dict = new Dictionary<int, int>();
            int count_current = 0;
            pars.FAIMSFlag = false;
            // Get faims voltages.
            for (int scan = rawFile.RunHeaderEx.FirstSpectrum; scan <= rawFile.RunHeaderEx.LastSpectrum; scan++)
            {
                try
                {
                    var scan_filter = rawFile.GetFilterForScanNumber(scan).ToString();
                    int cv_index = scan_filter.IndexOf("cv=");
                    if (cv_index != -1)
                    {
                        // Any filter containing "cv=" switches FAIMS mode on, even if its value
                        // then fails to parse.
                        pars.FAIMSFlag = true;
                        // The voltage text runs from just after "cv=" to the next space, or to the
                        // end of the filter when no space follows.
                        string cv_str = scan_filter.Substring(cv_index + "cv=".Length);
                        int cv_str_last_sep_index = cv_str.IndexOf(' ');
                        if (cv_str_last_sep_index != -1)
                        {
                            cv_str = cv_str.Substring(0, cv_str_last_sep_index);
                        }
                        if (double.TryParse(cv_str, out var vol))
                        {
                            if (!dict_voltage.ContainsKey(vol))
                            {
                                dict_voltage[vol] = count_current;
                                count_current++;
                            }
                            scan_voltage_dict[scan] = dict_voltage[vol];
                        }
                        else
                        {
                            Utils.MyError($"Getting voltage list error!");
                        }
                    }

                }
                catch (Exception e)
                {
                    Utils.MyError(this.rawFilePath + " can't load, " + e.Message);
                    // A filter read failure stops extraction without Finish, so no rawinfo file is
                    // written; the raw file is closed and the failure goes to the caller.
                    Drop();
                    throw;
                }
            }

            // Finishes after the rawinfo has been built and the voltages collected. No writer is
            // created and no spectrum is read, so only the rawinfo dump is produced.
            if (pars.onlyPfcFlag)
            {
                this.Finish();
                return;
            }

            // With pfFlag set, the PF writer is always created, and the PFB and MGF writers are
            // added according to their flags. Otherwise exactly one writer is created, chosen in
            // the order PFB, MSB, default.
            if (pars.pfFlag)
            {
                writerPF = new SpectraWriterPF(rawFilePath, pars, rawinfo);
                if (pars.pfbFlag)
                {
                    writerPFB = new SpectraWriterPFB(rawFilePath, pars, rawinfo);
                }
                if (pars.mgfFlag)
                {
                    writer = new SpectraWriter(rawFilePath, pars, rawinfo);
                    writer.rawInfo = rawinfo;
                }
            }
            else if (pars.pfbFlag)
            {
                writerPFB = new SpectraWriterPFB(rawFilePath, pars, rawinfo);
            }
            else if (pars.msbFlag)
            {
                writer4MSB = new SpectraWriterMSB(rawFilePath, pars, rawinfo);
            }
            else
            {
                writer = new SpectraWriter(rawFilePath, pars, rawinfo);
                writer.rawInfo = rawinfo;
            }
            // Counted while writing and passed to the PF footer. MS3 scans are included in
            // ms2Count.
            int ms1Count = 0, ms2Count = 0;

            //when faims is on, we want to write raw.
            if (pars.FAIMSFlag)
            {
                // Binary headers must be written before any spectrum, and the matching footers
                // after the last one.
                if (pars.pfbFlag)
                {
                    writerPFB.WriteSpectrumBINHeader();
                }
                if (pars.pfFlag)
                {
                    writerPF.WriteSpectrumBINHeader();
                }
                foreach (var vol_i in dict_voltage)
                {
                    Utils.MyInfo($"Exporting spectrum at voltage {vol_i.Key}.");
                    // Each voltage pass walks the full scan range but parses only scans that have
                    // that voltage index. Parsing therefore happens once per scan, while the loop
                    // itself runs once per voltage.
                    for (int scan = first; scan <= last; scan++)
                    {
                        // Scans are written once per compensation voltage, in the order voltages
                        // first appear, so the output is grouped by voltage rather than by scan
                        // order. A scan without a readable voltage belongs to no pass.
                        if (!scan_voltage_dict.TryGetValue(scan, out int scan_vol) || scan_vol != vol_i.Value)
                        {
                            continue;
                        }
                        MS spec = null;
                        try
                        {

                            spec = ParseMS(scan);
                            if (pars.FAIMSFlag)
                            {
                                spec.FAIMSVoltage = vol_i.Key;
                            }
                        }
                        catch (Exception e)
                        {
                            Drop();
                            throw new ScanParseException(scan, e);
                        }

                        try
                        {

                            if (spec.spectrumType == SpectrumType.MS1)
                            {
                                lastMS1No2DecidePrecursorScan = spec.scanNo;
                                ms1Count++;
                            }

                            if (spec.spectrumType == SpectrumType.MS2 || spec.spectrumType == SpectrumType.MS3)
                            {
                                ms2Count++;
                                TandemMS tms = spec as TandemMS;
                                // A precursor of 0 or 1 counts as unset and takes the last MS1 of
                                // this pass. Scans at other voltages are skipped, so that MS1 was
                                // recorded at the same voltage.
                                if (tms.precursorScan == 0 || tms.precursorScan == 1)
                                {
                                    tms.precursorScan = lastMS1No2DecidePrecursorScan;
                                }
                            }
                            // The PF writer receives every spectrum when enabled. The spectrum
                            // also goes to one of the PFB writer, the MSB writer or the default
                            // writer, whichever is present.
                            if (pars.pfFlag)
                            {
                                writerPF.Write(spec);
                            }
                            if (pars.pfbFlag)
                            {
                                writerPFB.Write(spec);
                            }
                            else if (pars.msbFlag)
                            {
                                writer4MSB.Write(spec);
                            }
                            else if (writer != null)
                            {
                                writer.Write(spec);
                            }
                        }
                        catch (Exception e)
                        {
                            Drop();
                            throw new ScanWriteException(scan, e);
                        }

                        // Progress is reported every 200 scan numbers, based on the scan's
                        // position in the range. With first 1 and last 1000, scan 200 reports
                        // 20.00%. In FAIMS mode the figure restarts with each voltage pass.
                        if (scan % 200 == 0)
                        {
                            Utils.MyInfo($"<Output files>: {100.0 * (scan - first + 1) / (last - first + 1):F2}%");
                        }
                        // Forces a garbage collection every 10000 scan numbers to release memory
                        // from parsed spectra.
                        if (scan % 10000 == 0)
                        {
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }

                    }
                }
                // The PFB footer receives the last scan number, and the PF footer receives the MS1
                // and MS2 counts.
                if (pars.pfbFlag) { writerPFB.WriteSpectrumBINFooter(last); }
                if (pars.pfFlag) { writerPF.WriteSpectrumBINFooter(ms1Count, ms2Count); }
            }
            else if (pars.diaFlag)
            {
                // ExtractDIA creates and writes its own writer4DIA. The writers created above
                // receive no spectra and no headers in this branch, but Finish still finishes
                // them.
                ExtractDIA(pars.deconvFlag);
            }
            else
            {
                if (pars.pfbFlag)
                {
                    writerPFB.WriteSpectrumBINHeader();
                }
                if (pars.pfFlag)
                {
                    writerPF.WriteSpectrumBINHeader();
                }

                for (int scan = first; scan <= last; scan++)
                {
                    MS spec = null;
                    try
                    {
                        spec = ParseMS(scan);
                    }
                    catch (Exception e)
                    {
                        Drop();
                        throw new ScanParseException(scan, e);
                    }

                    try
                    {
                        if (spec.spectrumType == SpectrumType.MS1)
                        {
                            lastMS1No2DecidePrecursorScan = spec.scanNo;
                            ms1Count++;
                        }

                        if (spec.spectrumType == SpectrumType.MS2 || spec.spectrumType == SpectrumType.MS3)
                        {
                            ms2Count++;
                            TandemMS tms = spec as TandemMS;
                            if (tms.precursorScan == 0 || tms.precursorScan == 1)
                            {
                                tms.precursorScan = lastMS1No2DecidePrecursorScan;
                            }
                        }

                        // With pfFlag set, the PF writer receives every spectrum, and the PFB and
                        // MGF writers are added by their flags. Otherwise the spectrum goes to
                        // exactly one writer.
                        if (pars.pfFlag)
                        {
                            writerPF.Write(spec);
                            if (pars.pfbFlag)
                            {
                                writerPFB.Write(spec);
                            }
                            if (pars.mgfFlag)
                            {
                                writer.Write(spec);
                            }
                        }
                        else if (pars.pfbFlag)
                        {
                            writerPFB.Write(spec);
                        }
                        else if (pars.msbFlag)
                        {
                            writer4MSB.Write(spec);
                        }
                        else
                        {
                            writer.Write(spec);
                        }
                    }
                    catch (Exception e)
                    {
                        Drop();
                        throw new ScanWriteException(scan, e);
                    }

                    if (scan % 200 == 0)
                    {
                        Utils.MyInfo($"<Output files>: {100.0 * (scan - first + 1) / (last - first + 1):F2}%");
                    }

                    if (scan % 10000 == 0)
                    {
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
                if (pars.pfbFlag) { writerPFB.WriteSpectrumBINFooter(last); }
                if (pars.pfFlag) { writerPF.WriteSpectrumBINFooter(ms1Count, ms2Count); }
            }

            // mzML is written only when the default or MGF writer exists, into that writer's
            // output folder. It must come before Finish, because WriteMzML reads scans from the
            // raw file that Finish disposes.
            if (pars.exts.Contains(ExtensionType.MZML) && writer != null)
            {
                WriteMzML(Path.Combine(writer.outputPath, writer.pureFileName + ".mzml"));
            }
            Finish();
        }

        /// <summary>
        /// Writes an indented mzML document with three sections under the root. The using block
        /// flushes and closes the file, even when a section throws.
        /// </summary>
        private void WriteMzML(string mzmlPath)
        {
            using (XmlWriter xmlWriter = XmlWriter.Create(mzmlPath, new XmlWriterSettings { Indent = true }))
            {
                xmlWriter.WriteStartElement("mzML");
                WriteFileDescription(xmlWriter, rawFile);
                WriteInstrumentConfiguration(xmlWriter, rawFile);
                WriteSpectraData(xmlWriter, rawFile);
                xmlWriter.WriteEndElement(); // mzML
            }
        }

        /// <summary>
        /// Lists both MS1 and MSn spectrum kinds, whatever the file actually contains.
        /// </summary>
        private static void WriteFileDescription(XmlWriter xmlWriter, IRawDataPlus rawFile)
        {
            xmlWriter.WriteStartElement("fileDescription");
            xmlWriter.WriteStartElement("fileContent");
            xmlWriter.WriteElementString("cvParam", "MS:1000579"); // MS1 spectrum 
            xmlWriter.WriteElementString("cvParam", "MS:1000580"); // MSn spectrum
            xmlWriter.WriteEndElement(); // fileContent
            xmlWriter.WriteEndElement(); // fileDescription
        }

        /// <summary>
        /// Writes a single configuration with the instrument model name reported by the raw file.
        /// </summary>
        private static void WriteInstrumentConfiguration(XmlWriter xmlWriter, IRawDataPlus rawFile)
        {
            xmlWriter.WriteStartElement("instrumentConfigurationList");
            xmlWriter.WriteStartElement("instrumentConfiguration");
            xmlWriter.WriteAttributeString("id", "IC1"); // 示例 ID
            xmlWriter.WriteStartElement("cvParam");
            xmlWriter.WriteAttributeString("cvRef", "MS");
            xmlWriter.WriteAttributeString("accession", "MS:1000031"); // 示例: instrument model
            xmlWriter.WriteAttributeString("name", rawFile.GetInstrumentData().Model);
            xmlWriter.WriteEndElement(); // cvParam
            xmlWriter.WriteEndElement(); // instrumentConfiguration
            xmlWriter.WriteEndElement(); // instrumentConfigurationList
        }

        /// <summary>
        /// The list's count is the raw file's spectrum count, and each scan from 1 to that count
        /// gets one spectrum element. Its id is "scan=N" and its index is zero-based, so scan 5 has
        /// id "scan=5" and index 4. The ms level value is the name of the MSOrder enum member.
        /// </summary>
        private static void WriteSpectraData(XmlWriter xmlWriter, IRawDataPlus rawFile)
        {
            xmlWriter.WriteStartElement("run");
            xmlWriter.WriteStartElement("spectrumList");
            int totalSpectra = rawFile.RunHeaderEx.SpectraCount;
            xmlWriter.WriteAttributeString("count", totalSpectra.ToString());
            for (int scanNumber = 1; scanNumber <= totalSpectra; scanNumber++)
            {
                var scanEvent = rawFile.GetScanEventForScanNumber(scanNumber); 

                var scan = Scan.FromFile(rawFile, scanNumber);


                xmlWriter.WriteStartElement("spectrum");
                xmlWriter.WriteAttributeString("id", "scan=" + scanNumber);
                xmlWriter.WriteAttributeString("index", (scanNumber - 1).ToString());

                xmlWriter.WriteStartElement("cvParam");
                xmlWriter.WriteAttributeString("cvRef", "MS");
                xmlWriter.WriteAttributeString("accession", "MS:1000511");
                xmlWriter.WriteAttributeString("name", "ms level");
                xmlWriter.WriteAttributeString("value", scanEvent.MSOrder.ToString());
                xmlWriter.WriteEndElement(); // cvParam


                // Peaks come only from the centroid stream. A scan without that stream is written
                // with its ms level but no binaryDataArrayList.
                var cs = rawFile.GetCentroidStream(scanNumber, false);
                double[] mzArray = cs?.Masses;
                double[] intensityArray = cs?.Intensities;
                
                if (cs !=null && mzArray != null && intensityArray != null)
                {
                    xmlWriter.WriteStartElement("binaryDataArrayList");

                    // 写入 m/z 数据
                    WriteBinaryDataArray(xmlWriter, mzArray, "m/z array", "MS:1000514");

                    // 写入强度数据
                    WriteBinaryDataArray(xmlWriter, intensityArray, "intensity array", "MS:1000515");

                    xmlWriter.WriteEndElement(); // binaryDataArrayList
                }

                xmlWriter.WriteEndElement(); // spectrum
            }

            xmlWriter.WriteEndElement(); // spectrumList
            xmlWriter.WriteEndElement(); // run
        }

        /// <summary>
        /// Null or empty arrays are skipped with a console warning. Otherwise the method writes a
        /// cvParam naming the array, followed by the Base64 text of the raw doubles. For example,
        /// 10 values make 80 bytes and 108 Base64 characters.
        /// </summary>
        private static void WriteBinaryDataArray(XmlWriter xmlWriter, double[] data, string name, string accession)
        {
            if (data == null || data.Length == 0)
            {
                Console.WriteLine($"警告: 数据数组 {name} 为空，跳过写入.");
                return;
            }

            xmlWriter.WriteStartElement("binaryDataArray");

            // CV Param for this array
            xmlWriter.WriteStartElement("cvParam");
            xmlWriter.WriteAttributeString("cvRef", "MS");
            xmlWriter.WriteAttributeString("accession", accession);
            xmlWriter.WriteAttributeString("name", name);
            xmlWriter.WriteEndElement(); // cvParam

            // 编码二进制数据
            string encodedData = Convert.ToBase64String(ConvertDataToBinary(data));
            xmlWriter.WriteElementString("binary", encodedData);

            xmlWriter.WriteEndElement(); // binaryDataArray
        }


        private static byte[] ConvertDataToBinary(double[] data)
        {
            // The length is in bytes, at 8 bytes per double, so BlockCopy copies every value's
            // bytes unchanged.
            byte[] byteData = new byte[data.Length * sizeof(double)];
            Buffer.BlockCopy(data, 0, byteData, 0, byteData.Length);
            return byteData;
        }

        /// <summary>
        /// Writes one cycle's spectra in list order. Each MS1 updates the last-MS1 field. Every
        /// other spectrum is cast to TandemMS and always gets that MS1 as its precursor, replacing
        /// whatever value it had. The field carries over between cycles, so a cycle that starts
        /// with MS2s uses the previous cycle's MS1.
        /// </summary>
        private void WriteDIAMS(List<MS> msList)
        {
            foreach (var ms in msList)
            {
                if (ms.spectrumType == SpectrumType.MS1)
                {
                    lastMS1No2DecidePrecursorScan = ms.scanNo;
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
        /// Takes one cycle's spectra, either deconvolved or popped directly from the store. An
        /// empty cycle logs a warning and changes nothing. The ref parameters are not reassigned
        /// here.
        /// </summary>
        private void HandleEntireCycle(ref MSStore4DIA msStore4DIA, ref DefaultDeconvMethod deconvMethod, bool needDeconv, int cycle)
        {
            List<MS> msCollection = null;
            if (needDeconv)
            {
                msCollection = deconvMethod.DeconvEntireCycle(msStore4DIA, cycle);
            }
            else
            {
                msCollection = msStore4DIA.PopEntireCycle(cycle);
            }
            if (msCollection.Count == 0)
            {
                Utils.MyWarning(string.Format("Ignore cycle: {0} since it is empty!", cycle));
                return;
            }
            // With deconvolution, the experiment record is the deconvolver's rebuilt one.
            // Otherwise it is the record named by the first spectrum's expID.
            RawExpInfo currentExpInfo = needDeconv ? deconvMethod.GetNewExpInfo() : rawinfo.expInfos[msCollection[0].expID];
            if (msCollection.Count > 0)
            {
                if (needDeconv)
                {
                    // Deconvolved spectra are numbered sequentially from newScanNo across all
                    // cycles, replacing the raw scan numbers.
                    for (int i = 0; i < msCollection.Count; i++)
                    {
                        msCollection[i].scanNo = newScanNo++;
                    }
                }
                // startScanNo -1 marks a record with no cycle written yet, so start values are set
                // only once. The end values move forward with every cycle.
                if (currentExpInfo.startScanNo == -1)
                {
                    currentExpInfo.startScanNo = msCollection[0].scanNo;
                    currentExpInfo.startCycleNo = cycle;
                }
                currentExpInfo.endScanNo = msCollection[msCollection.Count - 1].scanNo;
                currentExpInfo.endCycleNo = cycle;
            }
            WriteDIAMS(msCollection);
        }

        /// <summary>
        /// Streams DIA scans into numbered cycles and writes each cycle with a delay. This leaves
        /// the current cycle and the two before it in the store, while older ones are handled. MS1
        /// scans are buffered until the next MS2 and join that MS2's cycle. A change of experiment
        /// flushes every open cycle before switching. Any scan above MS2 stops the extraction.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void ExtractDIA(bool canDeconv)
        {
            // Restarts deconvolved numbering at 1 for this extraction.
            newScanNo = 1;
            if (rawinfo.expInfos.Count == 0)
            {
                throw new Exception("Fatal: Cannot read Any Isolation Window Infos!");
            }

            if (pars.deisotopeFlag)
            {
                Utils.MyInfo("Output deisotoped ms2.");
            }
            int curExpInfoID = 0;
            int curDone = 0, curAvailable = 0;
            int curDropped = 0;
            writer4DIA = new SpectraWriterDIADB(rawFilePath, pars, rawinfo);
            // Whether to deconvolve is decided per experiment, from its window layout and the
            // allowed window overlap. It is decided again at every experiment change.
            bool need2Deconv = canDeconv ? DefaultDeconvMethod.IsRawExpInfoNeedDeconv(this.pars.deconv_allowed_window_overlap, rawinfo.expInfos[curExpInfoID]) : false;
            MSStore4DIA msStore = new MSStore4DIA(rawinfo.expInfos[curExpInfoID]);
            DefaultDeconvMethod deconvMethod = need2Deconv ? new DefaultDeconvMethod(pars, rawinfo.expInfos[curExpInfoID]) : null;
            // The DIA writer is told which experiment record it is writing before the first
            // spectrum arrives.
            writer4DIA.currentRawExpInfo = need2Deconv ? deconvMethod.GetNewExpInfo() : rawinfo.expInfos[curExpInfoID];
            int first = rawFile.RunHeaderEx.FirstSpectrum, last = rawFile.RunHeaderEx.LastSpectrum;

            var ms1Buf = new List<MS>();
            for (int scan = first; scan <= last; scan++)
            {
                MS spec = null;
                try
                {

                    spec = ParseMS(scan);
                }
                catch (Exception e)
                {
                    Drop();
                    throw new ScanParseException(scan, e);
                }


                if (spec.spectrumType == SpectrumType.MS1)
                {
                    ms1Buf.Add(spec);
                }
                else if (spec.spectrumType == SpectrumType.MS2)
                {
                    TandemMS tms = spec as TandemMS;
                    if (pars.deisotopeFlag)
                    {
                        tms = MSUtils.DeIsotope(tms);
                    }
                    // The experiment and the window within it are found by the tolerance in
                    // Params. A scan matching no experiment stops the extraction.
                    int expID = rawinfo.FindExpId(tms, Params.is_ms2tol_ppm, Params.ms2tol);
                    if (expID == -1)
                    {
                        Drop();
                        throw new Exception(string.Format("Cannot find Exp Info for Scan {0}", tms.scanNo));
                    }
                    int seriesID = rawinfo.expInfos[expID].FindSeriesID(tms, Params.is_ms2tol_ppm, Params.ms2tol);
                    tms.seriesID = seriesID;
                    // The window with series ID 0 opens a new cycle, and every other window stays
                    // in the current one. With three windows, the first MS2s 0, 1, 2 form cycle 1
                    // and the next 0 starts cycle 2. If the run begins with window 0, cycle 0
                    // never receives an MS2 and is later reported as empty.
                    tms.cycleNo = tms.seriesID == 0 ? (curAvailable + 1) : curAvailable;
                    tms.expID = expID;

                    if (tms.cycleNo != curAvailable)
                    {
                        // When cycle c starts, cycles up to c-6 are removed from the store. Those
                        // were already handled, since handling reaches c-3. For example, when
                        // cycle 7 starts, cycles 0 and 1 are dropped and cycles up to 4 are
                        // handled.
                        for (; curDropped < curAvailable - 4; curDropped++)
                        {
                            msStore.PopEntireCycle(curDropped);
                        }
                    }

                    if (ms1Buf.Count > 0)
                    {
                        // At an experiment boundary, the first buffered MS1's retention time
                        // becomes both the old experiment's end and the new experiment's start.
                        if (expID != curExpInfoID)
                        {
                            rawinfo.expInfos[curExpInfoID].endRT = ms1Buf[0].retentionTime;
                            rawinfo.expInfos[expID].startRT = ms1Buf[0].retentionTime;
                        }
                        foreach (var ms1 in ms1Buf)
                        {
                            ms1.cycleNo = tms.cycleNo;
                            ms1.expID = tms.expID;
                            msStore.AddMS1(ms1);
                        }
                        ms1Buf.Clear();
                    }

                    msStore.AddMS2(tms);
                    // An experiment change must also start a new cycle, or the method throws. All
                    // cycles up to curAvailable are then handled and removed, and the new MS2
                    // already carries cycle curAvailable+1. The store, deconvolver and writer then
                    // switch to the new experiment.
                    if (expID != curExpInfoID)
                    {
                        if (tms.cycleNo == curAvailable)
                        {
                            throw new Exception("A new experiment does not carry a new cycle!!!!Ask the coder!");
                        }
                        for (; curDone <= curAvailable; curDone++)
                        {
                            HandleEntireCycle(ref msStore, ref deconvMethod, need2Deconv, curDone);
                        }
                        for (; curDropped <= curAvailable; curDropped++)
                        {
                            msStore.PopEntireCycle(curDropped);
                        }
                        if (need2Deconv)
                        {
                            // After deconvolution, the experiment list keeps the deconvolver's
                            // rebuilt record in place of the one that was parsed.
                            rawinfo.expInfos[curExpInfoID] = deconvMethod.GetNewExpInfo();
                        }
                        curExpInfoID = expID;
                        msStore.ResetRawExpInfo(rawinfo.expInfos[curExpInfoID]);
                        need2Deconv = canDeconv ? DefaultDeconvMethod.IsRawExpInfoNeedDeconv(this.pars.deconv_allowed_window_overlap, rawinfo.expInfos[curExpInfoID]) : false;
                        deconvMethod = need2Deconv ? new DefaultDeconvMethod(pars, rawinfo.expInfos[curExpInfoID]) : null;
                        writer4DIA.currentRawExpInfo = need2Deconv ? deconvMethod.GetNewExpInfo() : rawinfo.expInfos[curExpInfoID];
                    }
                    else
                    {
                        if (tms.cycleNo != curAvailable)
                        {
                            // Handles cycles up to two behind the last started one. For example,
                            // when cycle 3 starts after cycle 2, only cycle 0 is written, and
                            // cycles 1 and 2 remain in the store.
                            for (; curDone <= curAvailable - 2; curDone++)
                            {
                                HandleEntireCycle(ref msStore, ref deconvMethod, need2Deconv, curDone);
                            }
                        }
                    }
                    curAvailable = tms.cycleNo;
                }
                else
                {
                    Drop();
                    throw new Exception("We can only process MS1 & MS2 in DIA mode currently.");
                }


                if (scan % 200 == 0)
                {
                    Utils.MyInfo($"<Output files>: {100.0 * (scan - first + 1) / (last - first + 1):F2}%");
                }

                if (scan % 10000 == 0)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            // MS1 scans left after the last MS2 join the final cycle and the current experiment
            // before the remaining cycles are flushed.
            if (ms1Buf.Count > 0)
            {
                foreach (var ms1 in ms1Buf)
                {
                    ms1.cycleNo = curAvailable;
                    ms1.expID = curExpInfoID;
                    msStore.AddMS1(ms1);
                }
                ms1Buf.Clear();
            }
            for (; curDone <= curAvailable; curDone++)
            {
                HandleEntireCycle(ref msStore, ref deconvMethod, need2Deconv, curDone);
            }
            // Gives the writer the final experiment record. With deconvolution, the record rebuilt
            // by the deconvolver is also stored back into the experiment list.
            writer4DIA.currentRawExpInfo = need2Deconv ? deconvMethod.GetNewExpInfo() : rawinfo.expInfos[curExpInfoID];
            if (need2Deconv)
            {
                rawinfo.expInfos[curExpInfoID] = deconvMethod.GetNewExpInfo();
            }
        }
    }
}
