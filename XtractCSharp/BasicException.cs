/*
 * Defines the program's exception types: each one keeps its text in err_msg and reports it through
 * an overridden Message. A subclass either publishes a static PROMPT string, which the
 * parameterless base constructor picks up by reflection, or builds err_msg from ConstantParams
 * format strings using a line number, raw file path, scan number or cycle. The wrapping exceptions
 * keep the inner exception in their own subException field and pass only the formatted text to the
 * base class.
 */
using System;

namespace XtractCSharp
{
    public class BasicException : ApplicationException
    {
        /// <summary>
        /// Holds the text that Message returns; it stays null when neither a PROMPT field nor a
        /// message is supplied.
        /// </summary>
        public string err_msg;
        /// <summary>
        /// GetType() gives the runtime type, so a subclass's public static PROMPT is found even
        /// though the lookup runs in the base constructor. GetValue(null) works because PROMPT is
        /// static.
        /// </summary>
        public BasicException()
        {
            //analysis the field "PROMPT" in all kinds of exceptions
            if (GetType().GetField("PROMPT") != null)
                err_msg = GetType().GetField("PROMPT").GetValue(null).ToString();
        }
        public BasicException(string message)
            : base(message)
        {
            err_msg = message;
        }

        /// <summary>
        /// Always returns err_msg and ignores what ApplicationException stored, so subclasses that
        /// only assign err_msg still report their text.
        /// </summary>
        public override string Message
        {
            get
            {
                return err_msg;
            }
        }
    }

    public class LicenseExpiredException : BasicException
    {
        public static string PROMPT = ConstantParams.LICENSEEXPRIREDERROR;
        public LicenseExpiredException()
        { }
    }

    public class InvalidConfigurationException : BasicException
    {
        public static string PROMPT = ConstantParams.INVALIDCONFFORMATERROR;
        public enum ETYPE
        {
            FORMAT = 0,
            KEY = 1,
            EXT = 2,
            ACT = 3,
            ISOTOPE = 4,
            CENT = 5,
            MONOFLAG = 6,
            CHARGE = 7,
            DIA = 8,
            DECONV = 9,
            DEISOTOPE = 10,
            MSB = 11,
        }

        public InvalidConfigurationException()
        { }
        public InvalidConfigurationException(ETYPE t, int lineno, params string[] args)
            : base()
        {
            switch (t)
            {
                case ETYPE.FORMAT:
                    err_msg = ConstantParams.INVALIDCONFFORMATERROR;
                    break;

                case ETYPE.KEY:
                    err_msg = string.Format(ConstantParams.INVALIDCONFKEYERROR, lineno, args[0]);
                    break;
                case ETYPE.EXT:
                    err_msg = string.Format(ConstantParams.INVALIDCONFEXTERROR, lineno);
                    break;
                case ETYPE.ACT:
                    err_msg = string.Format(ConstantParams.INVALIDCONFACTERROR, lineno);
                    break;
                case ETYPE.ISOTOPE:
                    err_msg = string.Format(ConstantParams.INVALIDCONFISOTOPEERROR, lineno);
                    break;
                case ETYPE.CENT:
                    err_msg = string.Format(ConstantParams.INVALIDCONFCENTERROR, lineno);
                    break;
                case ETYPE.CHARGE:
                    err_msg = string.Format(ConstantParams.INVALIDCONFCHARGEERROR, lineno);
                    break;
                case ETYPE.DIA:
                    err_msg = string.Format(ConstantParams.INVALIDCONFDIAERROR, lineno);
                    break;
                default:
                    err_msg = ConstantParams.INVALIDCONFFORMATERROR;
                    break;
            }
        }
    }

    public class InvalidRawFileException : BasicException
    {
        public static string PROMPT = ConstantParams.INVALIDRAWFILEERROR;
        /// <summary>
        /// Is an empty string, not null, when the parameterless constructor is used.
        /// </summary>
        public string rawFilePath = "";
        public InvalidRawFileException()
        {
        }

        public InvalidRawFileException(string rawFilePath) :
            base(string.Format(ConstantParams.INVALIDRAWFILEERROR, rawFilePath))
        {
            this.rawFilePath = rawFilePath;
        }
    }

    public class ScanParseException : BasicException
    {
        public int scanNo = -1;
        public ScanParseException()
        { }
        public Exception subException = null;
        /// <summary>
        /// subException must be non-null, because its type and message are read to format the base
        /// message before the constructor body runs.
        /// </summary>
        public ScanParseException(int scanNo, Exception subException) :
            base(string.Format(ConstantParams.SCANPARSEERROR, scanNo, subException.GetType(), subException.Message))
        {
            this.scanNo = scanNo;
            this.subException = subException;
        }
    }
    public class ScanWriteException : BasicException
    {
        public int scanNo = -1;
        public ScanWriteException()
        { }
        public Exception subException = null;
        /// <summary>
        /// Follows the same contract as ScanParseException but uses the writing template.
        /// </summary>
        public ScanWriteException(int scanNo, Exception subException) :
            base(string.Format(ConstantParams.SCANWRITEERROR, scanNo, subException.GetType(), subException.Message))
        {
            this.scanNo = scanNo;
            this.subException = subException;
        }
    }
    public class DIADeconvException : BasicException
    {
        public int cycle = -1;
        public DIADeconvException()
        { }
        public Exception subException = null;
        /// <summary>
        /// Works like the scan exceptions but is keyed by cycle; cycle stays -1 with the
        /// parameterless constructor.
        /// </summary>
        public DIADeconvException(int cycle, Exception subException) :
            base(string.Format(ConstantParams.DIADECONVERROR, cycle, subException.GetType(), subException.Message))
        {
            this.cycle = cycle;
            this.subException = subException;
        }
    }
}
