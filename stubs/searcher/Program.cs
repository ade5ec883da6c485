/*
 * Stand-in for searcher.exe, the search engine that TwoStepSearchDSSO starts. It is not the
 * engine and does no search: given a .plink parameter file it writes, under result_output_path,
 * the files the next steps read from a search (tmps/db.ini, tmps/db.index and one
 * tmps/<spec_title>.File<i>.pfd per spectrum file), holding no matches.
 */
using System;
using System.IO;

namespace searcher
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("[searcher] Usage: searcher.exe param");
                return 1;
            }
            Console.WriteLine("[searcher] stand-in, no search done; parameter file: " + args[0]);
            string output = "", title = "";
            int spec_num = 0;
            foreach (string line in File.ReadAllLines(args[0]))
            {
                int eq = line.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key == "result_output_path")
                {
                    output = value;
                }
                else if (key == "spec_title")
                {
                    title = value;
                }
                else if (key == "spec_num")
                {
                    spec_num = int.Parse(value);
                }
            }
            string tmps = Path.Combine(output, "tmps");
            Directory.CreateDirectory(tmps);
            File.WriteAllText(Path.Combine(tmps, "db.ini"), "db1=reduced\n");
            File.WriteAllText(Path.Combine(tmps, "db.index"), "");
            for (int i = 0; i < spec_num; i++)
            {
                File.WriteAllText(Path.Combine(tmps, string.Format("{0}.File{1}.pfd", title, i)), "0\n0.01\n");
            }
            return 0;
        }
    }
}
