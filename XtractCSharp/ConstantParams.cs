/*
 * Holds the program's constants: fixed limits, product strings, and the texts for errors, help and
 * command-line options. Most error texts are composite format strings whose placeholders the
 * exception classes fill in. The configuration messages are themselves made by formatting a shared
 * template at type initialization. Non-const members are public static fields that can be
 * reassigned at runtime, but derived strings are computed once and do not follow such changes.
 */
using System;

namespace XtractCSharp
{
    public class ConstantParams
    {
        /// <summary>
        /// Is a property rather than a field, so every read builds a new DateTime.
        /// </summary>
        public static DateTime LICENSEEXPIREDATE
        {
            get
            {
                return new DateTime(2100, 1, 1);
            }
        }
        public static TimeSpan LICENSEEXPIREWARNINGINTERVAL = TimeSpan.FromDays(30);
        /// <summary>
        /// Being const, its value is compiled into each place that reads it.
        /// </summary>
        public const bool INTERACTMODE = false;
        /// <summary>
        /// e.g. max window width o 1000
        /// </summary>
        public const int MAXWIN = 1000;
        /// <summary>
        /// Evaluates to 536,870,912 at compile time, within int range.
        /// </summary>
        public const int MAXBUFFLEN = 1024 * 1024 * 512;
        /// <summary>
        /// used in log4net
        /// </summary>
        public const string PRODUCTNAME = "xtract";
        /// <summary>
        /// used in log4net
        /// </summary>
        public const string PRODUCTVERSION = "3.0.0";
        public const string PRODUCTOWNER = "Owned by Example Studio, 2014";
        /***
         * 
         *                      Config file Error Type*/
        public static string INVALIDCONFFORMATERROR = "Not an appropriate parameter file!";
        /// <summary>
        /// Is formatted twice. The first Format puts the setting name in {0} and the allowed values
        /// in {1}, and turns {{0}} into a literal {0} that InvalidConfigurationException later
        /// fills with the line number. For example, INVALIDCONFISOTOPEERROR becomes 'Line {0}:
        /// invalid isotope type, supporting values are ON|OFF.'
        /// </summary>
        public static string CONFERRORTEMPLATE = "** Error in parameter file **\r\nLine {{0}}: invalid {0} type, supporting values are {1}.";
        /// <summary>
        /// Static fields initialise in textual order, so these derived messages must stay below
        /// CONFERRORTEMPLATE; placed above it they would format a null template and type
        /// initialization would fail.
        /// </summary>
        public static string INVALIDCONFEXTERROR = string.Format(CONFERRORTEMPLATE, "extension", "MS1|MS2|MGF|PFD");
        public static string INVALIDCONFACTERROR = string.Format(CONFERRORTEMPLATE, "activation", "ALL|NONE");
        public static string INVALIDCONFCENTERROR = string.Format(CONFERRORTEMPLATE, "centroided", "ON|OFF");
        public static string INVALIDCONFISOTOPEERROR = string.Format(CONFERRORTEMPLATE, "isotope", "ON|OFF");
        public static string INVALIDCONFDIAERROR = string.Format(CONFERRORTEMPLATE, "DIA", "ON|OFF");
        public static string INVALIDCONFCHARGEERROR = string.Format(CONFERRORTEMPLATE, "charge", "e.g 1-9");
        /// <summary>
        /// Is not built from the template: {0} is the line number and {1} the unrecognised key,
        /// both supplied directly.
        /// </summary>
        public static string INVALIDCONFKEYERROR = "** Error in parameter file **\r\nLine {0}: no such key {1}.";
        /***
         * 
         *                      License File Error Type*/
        public static string LICENSEEXPRIREDERROR = "Sorry, the license has expired.\r\n[pXtract] <Exception>: Please visit http://vendor.example/ and download the newest version.";
        public static string LICENSEEXPRIREWARNING = "The current license will expire in a few days, you need to import a new valid license in time. Please contact support@vendor.example";
        /// <summary>
        /// Is built once when the class initialises, using the current culture's short date format
        /// at that moment.
        /// </summary>
        public static string LICENSEEXPRIRENORMAL = "The software will expire in " + LICENSEEXPIREDATE.ToShortDateString();
        /***
        * 
        *                      Cmd Param Error Type*/
        public static string INVALIDARGNUMERROR = "Invalid number of command arguments.";
        /// <summary>
        /// {0} receives the raw file path from InvalidRawFileException.
        /// </summary>
        public static string INVALIDRAWFILEERROR = "Unable to open {0} using RawFileReader.";
        public static string RAWNOEXISTSWARNING = "Find no raws in {0}.";
        /// <summary>
        /// ScanParseException fills {0} with the scan number, {1} with the exception type and {2}
        /// with its message. The next two strings follow the same pattern for ScanWriteException
        /// and DIADeconvException, the last with a cycle number in {0}.
        /// </summary>
        public static string SCANPARSEERROR = "ScanNo: {0}: Error happened while parsing this scan. Error Type: {1}, Error message: {2}";
        public static string SCANWRITEERROR = "ScanNo: {0}: Error happened while writing this scan. Error Type: {1}, Error message: {2}";
        public static string DIADECONVERROR = "Cycle: {0}: Error happened while parsing this cycle. Error Type: {1}, Error message: {2}";

