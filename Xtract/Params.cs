/*
 * Holds the extraction settings and fills them from either command-line switches or a key = value
 * config file, then expands the given inputs into a queue of mzXML/mzML files and validates the
 * numeric ranges. Both parsers start from the field defaults and collect raw paths in a local
 * queue. They resolve those paths through ListXmlPaths only after every option is read, and finish
 * with CheckParams, which also builds peakFormat. A Params that never passes through CheckParams
 * keeps an empty peakFormat. Setting OutputPath creates that folder at once, while parsing is
 * still going on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Options;

namespace Xtract {
    public class Params {
        public ActivationType activationType = ActivationType.NONE;
        /// <summary>
        /// mz and intensity are counts of decimal places for peak lines (see CheckParams); they and
        /// both charge bounds must end up between 1 and 9.
        /// </summary>
        public int lowerCharge = 2, upperCharge = 3;
        public int mz = 5, intensity = 1;
        public bool cent = true, monoFlag = true;
        public bool diaFlag = false, deconvFlag = false, deisotopeFlag = false, msbFlag = false, useOldRawinfoFlag = false;
        /// <summary>
        /// exts is a set, so naming a format twice, or giving MS together with MS1, stores it once;
        /// if it is still empty at the end, CheckParams adds MGF.
        /// </summary>
        public HashSet<ExtensionType> exts = new HashSet<ExtensionType>();
        public Queue<string> xmlPathQueue = new Queue<string>();

        /// <summary>
        /// The setter trims quotes and creates the folder if it is missing. When the value stays
        /// empty, SpectraWriter writes each output beside its input file.
        /// </summary>
        public string OutputPath {
            get => _outputPath;
            set { _outputPath = Utils.UnifiedPath(ClearInvalidCharInPath(value)); CheckOutputPath(_outputPath); }
        }
        public string peakFormat = "";

        private string _outputPath = "";
        /// <summary>
        /// Static, so a value set by ms2ErrPPM is shared by every Params instance and outlives the
        /// parse that set it.
        /// </summary>
        public static double ms2ErrPPM = 10;

        public static string ClearInvalidCharInPath(string path) {
            // Double quotes, then single quotes, then whitespace are trimmed, in that order. A
            // quote is removed only when it is the very first or last character, so a space before
            // an opening quote leaves that quote in the result.
            return path.Trim('\"').Trim('\'').Trim(); //Remove quotes in path
        }

        /// <summary>
        /// Accepts 1 through 9 inclusive; 0 and anything above 9 throw ArgumentOutOfRangeException
        /// carrying the given name.
        /// </summary>
        public static void CheckIn0To9(int i, string name) {
            if (i > 9 || i < 1) throw new ArgumentOutOfRangeException(name);
        }

        /// <summary>
        /// A folder adds every .mzXML and .mzML file directly inside it, without subfolders, and
        /// skips any already queued. A single file is taken only if its extension matches without
        /// regard to case, and it is not checked for duplicates.
        /// </summary>
        public static void ListXmlPathsSingle(string path, ref Queue<string> newXmlPathQueue) {
            path = Utils.UnifiedPath(ClearInvalidCharInPath(path));
            int queued = newXmlPathQueue.Count;
            if (Directory.Exists(path)) {
                foreach (var f in Directory.GetFiles(path, "*.mzXML")) if (!newXmlPathQueue.Contains(f)) newXmlPathQueue.Enqueue(f);
                foreach (var f in Directory.GetFiles(path, "*.mzML")) if (!newXmlPathQueue.Contains(f)) newXmlPathQueue.Enqueue(f);
            }
            else if (File.Exists(path) && (path.ToLower().EndsWith(".mzxml") || path.ToLower().EndsWith(".mzml"))) newXmlPathQueue.Enqueue(path);
            // Comparing against the count before the call shows that this path added nothing,
            // whether it was missing, had another extension or was a folder with no matching
            // files.
            if (newXmlPathQueue.Count == queued) Utils.MyWarning(string.Format(ConstantParams.XMLNOEXISTSWARNING, path));
        }

        /// <summary>
        /// Drains pathQueue, leaving it empty, and returns a new queue in input order. An exception
        /// on one path becomes two warnings, and the remaining paths are still processed; an empty
        /// result is not an error here.
        /// </summary>
        public static Queue<string> ListXmlPaths(Queue<string> pathQueue) {
            Queue<string> newXmlPathQueue = new Queue<string>();
            while (pathQueue.Count > 0) {
                string path = pathQueue.Dequeue();
                try {
                    ListXmlPathsSingle(path, ref newXmlPathQueue);
                } catch (Exception e) {
                    Utils.MyWarning(e.Message);
                    Utils.MyWarning(string.Format(ConstantParams.XMLNOEXISTSWARNING, path));
                }
            }
            return newXmlPathQueue;
        }

        public static void CheckOutputPath(string outputPath) {
            if (outputPath.Length == 0) return;
            if (!Directory.Exists(outputPath)) Directory.CreateDirectory(outputPath);
        }

        /// <summary>
        /// Range checks run after parsing so they see the final values; the first bad value throws.
        /// For example, mz = 5 and intensity = 1 give "{0:F5} {1:F1}" plus CRLF, since the doubled
        /// braces in the template become literal braces.
        /// </summary>
        public static void CheckParams(ref Params pars) {
            if (pars.exts.Count == 0) pars.exts.Add(ExtensionType.MGF);
            CheckIn0To9(pars.intensity, "Intensity");
            CheckIn0To9(pars.mz, "MZ");
            CheckIn0To9(pars.lowerCharge, "LowerCharge");
            CheckIn0To9(pars.upperCharge, "UpperCharge");
            pars.peakFormat = string.Format("{{0:F{0}}} {{1:F{1}}}\r\n", pars.mz, pars.intensity);
        }

        /// <summary>
        /// Switches are read by Mono.Options. Flag handlers ignore a null value, which Mono.Options
        /// passes for a trailing minus such as -dia-. The z option splits its value at '-' into two
        /// ints, and min/max order them, so -z 4-2 sets charges 2 to 4. The c and p switches both
        /// set cent, so the last one given wins.
        /// </summary>
        public static Params ParseFromCMDArgs(string[] args) {
            bool isShowHelp = false;
            //* Default Values;
            Params pars = new Params();
            Queue<string> pathQueue = new Queue<string>();

            //* Options Parser;
            OptionSet p =
            new OptionSet()
            .Add("help", ConstantParams.CMDHELP, v => isShowHelp = v != null)
            .Add("ms1", ConstantParams.CMDMS1PROMPT, v => { if (v != null) pars.exts.Add(ExtensionType.MS1); })
            .Add("ms2", ConstantParams.CMDMS2PROMPT, v => { if (v != null) pars.exts.Add(ExtensionType.MS2); })
            .Add("ms3", ConstantParams.CMDMS3PROMPT, v => { if (v != null) pars.exts.Add(ExtensionType.MS3); })
            .Add("ms", ConstantParams.CMDMSPROMPT, v => { if (v != null) { pars.exts.Add(ExtensionType.MS1); pars.exts.Add(ExtensionType.MS2); } })
            .Add("msb", ConstantParams.CMDMSBPROMPT, v => { if (v != null) pars.msbFlag = true; })
            .Add("pfd", ConstantParams.CMDPFDPROMPT, v => { if (v != null) pars.exts.Add(ExtensionType.PFD); })
            .Add("mgf", ConstantParams.CMDMGFPROMPT, v => { if (v != null) pars.exts.Add(ExtensionType.MGF); })
            .Add("dia", ConstantParams.CMDDIAPROMPT, v => { if (v != null) pars.diaFlag = true; })
            .Add("deisotoped", ConstantParams.CMDDEISOTOPEPROMPT, v => { if (v != null) pars.deisotopeFlag = true; })
            .Add("diaDeconv", ConstantParams.CMDDIADECONVPROMPT, v => { if (v != null) pars.deconvFlag = true; })
            .Add("useOldRawinfo", ConstantParams.CMDUSEOLDRAWINFOPROMPT, v => { if (v != null) pars.useOldRawinfoFlag = true; })
            .Add("o=", ConstantParams.CMDOPROMPT, v => { if (v != null) pars.OutputPath = v; })
            .Add("a", ConstantParams.CMDAPROMPT, v => { if (v != null) pars.activationType = ActivationType.ALL; })
            .Add("z=-", ConstantParams.CMDIPROMPT, (int v1, int v2) => { pars.lowerCharge = Math.Min(v1, v2); pars.upperCharge = Math.Max(v1, v2); })
            .Add("c", ConstantParams.CMDCPROMPT, v => { if (v != null) pars.cent = true; })
            .Add("p", ConstantParams.CMDPPROMPT, v => { if (v != null) pars.cent = false; })
            .Add("h", ConstantParams.CMDHPROMPT, v => { if (v != null) pars.monoFlag = false; })
            .Add("i=", ConstantParams.CMDIPROMPT, (int v) => pars.intensity = v)
            .Add("m=", ConstantParams.CMDMPROMPT, (int v) => pars.mz = v)
            .Add("ms2ErrPPM=", ConstantParams.CMDMS2ERRPPMPROMPT, (double v) => ms2ErrPPM = v)
            .Add("<>", v => {
                // Arguments that match no option land here. Anything that still starts with '-'
                // after trimming counts as an unknown switch rather than a path, and the
                // OptionException ends the parse.
                v = v.Trim();
                if (v[0]=='-') throw new OptionException("Unknown Arguments: "+v, v);
                pathQueue.Enqueue(v);
            });

            //,* Parse Xml Paths;
            p.Parse(args);
            // Help is handled only after the whole command line has been parsed, so the other
            // options have already been applied by then.
            if (isShowHelp) Utils.MyShowHelp(p);
            // Paths are resolved after all switches, so their position among the options does not
            // matter.
            pars.xmlPathQueue = ListXmlPaths(pathQueue);

            //,* Check Params;
            CheckParams(ref pars);

            return pars;
        }

        /// <summary>
        /// Parse parameters from a config file
        /// </summary>
        public static Params ParseFromConfigFile(string cPath) { //* try catch carefully, because there are many unpredictable types of user input in config file;
            cPath = Utils.UnifiedPath(cPath);
            Params pars = new Params();
            Queue<string> pathQueue = new Queue<string>();
            // Counts every physical line, blanks and comments included, so the line numbers in
            // InvalidConfigurationException match the file as the user sees it.
            int line = 0;
            string key = "", value = "";
            foreach (var rstr in File.ReadLines(cPath)) {
                line++;
                // Everything from the first '#' on is dropped, so a value such as a path cannot
                // contain '#'.
                var str = rstr.Substring(0, rstr.Contains("#") ? rstr.IndexOf('#') : rstr.Length).Trim(); //* remove comments
                // Bracketed lines are skipped, so section names have no effect and any key may
                // appear under any section.
                if (str.Length == 0 || str.StartsWith("[")) continue;
                // Any other non-empty line without '=' stops the whole parse.
                if (!str.Contains("=")) throw new InvalidConfigurationException();
                // The line is split at the first '=' and the key is lower-cased, so keys ignore
                // case while the value keeps its case and may itself contain '='.
                key = str.Substring(0, str.IndexOf("=")).Trim().ToLower();
                value = str.Substring(str.IndexOf("=") + 1).Trim(); //* format: key = value;
                switch (key) {
                    case "extension":
                        // Several formats are joined with '|', e.g. MS2|MGF. Names are upper-cased
                        // first; an unknown name, including an empty piece left by a stray '|',
                        // throws with the line number.
                        foreach (var ext in value.ToUpper().Split('|')) {
                            switch (ext) {
                                case "MS1": pars.exts.Add(ExtensionType.MS1); break;
                                case "MS2": pars.exts.Add(ExtensionType.MS2); break;
                                case "MS3": pars.exts.Add(ExtensionType.MS3); break;
                                case "MS": pars.exts.Add(ExtensionType.MS1); pars.exts.Add(ExtensionType.MS2); break;
                                case "PFD": pars.exts.Add(ExtensionType.PFD); break;
                                case "MGF": pars.exts.Add(ExtensionType.MGF); break;
                                default: throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.EXT, line);
                            }
                        }
                        break;
                    case "activation":
                        value = value.ToUpper();
                        if (value == "ALL") pars.activationType = ActivationType.ALL;
                        else if (value == "NONE") pars.activationType = ActivationType.NONE;
                        else throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.ACT, line);
                        break;
                    case "dia":
                        value = value.ToUpper();
                        if (value == "ON") pars.diaFlag = true;
                        else if (value == "OFF") pars.diaFlag = false;
                        else throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.DIA, line);
                        break;
                    case "msb":
                        value = value.ToUpper();
                        if (value == "ON") pars.msbFlag = true;
                        else if (value == "OFF") pars.msbFlag = false;
                        else throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.MSB, line);
                        break;
                    case "useoldrawinfo":
                        value = value.ToUpper();
                        if (value == "ON") pars.useOldRawinfoFlag = true;
                        else if (value == "OFF") pars.useOldRawinfoFlag = false;
                        else throw new InvalidConfigurationException();
                        break;
                    case "centroided":
                        value = value.ToUpper();
                        if (value == "ON") pars.cent = true;
                        else if (value == "OFF") pars.cent = false;
                        else throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.CENT, line);
                        break;
                    // isotope and centroided both set cent, with opposite meanings: isotope = ON
                    // equals centroided = OFF, and the later line wins.
                    case "isotope":
                        value = value.ToUpper();
                        if (value == "ON") pars.cent = false;
                        else if (value == "OFF") pars.cent = true;
                        else throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.ISOTOPE, line);
                        break;
                    case "monoflag":
                        value = value.ToUpper();
                        if (value == "ON") pars.monoFlag = true;
                        else if (value == "OFF") pars.monoFlag = false;
                        else throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.MONOFLAG, line);
                        break;
                    case "input_file_path":
                        // Inputs are separated by '|' and blank pieces are dropped; repeated
                        // input_file_path lines append to the queue.
                        foreach (var f in value.Split('|')) { var ff = f.Trim(); if (ff.Length > 0) pathQueue.Enqueue(ff); }
                        break;
                    case "output_file_path":
                        // Assigning OutputPath creates the folder immediately, even if a later
                        // line makes the parse fail.
                        pars.OutputPath = value.Trim();
                        break;
                    case "mz":
                        // Convert.ToInt32 throws FormatException on non-numeric text; the 1 to 9
                        // range is checked later by CheckParams.
                        pars.mz = Convert.ToInt32(value);
                        break;
                    case "intensity":
                        pars.intensity = Convert.ToInt32(value);
                        break;
                    case "charge":
                        // The value must be exactly three characters in the form d-d, so only
                        // single-digit charges fit. "4-2" gives lower 2 and upper 4 by character
                        // arithmetic ('2' - '0' = 2). A non-digit character produces a number
                        // outside 1 to 9, which CheckParams rejects.
                        if (value.Length != 3 || value[1] != '-') throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.CHARGE, line);
                        pars.lowerCharge = Math.Min(value[0], value[2]) - '0'; pars.upperCharge = Math.Max(value[0], value[2]) - '0';
                        break;
                    // Unknown keys are not ignored; the exception names both the key and the line.
                    default: throw new InvalidConfigurationException(InvalidConfigurationException.ETYPE.KEY, line, key);
                }
            }
            // Paths are resolved after the last line, so input_file_path may appear anywhere in
            // the file.
            pars.xmlPathQueue = ListXmlPaths(pathQueue);
            CheckParams(ref pars);
            return pars;
        }
    }
}
