/*
 * Stand-in for the Thermo RAW file reader (ThermoFisher.CommonCore.*), which no registry here
 * serves. It does not read Thermo's binary format: it reads a plain-text file given in place of a
 * .raw file, in this stand-in's own layout, and answers only the members XtractCSharp calls. Every
 * value comes from that file. The layout (one "key = value" a line; '#' starts a comment line):
 *
 *   instrument_name = Q Exactive HF        run header: instrument name and model, expected
 *   instrument_model = Q Exactive HF       run time in minutes
 *   expected_runtime = 60
 *   method                                 instrument method text, every line up to "end method"
 *   ...
 *   end method
 *   scan 1                                 one block a scan, numbered from 1 in order
 *   rt = 0.5                               retention time in minutes
 *   filter = FTMS + p NSI Full ms [350.00-1500.00]   scan event and filter text
 *   order = Ms                             Ms, Ms2 or Ms3
 *   analyzer = FTMS                        FTMS, ITMS or ASTMS
 *   polarity = Positive                    Positive or Negative
 *   centroid = 0                           1 when the scan's own peaks are centroided
 *   reaction = 500.25 2.0                  precursor m/z and isolation width, one a stage
 *   trailer Charge State: = 2              a trailer label and its value
 *   peaks = 100.1:10 200.2:20              the scan's own peaks (profile or centroided), m/z:intensity
 *   centroids = 100.1:10 200.2:20          the centroid stream, when there is one
 *   end scan
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Filter;
using ThermoFisher.CommonCore.Data.FilterEnums;
using ThermoFisher.CommonCore.Data.Interfaces;

namespace ThermoFisher.CommonCore.RawFileReader
{
    public static class RawFileReaderAdapter
    {
        public static IRawDataPlus FileFactory(string path)
        {
            return new TextRawFile(path);
        }
    }

    internal class ScanBlock
    {
        public double Rt;
        public string Filter = "";
        public MSOrderType Order = MSOrderType.Ms;
        public MassAnalyzerType Analyzer = MassAnalyzerType.MassAnalyzerFTMS;
        public PolarityType Polarity = PolarityType.Positive;
        public bool Centroid;
        public List<double[]> Reactions = new List<double[]>();
        public List<string> Labels = new List<string>(), Values = new List<string>();
        public double[] Masses = new double[0], Intensities = new double[0];
        public double[] CentroidMasses, CentroidIntensities;
    }

    internal class TextRawFile : IRawDataPlus
    {
        private readonly List<ScanBlock> scans = new List<ScanBlock>();
        private string method = "", name = "", model = "";
        private double runtime;

        public bool IsOpen { get; private set; }
        public bool IsError { get; private set; }
        /// <summary>
        /// Always false in this stub; the real reader reports true while the instrument is still
        /// writing the file.
        /// </summary>
        public bool InAcquisition { get { return false; } }

        public TextRawFile(string path)
        {
            try
            {
                Read(File.ReadAllLines(path));
                IsOpen = true;
            }
            catch (Exception)
            {
                IsError = true;
            }
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static void Peaks(string text, out double[] masses, out double[] intensities)
        {
            var pairs = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':')).ToList();
            masses = pairs.Select(p => Number(p[0])).ToArray();
            intensities = pairs.Select(p => Number(p[1])).ToArray();
        }

        private void Read(string[] lines)
        {
            ScanBlock scan = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line == "method")
                {
                    var text = new List<string>();
                    for (i++; lines[i].Trim() != "end method"; i++)
                        text.Add(lines[i]);
                    method = string.Join("\n", text);
                    continue;
                }
                if (line.StartsWith("scan "))
                {
                    if (int.Parse(line.Substring(5)) != scans.Count + 1)
                        throw new InvalidDataException("scans must be numbered from 1 in order: " + line);
                    scan = new ScanBlock();
                    continue;
                }
                if (line == "end scan")
                {
                    scans.Add(scan);
                    scan = null;
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                    throw new InvalidDataException("no '=' in: " + line);
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (scan == null)
                {
                    switch (key)
                    {
                        case "instrument_name": name = value; break;
                        case "instrument_model": model = value; break;
                        case "expected_runtime": runtime = Number(value); break;
                        default: throw new InvalidDataException("unknown key: " + key);
                    }
                    continue;
                }
                if (key.StartsWith("trailer "))
                {
                    scan.Labels.Add(key.Substring("trailer ".Length));
                    scan.Values.Add(value);
                    continue;
                }
                switch (key)
                {
                    case "rt": scan.Rt = Number(value); break;
                    case "filter": scan.Filter = value; break;
                    case "order": scan.Order = (MSOrderType)Enum.Parse(typeof(MSOrderType), value); break;
                    case "analyzer": scan.Analyzer = (MassAnalyzerType)Enum.Parse(typeof(MassAnalyzerType), "MassAnalyzer" + value); break;
                    case "polarity": scan.Polarity = (PolarityType)Enum.Parse(typeof(PolarityType), value); break;
                    case "centroid": scan.Centroid = value == "1"; break;
                    case "reaction":
                        scan.Reactions.Add(value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray());
                        break;
                    case "peaks": Peaks(value, out scan.Masses, out scan.Intensities); break;
                    case "centroids": Peaks(value, out scan.CentroidMasses, out scan.CentroidIntensities); break;
                    default: throw new InvalidDataException("unknown key: " + key);
                }
            }
        }

        private ScanBlock At(int scanNumber)
        {
            if (scanNumber < 1 || scanNumber > scans.Count)
                throw new ArgumentOutOfRangeException("scanNumber", scanNumber, "no such scan");
            return scans[scanNumber - 1];
        }

        /// <summary>
        /// Does nothing in this stub, which has a single set of scans; the real reader switches the
        /// device that later header and scan calls read from.
        /// </summary>
        public void SelectInstrument(Device device, int number)
        {
        }

        public void Dispose()
        {
            IsOpen = false;
        }

        /// <summary>
        /// The index is ignored in this stub, which holds one method text; the real reader returns
        /// the method of the instrument at that index.
        /// </summary>
        public string GetInstrumentMethod(int index)
        {
            return method;
        }

        public InstrumentData GetInstrumentData()
        {
            return new InstrumentData { Name = name, Model = model };
        }

        public RunHeader RunHeader
        {
            get { return new RunHeader { ExpectedRuntime = runtime }; }
        }

        public RunHeader RunHeaderEx
        {
            get { return new RunHeader { ExpectedRuntime = runtime, FirstSpectrum = 1, LastSpectrum = scans.Count, SpectraCount = scans.Count }; }
        }

        public double RetentionTimeFromScanNumber(int scanNumber)
        {
            return At(scanNumber).Rt;
        }

        public IScanEvent GetScanEventForScanNumber(int scanNumber)
        {
            return new ScanEvent(At(scanNumber));
        }

        public IScanFilter GetFilterForScanNumber(int scanNumber)
        {
            return new ScanEvent(At(scanNumber));
        }

        public ScanStatistics GetScanStatsForScanNumber(int scanNumber)
        {
            return new ScanStatistics { ScanNumber = scanNumber, IsCentroidScan = At(scanNumber).Centroid };
        }

        /// <summary>
        /// The second argument is ignored in this stub; the real reader adds reference and
        /// exception peaks to the stream only when it is true.
        /// </summary>
        public CentroidStream GetCentroidStream(int scanNumber, bool includeReferenceAndExceptionPeaks)
        {
            ScanBlock scan = At(scanNumber);
            return new CentroidStream { Masses = scan.CentroidMasses ?? new double[0], Intensities = scan.CentroidIntensities ?? new double[0] };
        }

        public SegmentedScan GetSegmentedScanFromScanNumber(int scanNumber, ScanStatistics stats)
        {
            ScanBlock scan = At(scanNumber);
            return new SegmentedScan { Positions = scan.Masses, Intensities = scan.Intensities };
        }

        public LogEntry GetTrailerExtraInformation(int scanNumber)
        {
            ScanBlock scan = At(scanNumber);
            return new LogEntry { Labels = scan.Labels.ToArray(), Values = scan.Values.ToArray() };
        }

        /// <summary>
        /// A number where the value reads as one, otherwise the text.
        /// </summary>
        public object GetTrailerExtraValue(int scanNumber, int index)
        {
            string value = At(scanNumber).Values[index];
            double number;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return number;
            return value;
        }
    }

    internal class ScanEvent : IScanEvent, IScanFilter
    {
        private readonly ScanBlock scan;

        public ScanEvent(ScanBlock scan)
        {
            this.scan = scan;
        }

        public MSOrderType MSOrder { get { return scan.Order; } }
        public MassAnalyzerType MassAnalyzer { get { return scan.Analyzer; } }
        public PolarityType Polarity { get { return scan.Polarity; } }
        public int MassCount { get { return scan.Reactions.Count; } }

        public Reaction GetReaction(int index)
        {
            return new Reaction { PrecursorMass = scan.Reactions[index][0] };
        }

        public double GetIsolationWidth(int index)
        {
            return scan.Reactions[index].Length > 1 ? scan.Reactions[index][1] : 0;
        }

        public double GetMass(int index)
        {
            return scan.Reactions[index][0];
        }

        public override string ToString()
        {
            return scan.Filter;
        }
    }
}
