namespace Xtract
{
    using System;

    class ConstantParams
    {
        public const bool INTERACTMODE =
#if INTERACT
            true;
#else
            false;
#endif

        public const double HMASS = 1.00727647012;
        public const double EPS = 1e-6;
        public const int MAXBUFFLEN = 33554432;
        public static DateTime LICENSEEXPIREDATE
        {
            get
            {
                return new DateTime(2100, 1, 1);
            }
        }
        public static TimeSpan LICENSEEXPIREWARNINGINTERVAL = TimeSpan.FromDays(1);

        public const string PRODUCTNAME = "xtract";
        public const string PRODUCTVERSION = "3.0.0";
        public const string PRODUCTOWNER = "Owned by soldeNia Studio, 2014";

        #region Configuration Messages

        public static string INVALIDCONFFORMATERROR = "Not an appropriate parameter file!";
        public static string CONFERRORTEMPLATE = "** Error in parameter file **\r\nLine {{0}}: invalid {0} type, supporting values are {1}.";
        public static string INVALIDCONFEXTERROR = string.Format(CONFERRORTEMPLATE, "extension", "MS1|MS2|MGF|PFD");
        public static string INVALIDCONFACTERROR = string.Format(CONFERRORTEMPLATE, "activation", "ALL|NONE");
        public static string INVALIDCONFCENTERROR = string.Format(CONFERRORTEMPLATE, "centroided", "ON|OFF");
        public static string INVALIDCONFISOTOPEERROR = string.Format(CONFERRORTEMPLATE, "isotope", "ON|OFF");
        public static string INVALIDCONFDIAERROR = string.Format(CONFERRORTEMPLATE, "DIA", "ON|OFF");
        public static string INVALIDCONFCHARGEERROR = string.Format(CONFERRORTEMPLATE, "charge", "e.g 1-9");        
        public static string INVALIDCONFKEYERROR = "** Error in parameter file **\r\nLine {0}: no such key {1}.";

        #endregion

        #region Exception Messages

        public static string LICENSEEXPRIREDERROR = "Sorry, the license has expired.\r\n[pXtract] <Exception>: Please visit http://www.labsoft.example/ and download the newest version.";
        public static string LICENSEEXPRIREWARNING = "The current license will expire in a few days, you need to import a new valid license in time. Please contact info@labsoft.example";
        public static string LICENSEEXPRIRENORMAL = "The software will expire in " + LICENSEEXPIREDATE.ToShortDateString();

        public static string INVALIDARGNUMERROR = "Invalid number of command arguments.";
        public static string INVALIDXMLFILEERROR = "Unable to process {0}.";
        public static string XMLNOEXISTSWARNING = "Find no mzXMLs or mzMLs in {0}.";
        public static string XMLELEMENTNOTFOUNDERROR = "Cannot find Element: {0}.";
        public static string INVALIDXMLELEMENTERROR = "Invalid XML Element: {0} - {1}.";
        public static string SCANPARSEERROR = "ScanNo: {0}: Error happened while parsing this scan. Error Type: {1}, Error message: {2}";
        public static string SCANWRITEERROR = "ScanNo: {0}: Error happened while writing this scan. Error Type: {1}, Error message: {2}";

        #endregion

        #region Message Prompt

        /// <summary>
        /// When the program is started with invalid argument messages, this message will be promted.
        /// </summary>
        public static string
            INVALIDARG = "Usage: xtract.exe input_file_path ... [-options]\r\nFor more information, type xtract.exe --help or see the User Guide.";

        /// <summary>
        /// Print the help information.
        /// </summary>
        public static string
            HELPINFO = "NAME\r\n\txtract.exe\r\nDESCRIPTION\r\n\tExtract text-plain spectra from binary ProteoWizard mzXML or mzML FILES. \r\n\tWhen [FILE] is set to be a configuration file, no more options expected. \r\n\tWhen [FILE] is a file with mzXML/mzML extension or a directory containing mzXML/mzML files , options will take effect. \r\n\tSee User Guide to get more information on configuration file.\r\n\r\nAUTHOR\r\n\tWritten by Jane Doe.\r\nUSAGE\r\n\txtract.exe parameter_file_path\r\n\tOR\r\n\txtract.exe [OPTION]... [FILE]...\r\n\te.g.\txtract.exe config.ini\r\n\te.g.\txtract.exe -ms -h \"F:\\data\\input 1\" \"F:\\data\\input 2\\data1.mzML\" E:\\Data\\QE\\data1.mzXML";

        /// <summary>
        /// Help infomation of each option.
        /// </summary>
        public static string
            CMDHELP = "Get help information.";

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

        public static string CMDMSBPROMPT = "Export MSB file(s).";

        public static string CMDOPROMPT = "Outputs directory. e.g. -o \"F:\\data\\output 1\"";

        public static string CMDDIAPROMPT =
      "Processing DIA data. If on, xtract will automatically extract isolation windows & experiment infos(Thermo QE or Thermo Lumos). It will also output data in binary format clustered by window, output ms scan infos. Meanwhile, It can deconv overlap50% data if the exact switch is on.";

        public static string CMDUSEOLDRAWINFOPROMPT = "If on, use <rawpath>.rawinfo instead of generate a new rawinfo. Users can specify their own rawinfo using this parameter.";

        public static string CMDDIADECONVPROMPT = "If swith dia is on, Deconv overlap50% data(do not recommand).";

        public static string CMDDEISOTOPEPROMPT = "If on, output deisotoped data(do not recommand).";

        public static string CMDMS2ERRPPMPROMPT = "Default is 10ppm.";
        #endregion

    }
}
