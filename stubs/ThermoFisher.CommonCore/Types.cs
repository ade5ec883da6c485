/*
 * Stand-in for the Thermo RAW file reader (ThermoFisher.CommonCore.*): the types and members
 * XtractCSharp calls, filled by RawFile.cs from a plain-text file.
 */
using System;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Filter;
using ThermoFisher.CommonCore.Data.FilterEnums;

namespace ThermoFisher.CommonCore.Data
{
    public class Reaction
    {
        public double PrecursorMass { get; set; }
    }
}

namespace ThermoFisher.CommonCore.Data.Filter
{
    public interface IScanFilter
    {
        double GetMass(int index);
    }
}

namespace ThermoFisher.CommonCore.Data.FilterEnums
{
    public enum MSOrderType { Ms = 1, Ms2, Ms3 }

    public enum MassAnalyzerType { MassAnalyzerITMS, MassAnalyzerFTMS, MassAnalyzerASTMS }

    public enum PolarityType { Negative, Positive }
}

namespace ThermoFisher.CommonCore.Data.Business
{
    public enum Device { MS }

    public class InstrumentData
    {
        public string Name { get; set; }
        public string Model { get; set; }
    }

    public class RunHeader
    {
        public double ExpectedRuntime { get; set; }
        public int FirstSpectrum { get; set; }
        public int LastSpectrum { get; set; }
        public int SpectraCount { get; set; }
    }

    public class ScanStatistics
    {
        public int ScanNumber { get; set; }
        public bool IsCentroidScan { get; set; }
    }

    public class CentroidStream
    {
        public double[] Masses { get; set; }
        public double[] Intensities { get; set; }
    }

    public class SegmentedScan
    {
        public double[] Positions { get; set; }
        public double[] Intensities { get; set; }
    }

    public class LogEntry
    {
        public string[] Labels { get; set; }
        public string[] Values { get; set; }
        public int Length { get { return Labels.Length; } }
    }

    public class Scan
    {
        public bool HasCentroidStream { get; private set; }

        /// <summary>
        /// Only HasCentroidStream is set in this stub, true when the centroid stream has at least
        /// one mass; the real Scan.FromFile also fills in the scan's segmented data, centroid
        /// stream and statistics.
        /// </summary>
        public static Scan FromFile(Interfaces.IRawDataPlus rawFile, int scanNumber)
        {
            return new Scan { HasCentroidStream = rawFile.GetCentroidStream(scanNumber, false).Masses.Length > 0 };
        }
    }
}

namespace ThermoFisher.CommonCore.Data.Interfaces
{
    public interface IScanEvent
    {
        MSOrderType MSOrder { get; }
        MassAnalyzerType MassAnalyzer { get; }
        PolarityType Polarity { get; }
        int MassCount { get; }
        Reaction GetReaction(int index);
        double GetIsolationWidth(int index);
    }

    public interface IRawDataPlus : IDisposable
    {
        bool IsOpen { get; }
        bool IsError { get; }
        bool InAcquisition { get; }
        RunHeader RunHeader { get; }
        RunHeader RunHeaderEx { get; }
        void SelectInstrument(Device device, int number);
        string GetInstrumentMethod(int index);
        InstrumentData GetInstrumentData();
        double RetentionTimeFromScanNumber(int scanNumber);
        IScanEvent GetScanEventForScanNumber(int scanNumber);
        IScanFilter GetFilterForScanNumber(int scanNumber);
        ScanStatistics GetScanStatsForScanNumber(int scanNumber);
        CentroidStream GetCentroidStream(int scanNumber, bool includeReferenceAndExceptionPeaks);
        SegmentedScan GetSegmentedScanFromScanNumber(int scanNumber, ScanStatistics stats);
        LogEntry GetTrailerExtraInformation(int scanNumber);
        object GetTrailerExtraValue(int scanNumber, int index);
    }
}
