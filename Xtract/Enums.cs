/*
 * Four enumerations for activation, extension, instrument and spectrum kinds, each ending in NONE.
 */
namespace Xtract
{
    public enum ActivationType
    {
        /// <summary>
        /// As value zero, HCD, not NONE, is the default.
        /// </summary>
        HCD,
        CID,
        ETD,
        ETCID,
        ETHCD,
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
        NONE
    }

    public enum InstrumentType
    {
        ITMS,
        FTMS,
        ALL,
        NONE
    }

    public enum SpectrumType
    {
        MS1,
        MS2,
        MS3,
        NONE
    }
}
