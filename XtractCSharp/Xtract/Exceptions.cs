/*
 * Defines the program's exception types; every other type here derives from BasicException, whose
 * Message returns the err_msg field instead of the base message. Derived types either pass a
 * formatted message up, or use the parameterless constructor, which reads a public static PROMPT
 * field from the runtime type by reflection. The scan, write and DIA exceptions also keep the
 * failing number and the inner exception.
 */
using System;

namespace Xtract
{
	class BasicException:ApplicationException
	{
		public string err_msg;
		public BasicException()
		{
			// GetType() returns the most derived class, so a subclass's public static PROMPT is
			// found and read with a null target. A type with no PROMPT leaves err_msg null, and
			// Message then returns null.
			if (this.GetType().GetField("PROMPT") != null)
				err_msg = this.GetType().GetField("PROMPT").GetValue(null).ToString();
		}

		public BasicException(string message):base(message)
		{
			err_msg = message;
		}

		/// <summary>
		/// Overridden so that the text in err_msg is what callers see, including when a constructor
		/// never passes it to the base.
		/// </summary>
		public override string Message
		{
			get
			{
				return err_msg;
			}
		}
	}

	class LicenseExpiredException:BasicException
	{
		public static string PROMPT = ConstantParams.LICENSEEXPRIREDERROR;
		public LicenseExpiredException() : base() { }
	}

	class InvalidConfigurationException : BasicException
	{
		public enum ETYPE { FORMAT, KEY, EXT, ACT, ISOTOPE, CENT, MONOFLAG, CHARGE, DIA, MSB }
		public static string PROMPT = ConstantParams.INVALIDCONFFORMATERROR;

		public InvalidConfigurationException() : base() { }
		/// <summary>
		/// This implicitly runs the parameterless base constructor first, which sets err_msg to
		/// PROMPT, and the switch then overwrites it. KEY reads args[0], so it needs at least one
		/// argument; MONOFLAG and MSB fall through to the format message.
		/// </summary>
		public InvalidConfigurationException(ETYPE t, int lineno, params string[] args)
		{
			switch (t)
			{
				case ETYPE.FORMAT: err_msg = ConstantParams.INVALIDCONFFORMATERROR; break;
				case ETYPE.KEY: err_msg = string.Format(ConstantParams.INVALIDCONFKEYERROR, lineno, args[0]); break;
				case ETYPE.EXT: err_msg = string.Format(ConstantParams.INVALIDCONFEXTERROR, lineno); break;
				case ETYPE.ACT: err_msg = string.Format(ConstantParams.INVALIDCONFACTERROR, lineno); break;
				case ETYPE.ISOTOPE: err_msg = string.Format(ConstantParams.INVALIDCONFISOTOPEERROR, lineno); break;
				case ETYPE.CENT: err_msg = string.Format(ConstantParams.INVALIDCONFCENTERROR, lineno); break;
				case ETYPE.CHARGE: err_msg = string.Format(ConstantParams.INVALIDCONFCHARGEERROR, lineno); break;
				case ETYPE.DIA: err_msg = string.Format(ConstantParams.INVALIDCONFDIAERROR, lineno); break;
				default: err_msg = ConstantParams.INVALIDCONFFORMATERROR; break;
			}
		}
	}

	class InvalidRawFileException:BasicException
	{
		public static string PROMPT = ConstantParams.INVALIDRAWFILEERROR;
		public string rawFilePath = "";

		public InvalidRawFileException() : base() { }
		public InvalidRawFileException(string rawFilePath) : base(string.Format(ConstantParams.INVALIDRAWFILEERROR, rawFilePath))
		{
			this.rawFilePath = rawFilePath;
		}
	}

	class ScanParseException : BasicException
	{
		public int scanNo = -1;
		public Exception subException;
		public ScanParseException() : base() { }
		/// <summary>
		/// subException must be non-null, since its type and message are read while building the
		/// base message.
		/// </summary>
		public ScanParseException(int scanNo, Exception subException) : base(string.Format(ConstantParams.SCANPARSEERROR, scanNo, subException.GetType(), subException.Message))
		{
			this.scanNo = scanNo;
			this.subException = subException;
		}
	}

	class ScanWriteException : BasicException
	{
		public int scanNo = -1;
		public Exception subException;
		public ScanWriteException() : base() { }
		public ScanWriteException(int scanNo, Exception subException) : base(string.Format(ConstantParams.SCANWRITEERROR, scanNo, subException.GetType(), subException.Message))
		{
			this.scanNo = scanNo;
			this.subException = subException;
		}
	}

	class DIADeconvException : BasicException
	{
		public int cycle = -1;
		public Exception subException;
		public DIADeconvException() : base() { }
		public DIADeconvException(int cycle, Exception subException) : base(string.Format(ConstantParams.DIADECONVERROR, cycle, subException.GetType(), subException.Message))
		{
			this.cycle = cycle;
			this.subException = subException;
		}
	}
}
