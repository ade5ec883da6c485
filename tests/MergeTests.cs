/*
 * Tests merge2search on two hand-built search folders. Each folder has a .plink parameter file and
 * a tmps/T.File0.pfd. The first folder also has a db.index. The tests call the program's Main by
 * reflection with the two parameter files and an output folder, then parse the merged T.File0.pfd
 * into a map from scan title to its single match line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tests
{
    [Collection("WorkingFolder")]
    public class MergeTests
    {
        // One match line as the search writes it: token 5 is the refined score; each peptide
        // block holds one protein and one id (tokens 21 and 38).
        static string Match(double score, int id1, int id2)
        {
            return string.Format("p 1 2 3 4 {0} 6 7 8 9 10 1 P1 0 0 0 0 0 0 1 1 {1} 1 PROT1 24 25 26 27 1 P2 0 0 0 0 0 0 1 1 {2} 1 PROT2", score, id1, id2);
        }

        static void WritePfd(string path, params string[] records)
        {
            File.WriteAllText(path, records.Length + "\n0.01\n" + string.Join("\n", records) + "\n");
        }

        static string Search(string root, string name)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(folder, "tmps"));
            string param = Path.Combine(folder, name + ".plink");
            File.WriteAllText(param, "[spectrum]\nspec_title = T\nspec_num = 1\n");
            return param;
        }

        static Dictionary<string, string> RunMerge(TempFolder dir, string[] first, string[] second)
        {
            string p1 = Search(dir.Path, "first"), p2 = Search(dir.Path, "second");
            // Only the first search gets a db.index. The assertions expect ids in second-search
            // lines to be mapped through it, for example 5 to 50 and 6 to 60.
            File.WriteAllText(Path.Combine(dir.Path, "first", "tmps", "db.index"), "5 50\n6 60\n7 70\n");
            WritePfd(Path.Combine(dir.Path, "first", "tmps", "T.File0.pfd"), first);
            WritePfd(Path.Combine(dir.Path, "second", "tmps", "T.File0.pfd"), second);
            string outDir = Path.Combine(dir.Path, "out");
            Directory.CreateDirectory(outDir);
            // Main is private and static, so reflection is used to call it.
            typeof(merge2search.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { p1, p2, outDir } });
            string[] lines = File.ReadAllLines(Path.Combine(outDir, "T.File0.pfd"));
            // Every merged scan takes exactly three lines: title, match count, match line. The
            // count line must equal the number of scans. For example, 11 lines give (11 - 2) / 3 =
            // 3.
            Assert.Equal((lines.Length - 2) / 3, int.Parse(lines[0]));
            Assert.Equal("0.01", lines[1]);
            var result = new Dictionary<string, string>();
            for (int i = 2; i < lines.Length; i += 3)
            {
                Assert.Equal("1", lines[i + 1]);
                result[lines[i]] = lines[i + 2];
            }
            return result;
        }

        [Fact]
        public void MergeRemapsSecondOnlyScansAndKeepsTheBetterScore()
        {
            using (var dir = new TempFolder())
            {
                var merged = RunMerge(dir,
                    new[] { "S1", "1", Match(10, 1, 2), "S2", "1", Match(5, 1, 2) },
                    new[] { "S2", "1", Match(8, 5, 6), "S3", "1", Match(3, 6, 7) });
                // S2 scores 5 in the first search and 8 in the second, so the second's line wins
                // with ids 5 and 6 mapped to 50 and 60. S3 is only in the second search and is
                // remapped the same way, 6 and 7 to 60 and 70.
                Assert.Equal(new[] { "S1", "S2", "S3" }, merged.Keys.OrderBy(k => k));
                Assert.Equal(Match(10, 1, 2), merged["S1"]);
                Assert.Equal(Match(8, 50, 60), merged["S2"]);
                Assert.Equal(Match(3, 60, 70), merged["S3"]);
            }
        }
    
        [Fact]
        public void MergeSkipsMultiMatchScansAndKeepsTheFirstOnATie()
        {
            using (var dir = new TempFolder())
            {
                var merged = RunMerge(dir,
                    new[] { "S1", "1", Match(7, 1, 2), "S2", "2", Match(9, 1, 2), Match(8, 1, 2), "S3", "1", Match(4, 1, 2) },
                    new[] { "S1", "1", Match(7, 5, 6), "S4", "2", Match(9, 5, 6), Match(8, 5, 6) });
                // S2 and S4 each hold two matches and are left out. S1 scores 7 in both searches,
                // and the first search's line is kept, with ids 1 and 2 unchanged.
                Assert.Equal(new[] { "S1", "S3" }, merged.Keys.OrderBy(k => k));
                Assert.Equal(Match(7, 1, 2), merged["S1"]);
            }
        }
    }
}
