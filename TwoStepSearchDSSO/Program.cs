/*
 * Runs a multi-stage cross-link search from one parameter file by writing three edited copies of
 * it and then launching external tools on them in a fixed order. Main builds every path from the
 * folder that holds the given file. The three Write methods each reread the original lines and
 * rewrite selected keys. LaunchCommandLineApp runs one tool at a time and blocks until it exits.
 * The first two searches get output folders under a shared tmps folder, the merge step receives
 * both of their parameter files plus that folder, and the third search runs on a copy kept beside
 * the original.
 */
using System;
using System.IO;
using System.Diagnostics;


namespace TwoStepSearchDSSO
{
    class Program
    {
        /// <summary>
        /// Copies the source parameter file into first_search_param, overriding only the output
        /// path and the FDR strategy. The folder is created first because StreamWriter does not
        /// create missing directories.
        /// </summary>
        private static void WriteFirstParam(string first_search_param, string pLink_param, string first_search_folder)
        {
            string[] lines = File.ReadAllLines(pLink_param);

            if (!Directory.Exists(first_search_folder))
            {
                Directory.CreateDirectory(first_search_folder);
            }
            using (StreamWriter writer = new StreamWriter(first_search_param))
            {
                foreach (string str in lines)
                {
                    // Keys are matched after removing spaces, so "result_output_path = x" and
                    // "result_output_path=x" both match; tabs are left in place and would block a
                    // match.
                    string write_str = str.Replace(" ", "");
                    if (write_str.Contains("result_output_path="))
                    {
                        // Every line whose space-stripped text contains the key is replaced, so a
                        // commented-out copy of the key is rewritten too; the trailing separator
                        // keeps the output path a folder.
                        writer.WriteLine("result_output_path = " + first_search_folder + Path.DirectorySeparatorChar);
                        continue;
                    }
                    if (write_str.Contains("FDR_estimate_strategy="))
                    {
                        writer.WriteLine("FDR_estimate_strategy = EFT_SPECTRAL_LEVEL");
                        continue;
                    }
                    writer.WriteLine(str);

                }
            }
        }
        /// <summary>
        /// Builds the second parameter file from the same source. The checks run in order and each
        /// ends with continue, so a line is handled only by the first rule it matches.
        /// </summary>
        private static void WriteSecondParam(string second_search_param, string pLink_param, string second_search_folder, string path_db_ini)
        {
            string[] lines = File.ReadAllLines(pLink_param);

            if (!Directory.Exists(second_search_folder))
            {
                Directory.CreateDirectory(second_search_folder);
            }
            using (StreamWriter writer = new StreamWriter(second_search_param))
            {
                foreach (string str in lines)
                {
                    string write_str = str.Replace(" ", "");
                    // A [config] section naming path_db_ini is inserted just before the [score]
                    // header, which is then copied unchanged.
                    if (write_str.Contains("[score]"))
                    {
                        writer.WriteLine("[config]");
                        writer.WriteLine("db_list = " + path_db_ini);
                        writer.WriteLine(str);
                        continue;
                    }
                    if (write_str.Contains("flow_type="))
                    {
                        writer.WriteLine("flow_type = FT_ION_INDEX");
                        continue;
                    }
                    if (write_str.Contains("result_output_path="))
                    {
                        writer.WriteLine("result_output_path = " + second_search_folder + Path.DirectorySeparatorChar);
                        continue;
                    }
                    if (write_str.Contains("db_name="))
                    {
                        writer.WriteLine("db_name = reduced");
                        continue;
                    }
                    if (write_str.Contains("FDR_estimate_strategy="))
                    {
                        writer.WriteLine("FDR_estimate_strategy = EFT_SPECTRAL_LEVEL");
                        continue;
                    }
                    writer.WriteLine(str);
                }
            }
        }
        /// <summary>
        /// Writes the third file into the folder the source was read from, so no directory needs to
        /// be created.
        /// </summary>
        private static void WriteThirdParam(string third_search_param, string pLink_param)
        {
            string[] lines = File.ReadAllLines(pLink_param);

            using (StreamWriter writer = new StreamWriter(third_search_param))
            {
                foreach (string str in lines)
                {
                    if (str.Replace(" ", "").Contains("[flow]"))
                    {
                        // The start-step key goes right after the [flow] header so it lands inside
                        // that section.
                        writer.WriteLine(str);
                        writer.WriteLine("flow_start_step = FST_REPORT");
                        continue;
                    }
                    writer.WriteLine(str);
                }
            }
        }
        /// <summary>
        /// Wraps a path in double quotes so that a path containing spaces is passed as a single
        /// command-line argument.
        /// </summary>
        private static string Quote(string path)
        {
            return "\"" + path + "\"";
        }
        private static void LaunchCommandLineApp(string app_name, string args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            // With UseShellExecute false, FileName is started directly as an executable rather
            // than opened through the shell.
            startInfo.UseShellExecute = false;
            startInfo.FileName = app_name;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.Arguments = args;
            // A launch failure, such as a missing executable, stops the run, since the following
            // steps read what this one writes.
            try
            {
                // Start the process with the info we specified.
                // Call WaitForExit and then the using statement will close.
                using (Process exeProcess = Process.Start(startInfo))
                {
                    // Blocking here makes each tool finish before Main starts the next one.
                    exeProcess.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[TwoStepSearchDSSO] Cannot start " + app_name + ": " + e.Message);
                // Exit code 1 ends the whole program, so any later launches in Main never run.
                Environment.Exit(1);
            }
        }
        static void Main(string[] args)
        {
            Console.WriteLine("[TwoStepSearchDSSO] Two step searching MS-cleavable cross-links...");
            // Any other argument count skips to the usage message, and the program ends with a
            // normal exit.
            if (args.Length == 1)
            {
                string param_path = args[0];
                // The full path gives a bare file name its folder, so derived paths stay beside it.
                string output_folder = Path.GetDirectoryName(Path.GetFullPath(param_path));
                // For C:\data\run.plink, this gives C:\data\tmps, the first file
                // C:\data\tmps\first_search\first.plink, and the third file C:\data\third.plink.
                string temp_folder = output_folder + Path.DirectorySeparatorChar + "tmps";
                string first_search_folder = temp_folder + Path.DirectorySeparatorChar + "first_search";
                string second_search_folder = temp_folder + Path.DirectorySeparatorChar + "second_search";
                string first_search_param = first_search_folder + Path.DirectorySeparatorChar + "first.plink";
                string second_search_param = second_search_folder + Path.DirectorySeparatorChar + "second.plink";
                string third_search_param = output_folder + Path.DirectorySeparatorChar + "third.plink";
                // For the same input this is C:\data\tmps\first_search\tmps\db.ini. Nothing here
                // writes it, and the second search is launched only after the first has exited.
                string path_db_ini = first_search_folder + Path.DirectorySeparatorChar + "tmps" + Path.DirectorySeparatorChar + "db.ini";
                // All three files are written before any tool runs, and each is built from the
                // original lines rather than from another copy.
                WriteFirstParam(first_search_param, param_path, first_search_folder);
                WriteSecondParam(second_search_param, param_path, second_search_folder, path_db_ini);
                WriteThirdParam(third_search_param, param_path);
                Console.WriteLine("[TwoStepSearchDSSO] First searching...");
                LaunchCommandLineApp("searcher.exe", Quote(first_search_param));
                Console.WriteLine("[TwoStepSearchDSSO] Second searching...");
                LaunchCommandLineApp("searcher.exe", Quote(second_search_param));
                Console.WriteLine("[TwoStepSearchDSSO] Merging two search results...");
                // The merge gets the first and second parameter files and then the shared tmps
                // folder, each quoted as one argument.
                LaunchCommandLineApp("merge2search.exe", Quote(first_search_param) + " " + Quote(second_search_param) + " " + Quote(temp_folder));
                Console.WriteLine("[TwoStepSearchDSSO] Third searching...");
                // The third search runs only after the merge has exited and starts from the report
                // step set in its file.
                LaunchCommandLineApp("searcher.exe", Quote(third_search_param));
                Console.WriteLine("[TwoStepSearchDSSO] All done!");
                return;
            }
            Console.WriteLine("[TwoStepSearchDSSO] Usage: TwoStepSearchDSSO.exe param");
        }
    }
}
