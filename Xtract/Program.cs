/*
 * Program entry point: checks the expiry date, reads parameters from a single .ini file or from
 * command-line options, then runs an mzML extractor on each queued input path in order. Any
 * exception stops the whole run. The exception is reported with its inner message and stack trace,
 * and the program returns -1. On success the program reports the elapsed seconds and returns 0.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using Mono.Options;

namespace Xtract {
    class Program {
        static void TimeControl() {
            DateTime expireDateTime = ConstantParams.LICENSEEXPIREDATE;
            DateTime currentTime = DateTime.Now;
            // Throws once the current time reaches the expiry date. Within the warning interval
            // before that date, it only shows a warning.
            if (currentTime >= expireDateTime) throw new LicenseExpiredException();
            else if (expireDateTime - currentTime <= ConstantParams.LICENSEEXPIREWARNINGINTERVAL) Utils.MyWarning(ConstantParams.LICENSEEXPRIREWARNING);
            else Utils.MyInfo(ConstantParams.LICENSEEXPRIRENORMAL);
        }

        public static int Main(string[] args) {
            DateTime startTime = DateTime.Now;
            try {
                //* Set locale and precision;
                CultureInfo myCultureinfo = new CultureInfo("en-US");
                // Fixing the thread culture makes number parsing and formatting follow en-US
                // conventions, such as '.' as the decimal separator, whatever the machine's
                // settings.
                Thread.CurrentThread.CurrentCulture = myCultureinfo;
                TimeControl();

                if (args.Length < 1) throw new ArgumentException(ConstantParams.INVALIDARGNUMERROR);
                Params pars;
                // Only a lone argument ending in .ini, matched case-insensitively, is read as a
                // config file. Anything else goes to the option parser.
                if (args.Length == 1 && args[0].ToLower().EndsWith(".ini")) {
                    //* .ini file
                    pars = Params.ParseFromConfigFile(args[0]);
                } else {
                    //* Command line
                    pars = Params.ParseFromCMDArgs(args);
                }

                foreach (var path in pars.xmlPathQueue) {
                    XmlExtractor extractor;
                    // Paths are handled one at a time inside the try, so an unsupported extension
                    // also aborts all the remaining files.
                    if (path.ToLower().EndsWith(".mzml")) extractor = new MZMLExtractor(pars, path);
                    else throw new Exception("UnSupport File Format!");
                    extractor.Extract();
                }
            } catch (Exception e) {
                Utils.MyError(e.Message);
                if (e is ArgumentException || e is ArgumentNullException || e is ArgumentOutOfRangeException || e is OptionException) Utils.MyError(ConstantParams.INVALIDARG);
                if (e.InnerException != null) Utils.MyError("Caused by" + e.InnerException.Message);
                if (e.StackTrace != null) Utils.MyError(e.StackTrace);
                Utils.MySystemPause();
                return -1;
            }
            DateTime endTime = DateTime.Now;
            Utils.MyInfo(string.Format(" == == == Time elapsed: {0:F3}s. == == ==", (endTime - startTime).TotalSeconds));
            Utils.MySystemPause();
            return 0;
        }
    }
}
