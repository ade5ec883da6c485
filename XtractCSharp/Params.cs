/*
 * Builds one Params object from command-line options or from an INI-style configuration file. Both
 * routes fill fields and collect input paths, then expand those paths into a queue of .raw files
 * through ListRawPaths. Both finish with CheckParams, which must run last because it adds
 * extensions from the mode flags, checks the numeric ranges and builds peakFormat. Mass tolerances
 * are static, so parsing sets them for the whole process and not for the returned instance.
 * Assigning OutputPath creates the directory at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Options;

namespace XtractCSharp
{
    public class Params
    {
        /// <summary>
        /// CheckParams reads diaFlag, then msbFlag, then pfbFlag as an else-if chain, so only the
        /// first one set adds its extensions. pfFlag blocks the onlyPfcFlag and mzmlFlag additions.
        /// </summary>
        public bool diaFlag = false;
        public bool deconvFlag = false;
        public bool deisotopeFlag = false;
        public bool msbFlag = false;
        public bool pfbFlag = false;
        public bool pfFlag = false;
        public bool mgfFlag = false;
        public bool onlyPfcFlag = false;
        public bool mzmlFlag = false;
        public bool useOldRawinfoFlag = false;
        public bool FAIMSFlag = false;

        public ActivationType activationType = ActivationType.NONE;
        /// <summary>
        /// After CheckParams both bounds must lie in 1..9. The command-line route orders them with
        /// Min/Max; the config route keeps them as written.
        /// </summary>
        public int lowerCharge = 2;
        public int upperCharge = 3;
        /// <summary>
        /// Number of decimal places for m/z and intensity in peakFormat, each checked to be 1..9;
        /// the defaults 5 and 1 give lines such as "123.45678 9.1".
        /// </summary>
        public int mz = 5;
        public int intensity = 1;
        public double deconv_allowed_window_overlap = 10.0;
        public double deconv_peak_intensity_ratio_threshold = 1e-3;
        /// <summary>
        /// Set true by -c and false by -p. The config keys centroided and isotope both write it
        /// with opposite meanings, so the later of them in the file wins.
        /// </summary>
        public bool cent = true;
        public bool monoFlag = true;
        /// <summary>
        /// A set, so adding the same extension from several options keeps one entry.
        /// </summary>
        public HashSet<ExtensionType> exts = new HashSet<ExtensionType>();
        /// <summary>
        /// Holds the final expanded list of .raw files that Main walks, not the raw arguments.
        /// </summary>
        public Queue<string> rawPathQueue = new Queue<string>();
        private string _outputPath = "";
        /// <summary>
        /// Stays empty until CheckParams fills it.
        /// </summary>
        public string peakFormat = "";

        /// <summary>
        /// Shared by every Params instance. Both parse routes write these directly, and the
        /// is_*_ppm flags record whether each tolerance is in ppm.
        /// </summary>
        public static double mstol = 10.0;
        public static double ms2tol = 10.0;
        public static bool is_mstol_ppm = true;
        public static bool is_ms2tol_ppm = true;

        public string OutputPath
        {
            get
            {
                return _outputPath;
            }
            // Strips quotes and whitespace, unifies the path through Utils, then creates the
            // directory if it is missing. An assignment therefore touches the disk during parsing.
            set
            {
                _outputPath = Utils.UnifiedPath(ClearInvalidCharInPath(value));
                CheckOutputPath(_outputPath);
            }
        }

        /// <summary>
        /// Trims double quotes, then single quotes, then whitespace from the ends only; "'out'"
        /// becomes out.
        /// </summary>
        public static string ClearInvalidCharInPath(string path)
        {
            return path.Trim(new char[] { '\"' }).Trim(new char[] { '\'' }).Trim();
        }

        /// <summary>
        /// Both bounds are inclusive; the thrown ArgumentOutOfRangeException carries the given
        /// name, and Main adds an invalid-argument hint for it.
        /// </summary>
        public static void CheckIn1To9(int i, string name)
        {
            if (i > 9 || i < 1)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }

        public static void CheckIn0To9(int i, string name)
        {
            if (i > 9 || i < 0)
            {
                throw new ArgumentOutOfRangeException(name);
            }
        }

        /// <summary>
        /// A directory adds its *.raw files from the top level that are not already queued, and
        /// warns if there are none. A file path is added only when it exists and ends in .raw in
        /// any case. Anything else only gives a warning.
        /// </summary>
        public static void ListRawPathsSingle(string path, ref Queue<string> newRawPathQueue)
        {
            path = Utils.UnifiedPath(ClearInvalidCharInPath(path));
            if (Directory.Exists(path))
            {
                foreach (string name in Directory.GetFiles(path, "*.raw"))
                {
                    if (!newRawPathQueue.Contains(name))
                    {
                        newRawPathQueue.Enqueue(name);
                    }
                }
                if (Directory.GetFiles(path, "*.raw").Length == 0)
                {
                    Utils.MyWarning(string.Format(ConstantParams.RAWNOEXISTSWARNING, path));
                }
            }
            else
            {
                // This branch checks for no duplicates, so the same file named twice, or also
                // found through its folder, can be queued twice.
                if (File.Exists(path) && path.ToLower().EndsWith(".raw"))
                {
                    newRawPathQueue.Enqueue(path);
                    return;
                }
                Utils.MyWarning(string.Format(ConstantParams.RAWNOEXISTSWARNING, path));
            }
        }

        /// <summary>
        /// Drains the given queue. An exception for one path becomes two warnings, and the
        /// remaining paths are still processed, so bad inputs shrink the result and do not stop the
        /// run.
        /// </summary>
        public static Queue<string> ListRawPaths(Queue<string> pathQueue)
        {
            Queue<string> newRawPathQueue = new Queue<string>();
            while (pathQueue.Count > 0)
            {
                string path = pathQueue.Dequeue();
                try
                {
                    ListRawPathsSingle(path, ref newRawPathQueue);
                }
                catch (Exception raw)
                {
                    Utils.MyWarning(raw.Message);
                    Utils.MyWarning(string.Format(ConstantParams.RAWNOEXISTSWARNING, path));
                }
            }
            return newRawPathQueue;
        }

        /// <summary>
        /// An empty path means no output folder, and GetRawInfoPath then writes next to each raw
        /// file.
        /// </summary>
        public static void CheckOutputPath(string outputPath)
        {
            if (outputPath.Length == 0)
            {
                return;
            }
            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }
        }

        /// <summary>
        /// Takes its argument by ref and changes it in place. MGF is added as the default only when
        /// no extension was chosen beforehand, so -dia alone ends with MGF, MSCSV and DIAPEAKS.
        /// </summary>
        public static void CheckParams(ref Params pars)
        {
            if (pars.exts.Count == 0)
            {
                pars.exts.Add(ExtensionType.MGF);
            }
            if (pars.diaFlag)
            {
                pars.exts.Add(ExtensionType.MSCSV);
                pars.exts.Add(ExtensionType.DIAPEAKS);
            }
            else if (pars.msbFlag)
            {
                pars.exts.Add(ExtensionType.MSB);
                pars.exts.Add(ExtensionType.MSCSV);
            }
            else if (pars.pfbFlag)
            {
                pars.exts.Add(ExtensionType.PFB);
                pars.exts.Add(ExtensionType.PFC);
            }
            else if (!pars.pfFlag)
            {
                if (pars.onlyPfcFlag)
                {
                    pars.exts.Add(ExtensionType.PFC);
                }
                else if (pars.mzmlFlag)
                {
                    pars.exts.Add(ExtensionType.MZML);
                }
            }
            // Validation runs after the extensions are added; a value out of 1..9 throws here, so
            // the Params is never returned.
            CheckIn1To9(pars.intensity, "Intensity");
            CheckIn1To9(pars.mz, "MZ");
            CheckIn1To9(pars.lowerCharge, "LowerCharge");
            CheckIn1To9(pars.upperCharge, "UpperCharge");
            // Doubled braces survive as literal placeholders: mz 5 and intensity 1 produce "{0:F5}
            // {1:F1}" followed by CRLF.
            pars.peakFormat = string.Format("{{0:F{0}}} {{1:F{1}}}\r\n", pars.mz, pars.intensity);
        }

        /// <summary>
        /// Options are applied in argument order as Mono.Options meets them; paths are gathered
        /// separately and expanded only after all options are read.
        /// </summary>
        public static Params ParseFromCMDArgs(string[] args)
        {
            bool isShowHelp = false;
            Params pars = new Params
            {
                rawPathQueue = new Queue<string>()
            };
            Queue<string> pathQueue = new Queue<string>();
            OptionSet optionSet = new OptionSet
            {
                {
                    "help",
                    ConstantParams.CMDHELP,
                    delegate (string v)
                    {
                        // Help only prints the option list; parsing and CheckParams still run
                        // afterwards.
                        isShowHelp = (v != null);
                    }
                },
                {
                    "mstol=",
                    ConstantParams.CMDMS1ERRPPMPROMPT,
                    delegate (double v)
                    {
                        mstol = v;
                    }
                },
                {
                    "ms2tol=",
                    ConstantParams.CMDMS2ERRPPMPROMPT,
                    delegate (double v)
                    {
                        ms2tol = v;
                    }
                },
                {
                    "is_mstol_ppm=",
                    ConstantParams.CMDMS2ERRPPMPROMPT,
                    delegate (int v)
                    {
                        is_mstol_ppm = (v != 0);
                    }
                },
                {
                    "is_ms2tol_ppm=",
                    ConstantParams.CMDMS2ERRPPMPROMPT,
                    delegate (int v)
                    {
                        is_ms2tol_ppm = (v != 0);
                    }
                },
                {
                    "ms1",
                    ConstantParams.CMDMS1PROMPT,
                    delegate (string v)
                    {
                        // Mono.Options passes null when a flag is switched off with a trailing
                        // minus, so only the plain form adds the extension.
                        if (v != null)
                        {
                            pars.exts.Add(ExtensionType.MS1);
                        }
                    }
                },
                {
                    "ms2",
                    ConstantParams.CMDMS2PROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.exts.Add(ExtensionType.MS2);
                        }
                    }
                },
                {
                    "ms3",
                    ConstantParams.CMDMS3PROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.exts.Add(ExtensionType.MS3);
                        }
                    }
                },
                {
                    "ms",
                    ConstantParams.CMDMSPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.exts.Add(ExtensionType.MS1);
                            pars.exts.Add(ExtensionType.MS2);
                            pars.exts.Add(ExtensionType.MS3);
                        }
                    }
                },
                {
                    "pfd",
                    ConstantParams.CMDPFDPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.exts.Add(ExtensionType.PFD);
                        }
                    }
                },
                {
                    "mgf",
                    ConstantParams.CMDMGFPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.mgfFlag = true;
                            pars.exts.Add(ExtensionType.MGF);
                        }
                    }
                },
                {
                    "pfb",
                    ConstantParams.CMDMSBPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.pfbFlag = true;
                        }
                    }
                },
                {
                    "pf",
                    ConstantParams.CMDMSBPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.pfFlag = true;
                        }
                    }
                },
                {
                    "pfc",
                    ConstantParams.CMDMSBPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.onlyPfcFlag = true;
                        }
                    }
                },
                {
                    "mzml",
                    ConstantParams.CMDMSBPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.mzmlFlag = true;
                        }
                    }
                },
                {
                    "msb",
                    ConstantParams.CMDMSBPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.msbFlag = true;
                        }
                    }
                },
                {
                    "dia",
                    ConstantParams.CMDDIAPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.diaFlag = true;
                        }
                    }
                },
                {
                    "deisotoped",
                    ConstantParams.CMDDEISOTOPEPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.deisotopeFlag = true;
                        }
                    }
                },
                {
                    "diaDeconv",
                    ConstantParams.CMDDIADECONVPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.deconvFlag = true;
                        }
                    }
                },
                {
                    "useOldRawinfo",
                    ConstantParams.CMDUSEOLDRAWINFOPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.useOldRawinfoFlag = true;
                        }
                    }
                },
                {
                    "deconv_allowed_window_overlap=",
                    ConstantParams.CMDDECONVALLOWEDWINDOWOVERLAPPPMPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            // Parsed with the current culture, which Main sets to en-US before
                            // parsing.
                            pars.deconv_allowed_window_overlap = Convert.ToDouble(v);
                        }
                    }
                },
                {
                    "deconv_peak_intensity_ratio_threshold=",
                    ConstantParams.CMDDECONVPEAKINTENSITYRATIOTHRESHOLDPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.deconv_peak_intensity_ratio_threshold = Convert.ToDouble(v);
                        }
                    }
                },
                {
                    "o=",
                    ConstantParams.CMDOPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            // Goes through the OutputPath setter, so the directory is created
                            // while the arguments are still being parsed.
                            pars.OutputPath = v;
                        }
                    }
                },
                {
                    "a",
                    ConstantParams.CMDAPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.activationType = ActivationType.ALL;
                        }
                    }
                },
                {
                    "z=-",
                    ConstantParams.CMDIPROMPT,
                    delegate (int v1, int v2)
                    {
                        pars.lowerCharge = Math.Min(v1, v2);
                        pars.upperCharge = Math.Max(v1, v2);
                    }
                },
                {
                    "c",
                    ConstantParams.CMDCPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.cent = true;
                        }
                    }
                },
                {
                    "p",
                    ConstantParams.CMDPPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.cent = false;
                        }
                    }
                },
                {
                    "h",
                    ConstantParams.CMDHPROMPT,
                    delegate (string v)
                    {
                        if (v != null)
                        {
                            pars.monoFlag = false;
                        }
                    }
                },
                {
                    "i=",
                    ConstantParams.CMDIPROMPT,
                    delegate (int v)
                    {
                        pars.intensity = v;
                    }
                },
                {
                    "m=",
                    ConstantParams.CMDMPROMPT,
                    delegate (int v)
                    {
                        pars.mz = v;
                    }
                },
                {
                    "<>",
                    delegate (string v)
                    {
                        v = v.Trim();
                        if (v.StartsWith("-"))
                        {
                            throw new OptionException("Unknown Arguments: " + v, v);
                        }
                        pathQueue.Enqueue(v);
                    }
                }
            };
            optionSet.Parse(args);
            if (isShowHelp)
            {
                Utils.MyShowHelp(optionSet);
            }
            // Expansion has to wait until all options are read, because the paths are collected
            // across the whole argument list.
            pars.rawPathQueue = ListRawPaths(pathQueue);
            CheckParams(ref pars);
            return pars;
        }

        /// <summary>
        /// Reads the file line by line as "key = value". Keys are case-insensitive and section
        /// headers are ignored, so all sections share one set of keys. Every bad line throws, most
        /// of them with the line number.
        /// </summary>
        public static Params ParseFromConfigFile(string cPath)
        {
            cPath = Utils.UnifiedPath(cPath);
            Params pars = new Params();
            Queue<string> pathQueue = new Queue<string>();
            int lineNo = 0;
            foreach (string raw in File.ReadLines(cPath))
            {
                lineNo++;
                // Cuts everything from the first '#' on, so "mz = 4 # digits" becomes "mz = 4"; a
                // '#' inside a path value also ends the value.
                string liner = raw.Substring(0, Math.Max(0, raw.Contains("#") ? raw.IndexOf('#') : raw.Length)).Trim();
                if (liner.Length != 0 && !liner.StartsWith("["))
                {
                    if (!liner.Contains("="))
                    {
                        // Any non-blank, non-header line without '=' stops the whole load.
                        throw new InvalidConfigurationException();
                    }
                    // Only the key is lowercased; the value keeps its case so paths stay intact,
                    // and the switches below compare value.ToUpper().
                    string key = liner.Substring(0, Math.Max(0, liner.IndexOf("="))).Trim().ToLower();
                    string value = liner.Substring(liner.IndexOf("=") + 1).Trim();
                    switch (key)
                    {
                        case "extension":
                            {
                                // Several extensions may be listed with '|'. PFB here sets pfbFlag
                                // and adds PFB and PFC at once, and an unknown name throws with
                                // the line number.
                                string[] thisExts = value.ToUpper().Split('|');
                                foreach (string thisExt in thisExts)
                                {
                                    switch (thisExt)
                                    {
                                        case "MZML":
                                            pars.exts.Add(ExtensionType.MZML);
                                            break;
                                        case "PFB":
                                            pars.pfbFlag = true;
                                            pars.exts.Add(ExtensionType.PFB);
                                            pars.exts.Add(ExtensionType.PFC);
                                            break;
                                        case "PFC":
                                            pars.exts.Add(ExtensionType.PFC);
                                            break;
                                        case "MS1":
                                            pars.exts.Add(ExtensionType.MS1);
                                            break;
                                        case "MS2":
                                            pars.exts.Add(ExtensionType.MS2);
                                            break;
                                        case "MS3":
                                            pars.exts.Add(ExtensionType.MS3);
                                            break;
                                        case "MS":
                                            pars.exts.Add(ExtensionType.MS1);
                                            pars.exts.Add(ExtensionType.MS2);
                                            pars.exts.Add(ExtensionType.MS3);
                                            break;
                                        case "PFD":
                                            pars.exts.Add(ExtensionType.PFD);
                                            break;
                                        case "MGF":
                                            pars.exts.Add(ExtensionType.MGF);
                                            break;
                                        default:
                                            throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.EXT, lineNo);
                                    }
                                }
                                break;
                            }
                        case "activation":
                            switch (value.ToUpper())
                            {
                                case "ALL":
                                    pars.activationType = ActivationType.ALL;
                                    break;
                                case "NONE":
                                    pars.activationType = ActivationType.NONE;
                                    break;
                                default:
                                    throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.ACT, lineNo);
                            }
                            break;
                        case "dia":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    pars.diaFlag = true;
                                    break;
                                case "OFF":
                                    pars.diaFlag = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.DIA, lineNo);
                            }
                            break;

                        case "deconv":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    pars.deconvFlag = true;
                                    break;
                                case "OFF":
                                    pars.deconvFlag = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.DECONV, lineNo);
                            }
                            break;

                        case "deisotope":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    pars.deisotopeFlag = true;
                                    break;
                                case "OFF":
                                    pars.deisotopeFlag = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.DEISOTOPE, lineNo);
                            }
                            break;

                        case "msb":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    pars.msbFlag = true;
                                    break;
                                case "OFF":
                                    pars.msbFlag = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.MSB, lineNo);
                            }
                            break;
                        case "useoldrawinfo":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    pars.useOldRawinfoFlag = true;
                                    break;
                                case "OFF":
                                    pars.useOldRawinfoFlag = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException();
                            }
                            break;

                        case "centroided":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    pars.cent = true;
                                    break;
                                case "OFF":
                                    pars.cent = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.CENT, lineNo);
                            }
                            break;
                        // isotope is the inverse of centroided: ON stores cent = false.
                        case "isotope":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    pars.cent = false;
                                    break;
                                case "OFF":
                                    pars.cent = true;
                                    break;
                                default:
                                    throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.ISOTOPE, lineNo);
                            }
                            break;
                        case "monoflag":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    pars.monoFlag = true;
                                    break;
                                case "OFF":
                                    pars.monoFlag = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.MONOFLAG, lineNo);
                            }
                            break;
                        case "input_file_path":
                            // Empty pieces are skipped, so "a.raw||b" queues two paths; the key
                            // may appear on several lines and their paths add up.
                            foreach (string temp in value.Split('|'))
                            {
                                string trim = temp.Trim();
                                if (trim.Length > 0)
                                {
                                    pathQueue.Enqueue(trim);
                                }
                            }
                            break;
                        case "output_file_path":
                            pars.OutputPath = value.Trim();
                            break;
                        case "mz":
                            // Convert.ToInt32 throws on text that is not a number, which ends the
                            // load through Main's handler; the range is checked later in
                            // CheckParams.
                            pars.mz = Convert.ToInt32(value);
                            break;
                        case "intensity":
                            pars.intensity = Convert.ToInt32(value);
                            break;
                        case "deconv_allowed_window_overlap":
                            pars.deconv_allowed_window_overlap = Convert.ToDouble(value);
                            break;
                        case "deconv_peak_intensity_ratio_threshold":
                            pars.deconv_peak_intensity_ratio_threshold = Convert.ToDouble(value);
                            break;
                        case "ms2tol":
                            ms2tol = Convert.ToDouble(value);
                            break;
                        case "is_ms2tol_ppm":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    is_ms2tol_ppm = true;
                                    break;
                                case "OFF":
                                    is_ms2tol_ppm = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException();
                            }
                            break;
                        case "mstol":
                            mstol = Convert.ToDouble(value);
                            break;
                        case "is_mstol_ppm":
                            switch (value.ToUpper())
                            {
                                case "ON":
                                    is_mstol_ppm = true;
                                    break;
                                case "OFF":
                                    is_mstol_ppm = false;
                                    break;
                                default:
                                    throw new InvalidConfigurationException();
                            }
                            break;
                        case "charge":
                            // Expects exactly three characters with '-' in the middle, such as
                            // "2-4". A non-digit like "a-4" turns into 49 by character
                            // subtraction, and CheckIn1To9 then rejects it; "10-12" fails the
                            // length check.
                            if (value.Length != 3 || value[1] != '-')
                            {
                                throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.CHARGE, lineNo);
                            }
                            pars.lowerCharge = value[0] - '0';
                            pars.upperCharge = value[2] - '0';
                            break;
                        default:
                            // An unknown key throws and names the key, so a misspelled option
                            // stops the run instead of being ignored.
                            throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.KEY, lineNo, key);
                    }
                }
            }
            pars.rawPathQueue = ListRawPaths(pathQueue);
            CheckParams(ref pars);
            return pars;
        }

        /// <summary>
        /// Uses OutputPath when it is set, else the raw file's own folder: with no output folder,
        /// D:\x\a.raw maps to D:\x\a.rawInfo.
        /// </summary>
        public string GetRawInfoPath(string rawFilePath)
        {
            return Path.Combine(OutputPath.Length > 0 ? OutputPath : Path.GetDirectoryName(rawFilePath), Path.GetFileNameWithoutExtension(rawFilePath) + ".rawInfo");
        }
    }
}
