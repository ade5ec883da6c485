/*
 * Gathers the program-wide shared values: the tool name, configuration and helper file names, the
 * binary size units used for readable sizes, dialog message and tip texts, bracketed section
 * headers, status strings, and enums. Those enums' numbers double as the selection indexes that
 * other classes switch on. All members are static and are read through the class name.
 */
using System;
using System.Threading.Tasks;

namespace pLink.SDK
{
    /// <summary>
    /// Static field initializers run in the order they appear, so a value built from another field,
    /// such as MSG_PCONFIG_ERROR_ or MSG_DATE_EXPIRED_, must stay below that field. Moved above it,
    /// the value would be built from null.
    /// </summary>
    class Constants
    {
		public static readonly string PLINK_NAME_            = "pLink";
		/// <summary>
		/// Parsed from text with the current culture when the type is initialized.
		/// MSG_DATE_EXPIRED_ shows it with ToShortDateString, so the displayed form follows the
		/// machine settings.
		/// </summary>
		public static readonly DateTime EXPIRED_TIME_        = DateTime.Parse("2028-1-10");
		public static readonly string SLASH_                 = "\\";
        /// <summary>
        /// Placeholder that the GetAttributes and GetStrFormat methods put in when a value is
        /// missing or an index is unknown.
        /// </summary>
        public static readonly string VALUE_ERROR_           = "NULL";
        public static readonly string VALUE_WARNING_         = "NONE";
		/// <summary>
		/// Path
		/// </summary>
		public static readonly string PATH_VERSION_          = "version";
		public static readonly string PATH_COUNTRIES_        = "countries.ini";
		public static readonly string PATH_LICENSE_          = "pLink.license";
		public static readonly string PATH_WELCOME_          = "Welcome.exe";
		public static readonly string PATH_DB_               = "db.ini";
		public static readonly string PATH_XLINK_            = "xlink.ini";
        public static readonly string PATH_SUMO_             = "sumo.ini";
		public static readonly string PATH_ENZYME_           = "enzyme.ini";
		public static readonly string PATH_MOD_              = "modification.ini";
		public static readonly string PATH_QUANT_            = "quant.ini";
		public static readonly string PATH_PCONFIG_          = "pConfig.exe";
		public static readonly string PATH_PPARSE_           = "pParse.exe";
		public static readonly string PATH_PPARSE2PLUS_      = "pParse2Plus.bat";
		public static readonly string PATH_COMBINE_          = "combine.exe";
		public static readonly string PATH_COMBINE_SS_       = "combineSS.exe";
		public static readonly string PATH_PLINK_KERNEL_     = "searcher.exe";
		public static readonly string PATH_PLINK_KERNEL_Multi_  = "MultiProcess.bat";
		public static readonly string PATH_DRAW_             = "draw.exe";
		public static readonly string PATH_PQUANT_           = "pQuant.exe";
		public static readonly string PATH_USER_GUIDE_       = "pLink2 User Guide.pdf";
		public static readonly string PATH_RECENT_           = "recent.txt";
		public static readonly string PATH_QUANT_PARAM_      = "pQuant_cfg.txt";
		public static readonly string PATH_ELEMENT_          = "element.ini";
		public static readonly string PATH_AA_               = "aa.ini";
		public static readonly string PATH_GLYCO_            = "glyco.ini";  
		public static readonly string PATH_HELLO_            = "dbgen.exe";
		public static readonly string PATH_PQUANT_N14N15_    = "UltraQuant.exe";
		public static readonly string PATH_QUANT_N14N15_PARAM_ = "UltraQuant_N14N15_cfg.txt";
		public static readonly string PATH_ELEMENT_N14N15_   = "element_UQ.ini";
		public static readonly string PATH_AA_N14N15_        = "aa_UQ.ini";
		/// <summary>
		/// Other
		/// </summary>
		public static readonly int INT_VALID_DAYS_     = 180;
		public static readonly int INT_MAX_NUM_RECENTS_      = 10;
		public static readonly int INT_SUCCESS_CODE_         = 1024;
		/// <summary>
		/// Binary units: 1 KB is 1024 bytes, 1 MB is 1024 KB and 1 GB is 1024 MB. They are doubles,
		/// so Utils.GetFileSize divides without integer truncation; for example, 1536 / KB_ gives
		/// 1.5.
		/// </summary>
		public static readonly double GB_                    = 1024.0 * 1024.0 * 1024.0;
		public static readonly double MB_                    = 1024.0 * 1024.0;
		public static readonly double KB_                    = 1024.0;
		/// <summary> 
		/// Message
		/// </summary>
		public static readonly string CUSTOMIZE_DB_ = "Customize Database...";
        public static readonly string MSG_SS_ERROR_             = "Sorry, You can only select one SS linker!";
        public static readonly string MSG_CLEAVABLE_ERROR_             = "Sorry, You can only select one cleavable linker!";
        public static readonly string MSG_SUMO_ERROR_             = "Sorry, You can only select one sumo linker!";
		public static readonly string MSG_PCONFIG_ERROR_        = "Sorry, something is wrong with " + PATH_PCONFIG_ + "!";
		/// <summary>
		/// Unlike MSG_PCONFIG_ERROR_, these messages spell the file names out literally, so
		/// renaming a PATH_ constant leaves its message unchanged.
		/// </summary>
		public static readonly string MSG_DB_ERROR_             = "Sorry, The db.ini cannot be opened!";
		public static readonly string MSG_XLINK_ERROR_          = "Sorry, The xlink.ini cannot be opened!";
        public static readonly string MSG_SUMO_FILE_ERROR_      = "Sorry, The sumo.ini cannot be opened!";
		public static readonly string MSG_ENZYME_ERROR_         = "Sorry, The enzyme.ini cannot be opened!";
		public static readonly string MSG_MOD_ERROR_            = "Sorry, The modification.ini cannot be opened!";
		public static readonly string MSG_RECENT_ERROR_         = "Sorry, The recent.txt cannot be opened!";
		/// <summary>
		/// OneFile's constructor shows this text, followed by the exception details, when a path
		/// cannot be read.
		/// </summary>
		public static readonly string MSG_OPEN_FILE_ERROR_      = "Sorry, Open file error!";
		public static readonly string MSG_COUNTRY_ERROR_        = "Sorry, The countries.ini cannot be opened!";
		public static readonly string MSG_QUANT_ERROR_          = "Sorry, The quant.ini cannot be opened!";
		public static readonly string MSG_QUANT_FILE_ERROR_     = "Sorry, The pQuant_cfg.txt cannot be opened!";
		public static         string TASK_NOT_EXIST_            = "The task does not exist!";
		public static readonly string MSG_ADD_RAW_ERROR_        = "Sorry, All RAW files should be in the same directory!";
		public static readonly string MSG_NO_LICENSE_          = "Sorry, your license is missing.";
		public static readonly string MSG_INCOMPLETE_INFO_      = "All input must not be empty.";
		public static readonly string MSG_WRONG_EMAIL_          = "The format of email address is wrong.";
		public static readonly string MSG_COPY_HINT_            = "Please paste (Ctrl+V) the registration information into the body of your e-mail and send it to support@registration.example.";
		public static readonly string MSG_DATE_EXPIRED_         = "Sorry, pLink 3 is expired on " + EXPIRED_TIME_.ToShortDateString() + ", please update!";
        public static readonly string MSG_GLOBAL_FDR_METHODS_   = "The subgroup FDR of inter-protein cross-links will be higher than the set threshold in global FDR estimation.";
		public static readonly string MSG_OUTPUT_ERROR_         = "Sorry, there is no output content!";
		public static readonly string MSG_EXIT_                 = "Save the task before exit?";
		public static readonly string MSG_NEW_                  = "Save before new another task?";
		public static readonly string MSG_OPEN_                 = "Save before open another task?";
		public static readonly string MSG_STOP_                 = "Task was stopped!";
		public static readonly string TIP_N15_LABEL_ = "Already switch model to 15N for you!";
		public static readonly string TIP_NONE_QUANTITATION_ = "↑ No ms1 for quantitation.";
        public static readonly string TIP_MGF_FORMAT_ = "No processing of precursors.\nWill affect the number and accuracy of the results.";
		/// <summary>
		/// Section
		/// </summary>
		public static readonly string SEC_VERSION_              = "[version]";
		public static readonly string SEC_CONFIG_               = "[config]";
		public static readonly string SEC_SCORE_                = "[score]";
        public static readonly string SEC_LOG_                  = "[log]";
		public static readonly string SEC_FLOW_                 = "[flow]";
		public static readonly string SEC_QUANT_                = "[quant]";
		public static readonly string SEC_DB_                   = "[database]";
		public static readonly string SEC_MOD_                  = "[modification]";
		public static readonly string SEC_LINKER_               = "[linker]";
		public static readonly string SEC_IONS_                 = "[ions]";
		public static readonly string SEC_FILTER_               = "[filter]";
		public static readonly string SEC_SPEC_                 = "[spectrum]";
		/// <summary>
		/// Status
		/// </summary>
		public static readonly string STATUS_READY_             = "Ready";
        public static readonly string STATUS_RUNNING_           = "Running";

