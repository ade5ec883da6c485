/*
 * Tests the extraction program in-process by calling its Main with command-line arguments, always
 * inside a fresh temporary working folder, against raw files written as text. Dda is the base run,
 * and most tests derive variants from it by string replacement. The output files are read back as
 * text lines, raw bytes, XML or SQLite rows. QeDia builds DIA runs with a method block and an
 * inclusion list, and MsInfos reads selected columns of the infos database that those runs
 * produce.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // Runs XtractCSharp on files in the Thermo RAW stand-in's text layout (see stubs/ThermoFisher.CommonCore).
    [Collection("WorkingFolder")]
    public class XtractCSharpTests
    {
        /// <summary>
        /// Scan 2's reaction m/z, 500.25, differs from its monoisotopic trailer, 500.2401, so a
        /// test can see which one a format uses. Scan 3 has charge 0 and no centroids, so the
        /// charges it gets come from the options.
        /// </summary>
        const string Dda = @"instrument_name = Orbitrap Fusion Lumos
instrument_model = Orbitrap Fusion Lumos
expected_runtime = 2
scan 1
rt = 0.5
filter = FTMS + p NSI Full ms [350.00-1500.00]
order = Ms
analyzer = FTMS
centroid = 0
trailer Ion Injection Time (ms): = 12.5
peaks = 400.1:10 400.2:50 400.3:10 500.1:20 500.2:80 500.3:20
centroids = 400.2:50 500.2:80
end scan
scan 2
rt = 0.6
filter = FTMS + c NSI d Full ms2 500.25@hcd30.00 [100.00-1500.00]
order = Ms2
analyzer = FTMS
centroid = 1
reaction = 500.25 1.6
trailer Charge State: = 2
trailer Master Scan Number: = 1
trailer Monoisotopic M/Z: = 500.2401
peaks = 150.1:10 250.2:20 350.3:30
centroids = 150.1:10 250.2:20 350.3:30
end scan
scan 3
rt = 0.7
filter = ITMS + c NSI d Full ms2 600.50@cid35.00 [100.00-1500.00]
order = Ms2
analyzer = ITMS
centroid = 1
reaction = 600.5 2.0
trailer Charge State: = 0
trailer Master Scan Number: = 1
trailer Monoisotopic M/Z: = 0
peaks = 160.1:11 260.2:21
end scan
";

        /// <summary>
        /// Main runs in the test process and shares its working folder. Its return value is the
        /// exit code: 0 on success, and -1 for the bad inputs used below.
        /// </summary>
        static int Run(params string[] args)
        {
            return XtractCSharp.Program.Main(args);
        }

        /// <summary>
        /// Keeps, in file order, only the lines that start with the given prefix.
        /// </summary>
        static string[] Lines(string path, string start)
        {
            return File.ReadAllLines(path).Where(l => l.StartsWith(start)).ToArray();
        }

        [Fact]
        public void TextFormatsFollowTheOptions()
        {
            using (new TempFolder())
            {
                File.WriteAllText("a.raw", Dda);
                // With -z=1-2, the charge-0 scan 3 is written once for charge 1 and once for
                // charge 2, while scan 2 keeps its charge of 2. These give three titles, and
                // PEPMASS comes from the reaction m/z.
                Assert.Equal(0, Run("-a", "-ms1", "-ms2", "-pfd", "-mgf", "-m=3", "-i=2", "-h", "-z=1-2", "a.raw"));
                Assert.Equal(new[] { "TITLE=a.2.2.2.dta", "TITLE=a.3.3.1.dta", "TITLE=a.3.3.2.dta" }, Lines("a.mgf", "TITLE"));
                Assert.Equal(new[] { "PEPMASS=500.25", "PEPMASS=600.5", "PEPMASS=600.5" }, Lines("a.mgf", "PEPMASS"));
                Assert.Contains("150.100 10.00", File.ReadAllLines("a.mgf"));
                // The ms1 file holds scan 1's two centroids, written with three and two decimals.
                Assert.Equal(new[] { "400.200 50.00", "500.200 80.00" }, Lines("a.ms1", "400.2").Concat(Lines("a.ms1", "500.2")));
                Assert.Equal(new[] { "Z\t2", "Z\t1", "Z\t2" }, Lines("a.ms2", "Z").Select(l => l.Substring(0, 3)));
                Assert.Equal(3, File.ReadAllLines("a.pfd").Count(l => l == "H"));

                // With -p, the ms1 file counts all six profile peaks. The mgf output is split by
                // activation and analyzer, scan 3 gets charges 2 and 3, and PEPMASS becomes the
                // monoisotopic 500.2401.
                Assert.Equal(0, Run("-p", "-ms1", "-mgf", "a.raw"));
                Assert.Equal(new[] { "I\tNumberOfPeaks\t6" }, Lines("a.ms1", "I\tNumberOfPeaks"));
                Assert.Equal(new[] { "CHARGE=2+" }, Lines("a.HCD.FTMS.mgf", "CHARGE"));
                Assert.Equal(new[] { "CHARGE=2+", "CHARGE=3+" }, Lines("a.CID.ITMS.mgf", "CHARGE"));
                Assert.Equal(new[] { "PEPMASS=500.2401" }, Lines("a.HCD.FTMS.mgf", "PEPMASS"));

                // A reaction m/z of 0 makes the S line fall back to the monoisotopic 500.2401.
                File.WriteAllText("z.raw", Dda.Replace("reaction = 500.25 1.6", "reaction = 0 1.6"));
                Assert.Equal(0, Run("-a", "-h", "-ms2", "z.raw"));
                Assert.StartsWith("S\t000002\t000002\t500.2401", Lines("z.ms2", "S")[0]);
            }
        }

        [Fact]
        public void NegativeModeGivesEveryFormatTheSameCharges()
        {
            using (new TempFolder())
            {
                // Only scans 1 and 2 have "analyzer = FTMS", so only those become negative, and
                // the ITMS scan 3 keeps positive charges.
                File.WriteAllText("neg.raw", Dda.Replace("analyzer = FTMS", "analyzer = FTMS\npolarity = Negative"));
                Assert.Equal(0, Run("-a", "-mgf", "-ms2", "-pfd", "neg.raw"));
                Assert.Equal(new[] { "CHARGE=2-", "CHARGE=2+", "CHARGE=3+" }, Lines("neg.mgf", "CHARGE"));
                // Four characters keep the tab after a one-digit positive charge, while "-2" fills
                // all four.
                Assert.Equal(new[] { "Z\t-2", "Z\t2\t", "Z\t3\t" }, Lines("neg.ms2", "Z").Select(l => l.Substring(0, 4)));
                Assert.Equal(new[] { "1\t-2\t500.2401", "1\t2\t600.5", "1\t3\t600.5" }, Lines("neg.pfd", "1\t"));
            }
        }

        [Fact]
        public void MsMinusAddsNoTextFormat()
        {
            using (new TempFolder())
            {
                File.WriteAllText("a.raw", Dda);
                // ParseFromCMDArgs is called directly: -ms- is expected to add MGF and no text
                // format.
                var pars = XtractCSharp.Params.ParseFromCMDArgs(new[] { "-ms-", "a.raw" });
                Assert.Equal(new[] { XtractCSharp.ExtensionType.MGF }, pars.exts.ToArray());
            }
        }

        [Fact]
        public void MsbWritesPeaksWithAnIndex()
        {
            using (new TempFolder())
            {
                File.WriteAllText("a.raw", Dda);
                Assert.Equal(0, Run("-msb", "a.raw"));
                string[] index = File.ReadAllLines("a.raw.mscsv");
                Assert.Equal(4, index.Length);
                // The last field of the fourth index line equals the whole .msb file length.
                Assert.Equal(new FileInfo("a.raw.msb").Length.ToString(), index[3].Split('\t').Last());
            }
        }

        [Fact]
        public void PfbGoesIntoTheOutputFolderFromOptionsAndConfigFile()
        {
            using (new TempFolder())
            {
                File.WriteAllText("a.raw", Dda);
                Assert.Equal(0, Run("-pfb", "-o=out", "a.raw"));
                string[] pfc = File.ReadAllLines(Path.Combine("out", "a.pfc"));
                Assert.Equal(4, pfc.Length);
                // The pfb file must be larger than the number in the last field of the fourth pfc
                // line.
                Assert.True(new FileInfo(Path.Combine("out", "a.pfb")).Length > long.Parse(pfc[3].Split('\t').Last()));

                // The ini file's xtract section gives the format with a trailing "# binary"
                // comment. The bytes it writes must match the run made with options.
                File.WriteAllText("x.ini", "[xtract]\nextension = PFB # binary\ninput_file_path = a.raw\noutput_file_path = ini\n");
                Assert.Equal(0, Run("x.ini"));
                Assert.Equal(File.ReadAllBytes(Path.Combine("out", "a.pfb")), File.ReadAllBytes(Path.Combine("ini", "a.pfb")));
                Assert.Equal(4, File.ReadAllLines(Path.Combine("ini", "a.pfc")).Length);

                // An unknown key in the config file makes Main return -1.
                File.WriteAllText("y.ini", "input_file_path = a.raw\nnosuchkey = 1\n");
                Assert.Equal(-1, Run("y.ini"));
            }
        }

        [Fact]
        public void PfWritesMs1AndMs2FilesWithIndexesAndMgf()
        {
            using (new TempFolder())
            {
                File.WriteAllText("a.raw", Dda);
                Assert.Equal(0, Run("-pf", "-mgf", "-o=out", "a.raw"));
                // -pf writes the MS1 and MS2 files, each with its index, into the output folder.
                // The combined mgf has three titles: scan 2, plus scan 3 once for each of two
                // charges.
                foreach (string name in new[] { "a.pf1", "a.pf1idxL", "a_HCDAST.pf2", "a_HCDAST.pf2idxL" })
                    Assert.True(new FileInfo(Path.Combine("out", name)).Length > 0, name);
                Assert.Equal(3, Lines(Path.Combine("out", "a_HCDAST.mgf"), "TITLE").Length);

                // the PFB and PFC entries of -pfb let no MS3 scan into the combined mgf
                File.WriteAllText("b.raw", Dda + "scan 4\nrt = 0.8\nfilter = FTMS + c NSI d Full ms3 500.25@hcd30.00 300.10@hcd35.00\norder = Ms3\ncentroid = 1\n"
                    + "reaction = 500.25 1.6\nreaction = 300.1 2.0\npeaks = 120.1:5\nend scan\n");
                Assert.Equal(0, Run("-pf", "-pfb", "-mgf", "-o=out", "b.raw"));
                Assert.DoesNotContain(Lines(Path.Combine("out", "b_HCDAST.mgf"), "TITLE"), t => t.StartsWith("TITLE=b.4."));
                // the MS3 record, last in the pf2 file, has its precursor block after its one peak
                byte[] index = File.ReadAllBytes(Path.Combine("out", "b_HCDAST.pf2idxL"));
                // The index's last 8 bytes are read as the offset of the last record. From there
                // to the end of the pf2 file must be 4+4+16+4+8+4 = 40 bytes.
                long ms3At = BitConverter.ToInt64(index, index.Length - 8);
                Assert.Equal(4 + 4 + 16 + 4 + 8 + 4, new FileInfo(Path.Combine("out", "b_HCDAST.pf2")).Length - ms3At);
            }
        }

        /// <summary>
        /// Returns a text run whose method states one isolation window and lists two inclusion
        /// targets, 410 and 430. It then has three cycles, each one MS1 followed by one MS2 per
        /// target, for 9 scans.
        /// </summary>
        static string QeDia(double isolationWindow)
        {
            var lines = new List<string> { "instrument_name = Q Exactive HF", "instrument_model = Q Exactive HF", "expected_runtime = 2", "method",
                "Method duration 2 min", "Runtime 0 to 2 min", "Isolation window " + isolationWindow + " m/z", "NCE / stepped NCE 27",
                "Default charge state 2", "INCLUSION LIST", "2 entries", "Mass [m/z]  Start [min]  End [min]", "410.0        positive",
                "430.0        positive", "End of list", "end method" };
            // a doubly charged isotope cluster at 500 in every MS2, and a peak that starts a triply
            // charged chain too short to count
            double c = 1.0033554 / 2;
            // With c = 0.5016777, the peaks are 500, 500.3344518 (500 + 2c/3), 500.5016777 and
            // 501.0033554, listed in rising m/z.
            string ms2 = string.Format("peaks = 150:50 500:300 {2}:100 {0}:200 {1}:100", 500 + c, 500 + 2 * c, 500 + 2 * c / 3);
            int scan = 0;
            for (int cycle = 0; cycle < 3; cycle++)
            {
                lines.AddRange(new[] { "scan " + ++scan, "rt = " + (0.1 + 0.3 * cycle), "filter = FTMS + p NSI Full ms", "order = Ms", "centroid = 1", "peaks = 400.2:50 500.2:80", "end scan" });
                foreach (double target in new[] { 410.0, 430.0 })
                    lines.AddRange(new[] { "scan " + ++scan, "rt = " + (0.2 + 0.3 * cycle + (target - 410) / 400), "filter = FTMS + c NSI Full ms2 " + target + "@hcd27.00",
                        "order = Ms2", "centroid = 1", "reaction = " + target + " " + isolationWindow, ms2, "end scan" });
            }
            return string.Join("\n", lines) + "\n";
        }

        /// <summary>
        /// Keeps columns 0, 2, 3 and 9 of each row as longs, in the order the reader returns them.
        /// </summary>
        static List<long[]> MsInfos(string db)
        {
            var rows = new List<long[]>();
            using (var connection = new SQLiteConnection("data source=" + db))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM MSInfos";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                            rows.Add(new[] { reader.GetInt64(0), reader.GetInt64(2), reader.GetInt64(3), reader.GetInt64(9) });
                }
            }
            return rows;
        }

        [Fact]
        public void DiaWritesPeaksAndInfosPerWindow()
        {
            using (new TempFolder())
            {
                File.WriteAllText("dia.raw", QeDia(20));
                Assert.Equal(0, Run("-dia", "-deisotoped", "dia.raw"));
                string rawInfo = File.ReadAllText("dia.rawInfo");
                Assert.Contains("instrumentName=Thermo_QE", rawInfo);
                Assert.Contains("isDIA=True", rawInfo);
                Assert.Contains("winIDs=0,1", rawInfo);
                var rows = MsInfos("dia.infos");
                // scan, cycle, window and peak count; MS1 rows have window -1
                Assert.Equal(new long[] { 1, 1, -1, 2 }, rows[0]);
                // Scan 6 is the second MS2 of cycle 2, at target 430, so window 1, and it is
                // expected to keep one peak.
                Assert.Equal(new long[] { 6, 2, 1, 1 }, rows[5]);
                Assert.Equal(9, rows.Count);
                // Each of the nine rows adds its peak count times 12 plus 8 bytes, and the sum
                // must equal the peaks file length.
                Assert.Equal(rows.Last()[3] * 12 + 8 + rows.Take(8).Sum(r => r[3] * 12 + 8), new FileInfo("dia.diapeaks").Length);
                // a rerun replaces the rows of its raw file
                Assert.Equal(0, Run("-dia", "-deisotoped", "dia.raw"));
                Assert.Equal(9, MsInfos("dia.infos").Count);

                // A method with two isolation windows makes the run fail with -1.
                File.WriteAllText("two.raw", QeDia(20).Replace("Isolation window 20 m/z", "Isolation window 20 m/z\nIsolation window 8 m/z"));
                Assert.Equal(-1, Run("-dia", "two.raw"));

                // a window with its own times beside one without
                File.WriteAllText("timed.raw", QeDia(20).Replace("430.0        positive", "430.0      0               2"));
                Assert.Equal(0, Run("-dia", "timed.raw"));
                Assert.Contains("winIDs=0,1", File.ReadAllText("timed.rawInfo"));
            }
        }

        [Fact]
        public void DiaDeconvolutionSplitsOverlappingWindows()
        {
            using (new TempFolder())
            {
                File.WriteAllText("dia.raw", QeDia(40));
                // Windows of width 40 at 410 and 430 cover 390–430 and 410–450. Their overlap,
                // 410–430, gives center 420 and width 20.
                Assert.Equal(0, Run("-dia", "-diaDeconv", "dia.raw"));
                string rawInfo = File.ReadAllText("dia.rawInfo");
                Assert.Contains("center=420.00", rawInfo);
                Assert.Contains("width=20.00", rawInfo);
                Assert.DoesNotContain("center=410.00", rawInfo);
                // Each cycle's two MS2 scans become one row in window 0, between MS1 rows.
                Assert.Equal(new long[] { -1, 0, -1, 0, -1, 0 }, MsInfos("dia.infos").Select(r => r[2]));

                // a last cycle cut short after its first window
                string dia = QeDia(40);
                // Cutting at the last "scan " drops scan 9, so the last cycle keeps only its 410
                // window.
                File.WriteAllText("cut.raw", dia.Substring(0, dia.LastIndexOf("scan ")));
                Assert.Equal(0, Run("-dia", "-diaDeconv", "cut.raw"));
                // The infos database is shared, so it counts 3 window-0 rows from dia.raw plus 3
                // from cut.raw.
                Assert.Equal(6, MsInfos("dia.infos").Count(r => r[2] == 0));
            }
        }

        [Fact]
        public void FaimsScansAreGroupedByVoltageAndAPlainFileAfterStillWrites()
        {
            using (new TempFolder())
            {
                // Every filter gets cv=-45, and the lines from scan 3 on are then changed to -60.
                string faims = Dda.Replace(" NSI ", " NSI cv=-45 ");
                int third = faims.IndexOf("scan 3");
                File.WriteAllText("f1.raw", faims.Substring(0, third) + faims.Substring(third).Replace("cv=-45", "cv=-60"));
                File.WriteAllText("p2.raw", Dda);
                // Both files go in one run. The plain p2 file after the FAIMS file must still get
                // its four-line pfc.
                Assert.Equal(0, Run("-pfb", "f1.raw", "p2.raw"));
                string[] pfc = File.ReadAllLines("f1.pfc");
                Assert.StartsWith("ScanNo\tFAIMS_Voltage", pfc[0]);
                Assert.Equal(new[] { "1\t-45", "2\t-45", "3\t-60" }, pfc.Skip(1).Select(l => string.Join("\t", l.Split('\t').Take(2))));
                Assert.Equal(4, File.ReadAllLines("p2.pfc").Length);

                Assert.Equal(0, Run("-msb", "f1.raw"));
                string[][] rows = File.ReadAllLines("f1.raw.mscsv").Select(l => l.Split('\t')).ToArray();
                // Every row, including the header, must have the same number of columns.
                Assert.All(rows, r => Assert.Equal(rows[0].Length, r.Length));
                Assert.Equal(new[] { "-45", "-45", "-60" }, rows.Skip(1).Select(r => r[1]));

                Assert.Equal(0, Run("-pf", "f1.raw"));
                Assert.Equal(1, BitConverter.ToInt32(File.ReadAllBytes("f1.pf1"), 0));
                Assert.Equal(2, BitConverter.ToInt32(File.ReadAllBytes("f1_HCDAST.pf2"), 0));

                // Only scan 3 loses its voltage, so the run mixes FAIMS and plain scans. Its pfc
                // is expected to have three lines.
                File.WriteAllText("f3.raw", faims.Substring(0, third) + faims.Substring(third).Replace(" cv=-45", ""));
                Assert.Equal(0, Run("-pfb", "f3.raw"));
                Assert.Equal(3, File.ReadAllLines("f3.pfc").Length);
            }
        }

        [Fact]
        public void MzmlHoldsTheRun()
        {
            using (new TempFolder())
            {
                File.WriteAllText("a.raw", Dda);
                Assert.Equal(0, Run("-mzml", "a.raw"));
                var mzml = System.Xml.Linq.XDocument.Load("a.mzml");
                Assert.Equal("Orbitrap Fusion Lumos", mzml.Descendants("instrumentConfiguration").Single().Element("cvParam").Attribute("name").Value);
                var spectra = mzml.Descendants("spectrum").ToList();
                Assert.Equal(3, spectra.Count);
                // The first binary of the second spectrum decodes as 64-bit doubles, giving scan
                // 2's m/z values.
                byte[] mz = Convert.FromBase64String(spectra[1].Descendants("binary").First().Value);
                Assert.Equal(new[] { 150.1, 250.2, 350.3 }, Enumerable.Range(0, mz.Length / 8).Select(i => BitConverter.ToDouble(mz, i * 8)));
                // Scan 3 has no centroids, so its spectrum has no binary element.
                Assert.Empty(spectra[2].Descendants("binary"));
            }
        }

        [Fact]
        public void UseOldRawinfoKeepsTheSavedRunInfo()
        {
            using (new TempFolder())
            {
                File.WriteAllText("a.raw", Dda);
                // A saved rawInfo exists before the run, and -useOldRawinfo makes the ms1 header
                // take its instrument name.
                File.WriteAllText("a.rawInfo", "instrumentName=Old\nisDIA=False\nduration=7.00\n");
                Assert.Equal(0, Run("-useOldRawinfo", "-ms1", "a.raw"));
                Assert.Contains("H\tInstrument\tOld", File.ReadAllLines("a.ms1"));
                Assert.Contains("instrumentName=Old", File.ReadAllText("a.rawInfo"));
                // A saved file with an experiment block keeps its winIDs line, which is written
                // back with a leading tab.
                File.WriteAllText("a.rawInfo", "instrumentName=Old\nisDIA=False\nExperiment0 START\nwinIDs=\nExperiment0 END\n");
                Assert.Equal(0, Run("-useOldRawinfo", "-ms1", "a.raw"));
                Assert.Contains("\twinIDs=", File.ReadAllLines("a.rawInfo"));
                // Without the flag, rawInfo is rebuilt from the raw file.
                Assert.Equal(0, Run("-ms1", "a.raw"));
                Assert.Contains("instrumentName=Thermo_Orbitrap Fusion Lumos", File.ReadAllText("a.rawInfo"));
            }
        }
    }
}