        /***
        * 
        *                      Command line*/
        public static string INVALIDARG = "Usage: xtract.exe input_file_path ... [-options]\r\n" +
            "For more information, type xtract.exe --help or see the User Guide.";
        /// <summary>
        /// Is multi-line help text joined with CRLF breaks; its examples show the two invocation
        /// styles, a parameter file alone or options followed by files and directories.
        /// </summary>
        public static string HELPINFO = "NAME\r\n" +
            "\txtract.exe\r\n" +
            "DESCRIPTION\r\n" +
            "\tExtract text-plain spectra from binary Thermo Scientific RAW FILES. \r\n" +
            "\tWhen [FILE] is set to be a configuration file, no more options expected. \r\n" +
            "\tWhen [FILE] is a file with RAW extension or a directory containing RAW files , options will take effect. \r\n" +
            "\tSee User Guide to get more information on configuration file.\r\n" +
            "\r\n" +
            "AUTHOR\r\n" +
            "\tWritten by Alex Sample.\r\n" +
            "USAGE\r\n" +
            "\txtract.exe parameter_file_path\r\n" +
            "\tOR\r\n" +
            "\txtract.exe [OPTION]... [FILE]...\r\n" +
            "\te.g.\txtract.exe config.ini\r\n" +
            "\te.g.\txtract.exe -ms -h \"F:\\data\\input 1\" \"F:\\data\\input 2\\data1.raw\" E:\\Data\\QE\\data1.raw";

        /// <summary>
        /// Describes each command-line option; these texts state defaults and ranges, but nothing
        /// here enforces them.
        /// </summary>
        public static string CMDHELP = "Get help information.";
        public static string CMDAPROMPT = "Take effect for MS/MS. Turn on this switch to hold different activation types spectra in one file. Turn off to split in different files.";
        public static string CMDCPROMPT = "Make results centroided. In default case, this switch is on.";
        public static string CMDPPROMPT = "Make results profile. In default case, this switch is off.";
        public static string CMDHPROMPT = "Do NOT output monoisotopic Mz. In default case, we use monoisotopic Mz if possible.";
        public static string CMDIPROMPT = "The decimal place of intensity. The value goes from 1 to 9. Default is -i 1.";
        public static string CMDMPROMPT = "The decimal place of m/z ratio. The value goes from 1 to 9. Default is -m 5.";
        public static string CMDZPROMPT = "Charge range of the spectra. The range could be any interval between 1 and 9. Default is -z 2-3.";
        public static string CMDMSPROMPT = "Export MS1 and MS2 files.";
        public static string CMDMS1PROMPT = "Export MS1 file(s).";
        public static string CMDMS2PROMPT = "Export MS2 file(s).";
        public static string CMDMS3PROMPT = "Export MS3 file(s).";
        public static string CMDPFDPROMPT = "Export PFD file(s).";
        public static string CMDMGFPROMPT = "Export MGF file(s).";
        public static string CMDPFBPROMPT = "Export PFB file(s).";
        public static string CMDPFCPROMPT = "Export PFC file(s).";
        public static string CMDMSBPROMPT = "Export MSB file(s).";
        public static string CMDOPROMPT = "Outputs directory. e.g. -o \"F:\\data\\output 1\"";
        public static string CMDDECONVALLOWEDWINDOWOVERLAPPPMPROMPT = "when deconv is open, we will not deconv window width < this value.";
        public static string CMDDECONVPEAKINTENSITYRATIOTHRESHOLDPROMPT = "when deconv is open, we will not deconv window width < this value.";
        public static string CMDDIAPROMPT = "Processing DIA data. If on, xtract will automatically extract isolation windows & experiment infos(Thermo QE or Thermo Lumos). It will also output data in binary format clustered by window, output ms scan infos. Meanwhile, It can deconv overlap50% data if the exact switch is on.";
        public static string CMDDIADECONVPROMPT = "If swith dia is on, Deconv overlap50% data(do not recommand).";
        public static string CMDDEISOTOPEPROMPT = "If on, output deisotoped data(do not recommand).";
        public static string CMDUSEOLDRAWINFOPROMPT = "If on, use <rawpath>.rawinfo instead of generate a new rawinfo. Users can specify their own rawinfo using this parameter.";
        public static string CMDMS1ERRPPMPROMPT = "Default is 10ppm.";
        public static string CMDMS2ERRPPMPROMPT = "Default is 10ppm.";
    }
}