		/// <summary>
		/// Tasks
		/// </summary>
        public enum FlowOptions {CONVENTIONAL = 0, SS = 1, SUMO = 2, CLEAVABLE_CID_ETD = 3, CLEAVABLE_STEPPED_HCD = 4};
        /// <summary>
        /// FileList.format_ holds one of these numbers. Its switches map the three RAW variants to
        /// the same raw filter and extension, and D_TIMS_TOF to a folder filter.
        /// </summary>
        public enum FormatOptions { RAW = 0, RAW_FAIMS = 1, RAW_ASTRAL = 2, D_TIMS_TOF = 3, MGF = 4, PF2 = 5};
		/// <summary>
		/// QuantParam.quant_type_ holds one of these numbers. 0 is the value SetDefaultValues
		/// starts from, and any number outside the list falls to the default branch of QuantParam's
		/// switches.
		/// </summary>
		public enum QuantOptions { Labeling_None = 0, Labeling_15N = 1, Labeling_Leiker = 2 };
        public enum MultiType {Thread = 0, Process = 1};
		/// <summary>
		/// Format
		/// </summary>
        public static readonly string FAT_RAW_               = "raw";
        public static readonly string FAT_D_                 = "d";
        public static readonly string FAT_MGF_               = "mgf";
        public static readonly string FAT_PF2_               = "pf2";
    }
}
