/*
 * Declares four enumerations for spectrum level, activation, output extension and instrument type,
 * each with a NONE member.
 */
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Business;
using ThermoFisher.CommonCore.Data.Filter;
using ThermoFisher.CommonCore.Data.FilterEnums;
using ThermoFisher.CommonCore.Data.Interfaces;
using ThermoFisher.CommonCore.RawFileReader;

namespace XtractCSharp
{
    public enum SpectrumType
    {
        MS1,
        MS2,
        MS3,
        NONE
    }

    public enum ActivationType
    {
        HCD,
        CID,
        ETD,
        ETCID,
        EThcD,
        ALL,
        NONE
    }

    public enum ExtensionType
    {
        MS1,
        MS2,
        MS3,
        MGF,
        PFD,
        MSCSV,
        DIAPEAKS,
        MSB,
        PFB,
        PFC,
        MZML,
        NONE,
        /// <summary>
        /// Values are implicit and follow position, so NONE is 11 and PF1 is 12; inserting or
        /// reordering members shifts every later value.
        /// </summary>
        PF1,
        PF1IDXL,
        PF2,
        PF2IDXL
    }

    public enum InstrumentType
    {
        ITMS,
        FTMS,
        ASTMS,
        ALL,
        NONE
    }
}
