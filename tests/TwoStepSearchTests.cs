/*
 * Runs the two-step search program as a child process against a task file written into a temporary
 * folder, then checks its console output and the parameter files and outputs it leaves behind.
 * Start launches the program from a given folder with that folder put first on PATH, reads all of
 * standard output and waits for exit. The single test calls it three times: with a quoted full
 * path run from the binary folder, with a bare file name run from the task's folder, and from a
 * folder holding only the executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    [Collection("WorkingFolder")]
    public class TwoStepSearchTests
    {
        /// <summary>
        /// Output is read to the end before WaitForExit, so a child that fills the pipe cannot
        /// block. The exit code is returned through the out parameter.
        /// </summary>
        static string Start(string args, string folder, string bin, out int exitCode)
        {
            // UseShellExecute must be false for output redirection and for the environment changes
            // below to apply.
            var start = new ProcessStartInfo(Path.Combine(bin, "TwoStepSearchDSSO.exe"), args)
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
            };
            // the programs it starts are looked up in the PATH
            start.EnvironmentVariables["PATH"] = bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        [Fact]
        public void TwoStepSearchWritesThreeParameterFilesAndMergesResults()
        {
            using (var dir = new TempFolder())
            {
                string task = Path.Combine(dir.Path, "task.plink");
                string results = Path.Combine(dir.Path, "results");
                // The task lists two spectrum files under title T and uses peptide-level FDR. The
                // later checks compare against these values.
                File.WriteAllText(task, "[flow]\nflow_type = FT_DSSO\n[database]\ndb_name = human\n[spectrum]\nspec_title = T\nspec_num = 2\n"
                    + "spec_path1 = a.mgf\nspec_path2 = b.mgf\n[score]\nFDR_estimate_strategy = EFT_PEPTIDE_LEVEL\n[output]\nresult_output_path = " + results + "\n");
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                // The working folder is the binary folder, so the temporary files are expected to
                // follow the task file's folder instead: tmps under dir.Path.
                string output = Start("\"" + task + "\"", bin, bin, out int exitCode);
                Assert.Contains("[merge2search] Merged done!", output);
                Assert.EndsWith("[TwoStepSearchDSSO] All done!", output.Trim());

                string tmps = Path.Combine(dir.Path, "tmps");
                string first = Path.Combine(tmps, "first_search"), second = Path.Combine(tmps, "second_search");
                string[] firstLines = File.ReadAllLines(Path.Combine(first, "first.plink"));
                Assert.Contains("result_output_path = " + first + Path.DirectorySeparatorChar, firstLines);
                // The first step keeps the database name but is expected to switch to
                // spectral-level FDR.
                Assert.Contains("FDR_estimate_strategy = EFT_SPECTRAL_LEVEL", firstLines);
                Assert.Contains("db_name = human", firstLines);

                string[] secondLines = File.ReadAllLines(Path.Combine(second, "second.plink"));
                int score = Array.IndexOf(secondLines, "[score]");
                // The two lines just before "[score]" must be a [config] section whose db_list
                // points at the db.ini in the first search's tmps. The second search therefore
                // runs on the database made by the first.
                Assert.Equal(new[] { "[config]", "db_list = " + Path.Combine(first, "tmps", "db.ini") }, secondLines.Skip(score - 2).Take(2));
                Assert.Contains("flow_type = FT_ION_INDEX", secondLines);
                Assert.Contains("db_name = reduced", secondLines);
                Assert.Contains("FDR_estimate_strategy = EFT_SPECTRAL_LEVEL", secondLines);
                Assert.Contains("result_output_path = " + second + Path.DirectorySeparatorChar, secondLines);

                string[] thirdLines = File.ReadAllLines(Path.Combine(dir.Path, "third.plink"));
                // The third file starts at the report step with the original flow type, and writes
                // to the original results path.
                Assert.Equal(new[] { "[flow]", "flow_start_step = FST_REPORT", "flow_type = FT_DSSO" }, thirdLines.Take(3));
                Assert.Contains("result_output_path = " + results, thirdLines);

                // One pfd per input file, named by spec_title and the zero-based file index.
                Assert.True(File.Exists(Path.Combine(tmps, "T.File0.pfd")));
                Assert.True(File.Exists(Path.Combine(tmps, "T.File1.pfd")));

                // a bare file name keeps the run in its folder
                Directory.Delete(tmps, true);
                // Here the working folder is the task's folder and the argument is only the file
                // name.
                output = Start("task.plink", dir.Path, bin, out exitCode);
                Assert.EndsWith("[TwoStepSearchDSSO] All done!", output.Trim());
                Assert.True(File.Exists(Path.Combine(tmps, "T.File0.pfd")));

                // a searcher that cannot be started stops the run
                string bare = Path.Combine(dir.Path, "bare");
                Directory.CreateDirectory(bare);
                File.Copy(Path.Combine(bin, "TwoStepSearchDSSO.exe"), Path.Combine(bare, "TwoStepSearchDSSO.exe"));
                // The bare folder holds only a copy of the program and is both the working folder
                // and the head of PATH. The run is expected to report that searcher.exe cannot
                // start and to exit with 1.
                output = Start("\"" + task + "\"", bare, bare, out exitCode);
                Assert.Contains("[TwoStepSearchDSSO] Cannot start searcher.exe", output);
                Assert.DoesNotContain("All done!", output);
                Assert.Equal(1, exitCode);
            }
        }
    }
}
