/*
 * Entry point that fixes the culture, checks the build's expiry date, and picks config-file or
 * command-line parsing. It then runs a RawExtractor over each resolved raw file in turn. Any
 * exception ends the run, is reported with its inner cause and stack trace, and returns -1;
 * success prints the elapsed time and returns 0.
 */
using Mono.Options;
using System;
using ThermoFisher.CommonCore.Data;
using ThermoFisher.CommonCore.Data.Interfaces;
using ThermoFisher.CommonCore.RawFileReader;

namespace XtractCSharp
{
    class Program
    {
        /// <summary>
        /// Throws once local time reaches LICENSEEXPIREDATE and warns within
        /// LICENSEEXPIREWARNINGINTERVAL before it. Because it runs before parsing, an expired build
        /// fails even with valid arguments.
        /// </summary>
        static void TimeControl()
        {
            DateTime licenseExpireDate = ConstantParams.LICENSEEXPIREDATE;
            DateTime now = DateTime.Now;
            if (now >= licenseExpireDate)
            {
                throw new LicenseExpiredException();
            }
            if (licenseExpireDate - now <= ConstantParams.LICENSEEXPIREWARNINGINTERVAL)
            {
                Utils.MyWarning(ConstantParams.LICENSEEXPRIREWARNING);
                return;
            }
            Utils.MyInfo(ConstantParams.LICENSEEXPRIRENORMAL);
        }

        public static int Main(string[] args)
        {
            DateTime start = DateTime.Now;
            try
            {
                System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("en-US");
                System.Threading.Thread.CurrentThread.CurrentCulture = ci;

                // Check timeover and send warning.
                TimeControl();
                if (args.Length < 1)
                {
                    throw new ArgumentException(ConstantParams.INVALIDARGNUMERROR);
                }

                Params pars;
                // Only a lone argument ending in .ini, in any case, is read as a configuration
                // file; an .ini path mixed with other arguments goes through option parsing.
                if (args.Length == 1 && args[0].ToLower().EndsWith(".ini"))
                {
                    pars = Params.ParseFromConfigFile(args[0]);
                }
                else
                {
                    pars = Params.ParseFromCMDArgs(args);
                }

                // Files run one after another; an exception in any extractor jumps to the handler
                // below, so later files are not processed.
                foreach (string currentRaw in pars.rawPathQueue)
                {
                    // Break down the raw file.
                    RawExtractor extractor = new RawExtractor(pars, currentRaw);
                    extractor.Extract();
                }
            }
            catch (Exception ex)
            {
                Utils.MyError(ex.Message);
                // Range errors from CheckParams and Mono.Options parse errors get an extra hint
                // line.
                if (ex is ArgumentException || ex is ArgumentNullException || ex is ArgumentOutOfRangeException || ex is OptionException)
                {
                    Utils.MyError(ConstantParams.INVALIDARG);
                }
                if (ex.InnerException != null)
                {
                    Utils.MyError("Caused by" + ex.InnerException.Message);
                }
                if (ex.StackTrace != null)
                {
                    Utils.MyError(ex.StackTrace);
                }
                // Pauses before exiting with -1, as on the success path, so the messages stay
                // readable.
                Utils.MySystemPause();
                return -1;
            }
            DateTime end = DateTime.Now;
            Utils.MyInfo(string.Format(" == == == Time elapsed: {0:F3}s. == == ==", (end - start).TotalSeconds));
            Utils.MySystemPause();
            return 0;
        }
    }
}
