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
        [Fact]
        public void TwoStepSearchWritesThreeParameterFilesAndMergesResults()
        {
            using (var dir = new TempFolder())
            {
                string task = Path.Combine(dir.Path, "task.plink");
                string results = Path.Combine(dir.Path, "results");
                File.WriteAllText(task, "[flow]\nflow_type = FT_DSSO\n[database]\ndb_name = human\n[spectrum]\nspec_title = T\nspec_num = 2\n"
                    + "spec_path1 = a.mgf\nspec_path2 = b.mgf\n[score]\nFDR_estimate_strategy = EFT_PEPTIDE_LEVEL\n[output]\nresult_output_path = " + results + "\n");
                string bin = AppDomain.CurrentDomain.BaseDirectory;
                var start = new ProcessStartInfo(Path.Combine(bin, "TwoStepSearchDSSO.exe"), "\"" + task + "\"")
                {
                    UseShellExecute = false,
                    WorkingDirectory = bin,
                    RedirectStandardOutput = true,
                };
                string output;
                using (Process process = Process.Start(start))
                {
                    output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                }
                Assert.Contains("[merge2search] Merged done!", output);
                Assert.EndsWith("[TwoStepSearchDSSO] All done!", output.Trim());

                string tmps = Path.Combine(dir.Path, "tmps");
                string first = Path.Combine(tmps, "first_search"), second = Path.Combine(tmps, "second_search");
                string[] firstLines = File.ReadAllLines(Path.Combine(first, "first.plink"));
                Assert.Contains("result_output_path = " + first + Path.DirectorySeparatorChar, firstLines);
                Assert.Contains("FDR_estimate_strategy = EFT_SPECTRAL_LEVEL", firstLines);
                Assert.Contains("db_name = human", firstLines);

                string[] secondLines = File.ReadAllLines(Path.Combine(second, "second.plink"));
                int score = Array.IndexOf(secondLines, "[score]");
                Assert.Equal(new[] { "[config]", "db_list = " + Path.Combine(first, "tmps", "db.ini") }, secondLines.Skip(score - 2).Take(2));
                Assert.Contains("flow_type = FT_ION_INDEX", secondLines);
                Assert.Contains("db_name = reduced", secondLines);
                Assert.Contains("FDR_estimate_strategy = EFT_SPECTRAL_LEVEL", secondLines);
                Assert.Contains("result_output_path = " + second + Path.DirectorySeparatorChar, secondLines);

                string[] thirdLines = File.ReadAllLines(Path.Combine(dir.Path, "third.plink"));
                Assert.Equal(new[] { "[flow]", "flow_start_step = FST_REPORT", "flow_type = FT_DSSO" }, thirdLines.Take(3));
                Assert.Contains("result_output_path = " + results, thirdLines);

                Assert.True(File.Exists(Path.Combine(tmps, "T.File0.pfd")));
                Assert.True(File.Exists(Path.Combine(tmps, "T.File1.pfd")));
            }
        }
    }
}
