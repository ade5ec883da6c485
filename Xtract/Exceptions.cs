/*
 * Defines the program's exception types, all sharing a public err_msg string that their Message
 * property returns in place of the base message. A subclass either builds err_msg from a
 * ConstantParams template through BasicException(string), or gets it through the parameterless
 * constructor, which reads a public static PROMPT field by reflection.
 * InvalidConfigurationException picks its template from an ETYPE value and a line number. The XML
 * and scan exceptions also keep the path, element, scan number or cause in public fields for
 * callers.
 */
using System;

namespace Xtract
{
    class BasicException : ApplicationException
    {
        public string err_msg;

        //override used to inherit field PROMPT
        public BasicException()
        {
            // The PROMPT field is looked up by name on the runtime type. A subclass that declares
            // its own public static PROMPT therefore gets that text as its message without passing
            // anything. For BasicException itself, err_msg stays null.
            if (GetType().GetField("PROMPT") != null)
            {
                err_msg = GetType().GetField("PROMPT").GetValue(null).ToString();
            }
        }

        public BasicException(string message)
            : base(message)
        {
            err_msg = message;
        }

        /// <summary>
        /// Message reports err_msg, not the text given to the base constructor; the two match only
        /// on the string constructor path.
        /// </summary>
        public override string Message
        {
            get
            {
                return err_msg;
            }
        }
    }

    class LicenseExpiredException : BasicException
    {
        public LicenseExpiredException() { }
        public static string PROMPT = ConstantParams.LICENSEEXPRIREDERROR;
    }

    class InvalidConfigurationException : BasicException
    {
        public enum ETYPE { FORMAT, KEY, EXT, ACT, ISOTOPE, CENT, MONOFLAG, CHARGE, DIA, MSB }

        //override used to inherit field PROMPT
        public InvalidConfigurationException() { }

        /// <summary>
        /// No base constructor is named, so the parameterless BasicException constructor runs first
        /// and sets err_msg from PROMPT; the switch then overwrites it. Each pre-formatted template
        /// still holds a {0} slot, which the line number fills. MONOFLAG, MSB and any other value
        /// fall back to the format message.
        /// </summary>
        public InvalidConfigurationException(ETYPE t, int lineno, params string[] args)
        {
            switch (t)
            {
                case InvalidConfigurationException.ETYPE.FORMAT:
                    {
                        err_msg = ConstantParams.INVALIDCONFFORMATERROR;
                        break;
                    }
                case InvalidConfigurationException.ETYPE.KEY:
                    {
                        // KEY needs the offending key as args[0]; if it is called with no extra
                        // arguments, indexing args throws.
                        err_msg = string.Format(ConstantParams.INVALIDCONFKEYERROR, lineno, args[0]);
                        break;
                    }
                case InvalidConfigurationException.ETYPE.EXT:
                    {
                        err_msg = string.Format(ConstantParams.INVALIDCONFEXTERROR, lineno);
                        break;
                    }
                case InvalidConfigurationException.ETYPE.ACT:
                    {
                        err_msg = string.Format(ConstantParams.INVALIDCONFACTERROR, lineno);
                        break;
                    }
                case InvalidConfigurationException.ETYPE.ISOTOPE:
                    {
                        err_msg = string.Format(ConstantParams.INVALIDCONFISOTOPEERROR, lineno);
                        break;
                    }
                case InvalidConfigurationException.ETYPE.CENT:
                    {
                        err_msg = string.Format(ConstantParams.INVALIDCONFCENTERROR, lineno);
                        break;
                    }
                case InvalidConfigurationException.ETYPE.CHARGE:
                    {
                        err_msg = string.Format(ConstantParams.INVALIDCONFCHARGEERROR, lineno);
                        break;
                    }
                case InvalidConfigurationException.ETYPE.DIA:
                    {
                        err_msg = string.Format(ConstantParams.INVALIDCONFDIAERROR, lineno);
                        break;
                    }
                default:
                    {
                        err_msg = ConstantParams.INVALIDCONFFORMATERROR;
                        break;
                    }
            }
        }

        public static string PROMPT = ConstantParams.INVALIDCONFFORMATERROR;
    }

    class InvalidXmlFileException : BasicException
    {
        public string xmlFilePath = "";

        public InvalidXmlFileException() { }
        /// <summary>
        /// The reason is appended straight after the formatted path text, with no separator. The
        /// two subclasses below pass their own formatted element message as that reason.
        /// </summary>
        public InvalidXmlFileException(string xmlFilePath, string reason = "")
            : base(string.Format(ConstantParams.INVALIDXMLFILEERROR, xmlFilePath) + reason)
        {
            this.xmlFilePath = xmlFilePath;
        }

        public static string PROMPT = ConstantParams.INVALIDXMLFILEERROR;
    }

    class XmlElementNotFoundException : InvalidXmlFileException
    {
        public string elementName = "";

        public XmlElementNotFoundException() { }
        public XmlElementNotFoundException(string elementName, string xmlFilePath)
            : base(xmlFilePath, string.Format(ConstantParams.XMLELEMENTNOTFOUNDERROR, elementName))
        {
            this.elementName = elementName;
        }
    }

    class InvalidXmlElementException : InvalidXmlFileException
    {
        public string elementName = "";
        public string invalidReason = "";

        public InvalidXmlElementException() { }
        /// <summary>
        /// Both the element name and the reason are formatted into the message and also kept
        /// separately for callers.
        /// </summary>
        public InvalidXmlElementException(string elementName, string invalidReason, string xmlFilePath)
            : base(xmlFilePath, string.Format(ConstantParams.INVALIDXMLELEMENTERROR, elementName, invalidReason))
        {
            this.elementName = elementName;
            this.invalidReason = invalidReason;
        }
    }

    class ScanParseException : BasicException
    {
        public Exception subException;
        /// <summary>
        /// scanNo stays -1 when the parameterless constructor is used.
        /// </summary>
        public int scanNo = -1;

        public ScanParseException() { }
        /// <summary>
        /// The inner exception's type and message go into the text, so subException must not be
        /// null here. The exception is kept in subException and is not passed to the base as
        /// InnerException.
        /// </summary>
        public ScanParseException(int scanNo, Exception subException) : base(string.Format(ConstantParams.SCANPARSEERROR, scanNo, subException.GetType(), subException.Message))
        {
            this.scanNo = scanNo;
            this.subException = subException;
        }
    }

    /// <summary>
    /// Exception will be thrown while writing down a scan.
    /// </summary>
    class ScanWriteException : BasicException
    {
        public Exception subException;
        public int scanNo = -1;

        public ScanWriteException() { }
        /// <summary>
        /// Has the same shape as ScanParseException but uses the write template. XmlExtractor
        /// throws it with the scan number after dropping its readers and writers when a write
        /// fails.
        /// </summary>
        public ScanWriteException(int scanNo, Exception subException) : base(string.Format(ConstantParams.SCANWRITEERROR, scanNo, subException.GetType(), subException.Message))
        {
            this.scanNo = scanNo;
            this.subException = subException;
        }
    }
}
