/*
 * Tests of the Xtract converter, run in-process through Program.Main on small mzML files written
 * by Mzml.Write. Most tests build a run from the Run or Dia helpers, convert it with command-line
 * flags or an ini file, and then read the resulting text, index and binary outputs to check
 * titles, charges, scan numbers, peak values and byte offsets. ReadPeaks decodes one record of the
 * binary peak files used by the MSB and DIA outputs. The help test instead starts both built
 * executables as separate processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel with each other, which matters because
    /// these tests read and write files by relative path.
    /// </summary>
    [Collection("WorkingFolder")]
    public class XtractTests
    {
        /// <summary>
        /// Every spectrum reuses these three peaks, so each expected peak list below is the same
        /// three pairs.
        /// </summary>
        static readonly double[] Mz = { 100.5, 200.25, 300.125 }, Intensity = { 10, 20, 30 };

        /// <summary>
        /// Scan 1 is MS1 at 1 minute, scan 2 is MS2 with precursor 500.25 and charge 2, and scan 3
        /// is MS2 with precursor 600.5 and no charge.
        /// </summary>
        static List<Spectrum> Run()
        {
            return new List<Spectrum>
            {
                new Spectrum { Level = 1, RtMinutes = 1, Mz = Mz, Intensity = Intensity, Zlib = true },
                new Spectrum { Level = 2, RtMinutes = 1.5, Mz = Mz, Intensity = Intensity, Precursor = 500.25, Charge = 2 },
                new Spectrum { Level = 2, RtMinutes = 2, Mz = Mz, Intensity = Intensity, Precursor = 600.5, Zlib = true, Double = false },
            };
        }

        /// <summary>
        /// Returns Main's exit code; the tests expect 0 for success and -1 for a rejected config.
        /// </summary>
        static int Xtract(params string[] args)
        {
            return global::Xtract.Program.Main(args);
        }

        [Fact]
        public void MzmlToMgfWithDefaults()
        {
            using (new TempFolder())
            {
                Mzml.Write("run.mzML", Run());
                Assert.Equal(0, Xtract("run.mzML"));
                string[] mgf = File.ReadAllLines("run.HCD.FTMS.mgf");
                // Scan 2 gives one entry at its stated charge; the uncharged scan 3 gives two
                // entries, tried at charge 2 and at charge 3.
                Assert.Equal(new[] { "TITLE=run.2.2.2.dta", "TITLE=run.3.3.2.dta", "TITLE=run.3.3.3.dta" }, mgf.Where(l => l.StartsWith("TITLE")));
                Assert.Equal(new[] { "CHARGE=2+", "CHARGE=2+", "CHARGE=3+" }, mgf.Where(l => l.StartsWith("CHARGE")));
                Assert.Equal(new[] { "PEPMASS=500.25", "PEPMASS=600.5", "PEPMASS=600.5" }, mgf.Where(l => l.StartsWith("PEPMASS")));
                // Scan 2's 1.5 minutes times 60 gives 90 seconds.
                Assert.Equal("RTINSECONDS=90.000000", mgf[3]);
                // Skipping five header lines leaves the first spectrum's peaks, with m/z at five
                // decimals and intensity at one.
                Assert.Equal(new[] { "100.50000 10.0", "200.25000 20.0", "300.12500 30.0" }, mgf.Skip(5).Take(3));
                Assert.True(File.Exists("run.xtract"));

                var run = Run();
                // An MS3 scan is appended as scan 4 with precursor 300.1, so the S line below is
                // checked against that number.
                run.Add(new Spectrum { Level = 3, RtMinutes = 2.5, Mz = Mz, Intensity = Intensity, Precursor = 300.1, Charge = 2, Filter = "FTMS + c NSI d Full ms3 500.25@hcd30.00 300.10@hcd35.00" });
                Mzml.Write("ms3.mzML", run);
                Assert.Equal(0, Xtract("-ms3", "ms3.mzML"));
                Assert.Contains("S\t000004\t000004\t300.1", File.ReadAllLines("ms3.HCD.FTMS.ms3"));

                // An absolute input path still puts run.ms1 in the current folder, where it is
                // checked.
                Assert.Equal(0, Xtract("-ms1", Path.GetFullPath("run.mzML")));
                Assert.True(File.Exists("run.ms1"));
            }
        }
    
        /// <summary>
        /// Three cycles of one MS1 plus two MS2 windows (precursors 410 and 430), so scans run 1..9
        /// with the windows at 2,3 / 5,6 / 8,9.
        /// </summary>
        static List<Spectrum> Dia(double[] ms2Mz, double[] ms2Intensity)
        {
            var run = new List<Spectrum>();
            for (int cycle = 1; cycle <= 3; cycle++)
            {
                run.Add(new Spectrum { Level = 1, RtMinutes = cycle, Mz = Mz, Intensity = Intensity, Id = "sample=1 period=1 cycle=" + cycle + " experiment=1" });
                for (int win = 0; win < 2; win++)
                    run.Add(new Spectrum { Level = 2, RtMinutes = cycle + 0.1 * (win + 1), Mz = ms2Mz, Intensity = ms2Intensity, Precursor = 410 + 20 * win,
                        Id = "sample=1 period=1 cycle=" + cycle + " experiment=" + (win + 2) });
            }
            return run;
        }

        /// <summary>
        /// A record is the scan number, a peak count n, then 2n doubles: all m/z values followed by
        /// all intensities.
        /// </summary>
        static double[] ReadPeaks(BinaryReader reader, out int scan)
        {
            scan = reader.ReadInt32();
            int n = reader.ReadInt32();
            return Enumerable.Range(0, 2 * n).Select(i => reader.ReadDouble()).ToArray();
        }

        [Fact]
        public void TextFormatsCarryTheSameChargesInNegativeMode()
        {
            using (new TempFolder())
            {
                var run = Run();
                run.ForEach(s => s.Negative = true);
                Mzml.Write("neg.mzML", run);
                Assert.Equal(0, Xtract("-mgf", "-ms1", "-ms2", "-pfd", "neg.mzML"));
                // With Negative set, charges carry a minus sign; the order here is 2, 3, 2.
                Assert.Equal(new[] { "CHARGE=2-", "CHARGE=3-", "CHARGE=2-" }, File.ReadAllLines("neg.HCD.FTMS.mgf").Where(l => l.StartsWith("CHARGE")));
                string[] ms2 = File.ReadAllLines("neg.HCD.FTMS.ms2");
                Assert.Equal(new[] { "Z\t-2", "Z\t-3", "Z\t-2" }, ms2.Where(l => l.StartsWith("Z")).Select(l => l.Substring(0, 4)));
                Assert.Contains("S\t000002\t000002\t500.25", ms2);
                Assert.Contains("I\tPrecursorScan\t1", ms2);
                string[] pfd = File.ReadAllLines("neg.HCD.FTMS.pfd");
                // Keeps only the line that follows each HCD/FTMS line.
                Assert.Equal(new[] { "1\t-2\t500.25", "1\t-3\t600.5", "1\t-2\t600.5" }, pfd.Where((l, i) => i > 0 && pfd[i - 1] == "HCD\tFTMS"));
                string[] ms1 = File.ReadAllLines("neg.ms1");
                Assert.Contains("H\tInstrument\tThermo_Q Exactive", ms1);
                // The first lines after the H header block describe scan 1, whose 1 minute becomes
                // 60 seconds.
                Assert.Equal(new[] { "S\t000001\t000001", "I\tNumberOfPeaks\t3", "I\tRetTime\t60.000000" }, ms1.SkipWhile(l => l.StartsWith("H")).Take(3));
                Assert.Equal("300.12500 30.0", ms1.Last());
            }
        }

        [Fact]
        public void MsMinusAddsNoTextFormat()
        {
            using (new TempFolder())
            {
                Mzml.Write("run.mzML", Run());
                var pars = global::Xtract.Params.ParseFromCMDArgs(new[] { "-ms-", "run.mzML" });
                // -ms- leaves only MGF in the extension list.
                Assert.Equal(new[] { global::Xtract.ExtensionType.MGF }, pars.exts.ToArray());
            }
        }

        [Fact]
        public void MsbWritesPeaksAndIndex()
        {
            using (new TempFolder())
            {
                Mzml.Write("run.mzML", Run());
                Assert.Equal(0, Xtract("-msb", "run.mzML"));
                string[] index = File.ReadAllLines("run.mzML.mscsv");
                // One header line plus one row per spectrum.
                Assert.Equal(4, index.Length);
                using (var reader = new BinaryReader(File.OpenRead("run.mzML.msb")))
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        long start = reader.BaseStream.Position;
                        Assert.Equal(Mz.Concat(Intensity), ReadPeaks(reader, out int scan));
                        Assert.Equal(i, scan);
                        // Each row ends with the peak count 3 and the start and end byte offsets
                        // of that record in the .msb file.
                        Assert.EndsWith("\t3\t" + start + "\t" + reader.BaseStream.Position, index[i]);
                    }
                }
                // -o writes byte-identical output into the given folder.
                Assert.Equal(0, Xtract("-msb", "-o=out", "run.mzML"));
                Assert.Equal(File.ReadAllBytes("run.mzML.msb"), File.ReadAllBytes(Path.Combine("out", "run.mzML.msb")));
                Assert.Equal(4, File.ReadAllLines(Path.Combine("out", "run.mzML.mscsv")).Length);
            }
        }

        [Fact]
        public void DiaKeepsWindowIdsAcrossCycles()
        {
            using (new TempFolder())
            {
                Mzml.Write("dia.mzML", Dia(Mz, Intensity));
                Assert.Equal(0, Xtract("-dia", "dia.mzML"));
                var rows = File.ReadAllLines("dia.mzML.mscsv").Skip(1).Select(l => l.Split('\t')).ToList();
                // Column 2 is -1 for each MS1 and the window index 0 or 1 for the MS2 scans;
                // column 1 is the cycle.
                Assert.Equal(new[] { "-1", "0", "1", "-1", "0", "1", "-1", "0", "1" }, rows.Select(r => r[2]));
                Assert.Equal(new[] { "1", "1", "1", "2", "2", "2", "3", "3", "3" }, rows.Select(r => r[1]));
                string rawInfo = File.ReadAllText("dia.mzML.rawInfo");
                Assert.Contains("isDIA=True", rawInfo);
                Assert.Contains("Window1 START", rawInfo);
                Assert.DoesNotContain("Window2", rawInfo);
                // The file for window 1 holds the second MS2 of each cycle, scans 3, 6 and 9.
                using (var reader = new BinaryReader(File.OpenRead("dia.mzML.ms2.0.1.diapeaks")))
                {
                    foreach (int expected in new[] { 3, 6, 9 })
                    {
                        ReadPeaks(reader, out int scan);
                        Assert.Equal(expected, scan);
                    }
                }

                string[] mscsv = File.ReadAllLines("dia.mzML.mscsv");
                // Rerunning with -useOldRawinfo must reproduce both the index and the rawInfo
                // exactly.
                Assert.Equal(0, Xtract("-dia", "-useOldRawinfo", "dia.mzML"));
                Assert.Equal(mscsv, File.ReadAllLines("dia.mzML.mscsv"));
                Assert.Equal(rawInfo, File.ReadAllText("dia.mzML.rawInfo"));

                Assert.Equal(0, Xtract("-dia", "-o=out", "dia.mzML"));
                Assert.Equal(mscsv, File.ReadAllLines(Path.Combine("out", "dia.mzML.mscsv")));
                Assert.True(File.Exists(Path.Combine("out", "dia.mzML.ms2.0.1.diapeaks")));
            }
        }

        [Fact]
        public void DeisotopedDiaMs2KeepsOnlyMonoisotopicPeaks()
        {
            using (new TempFolder())
            {
                // a doubly charged cluster of three peaks, a peak that starts a triply charged chain
                // too short to count, and one lone peak
                double c = 1.0033554 / 2;
                // Peaks 500, 500+c and 500+2c are spaced by c, the doubly charged cluster;
                // 500+2c/3 steps by a third of the same constant but has no third member; 150
                // stands alone.
                Mzml.Write("dia.mzML", Dia(new[] { 150.0, 500.0, 500 + 2 * c / 3, 500 + c, 500 + 2 * c }, new double[] { 50, 300, 100, 200, 100 }));
                Assert.Equal(0, Xtract("-dia", "-deisotoped", "dia.mzML"));
                using (var reader = new BinaryReader(File.OpenRead("dia.mzML.ms2.0.0.diapeaks")))
                {
                    double[] peaks = ReadPeaks(reader, out int scan);
                    // One peak survives, stored as one m/z and one intensity.
                    Assert.Equal(2, peaks.Length);
                    // The monoisotopic m/z 500 at charge 2 is converted by subtracting the
                    // constant, doubling, and adding it back, checked to six decimals.
                    Assert.Equal((500 - 1.00727647012) * 2 + 1.00727647012, peaks[0], 6);
                    // The intensity is the monoisotopic peak's own 300, not a sum over the
                    // cluster.
                    Assert.Equal(300, peaks[1]);
                }
            }
        }

        [Fact]
        public void ConfigFileSetsFormatsChargesAndOutputFolder()
        {
            using (new TempFolder())
            {
                Mzml.Write("run.mzML", Run());
                // The extension value ends with an inline comment, charge gives a range of 1-2,
                // and output_file_path names the output folder.
                File.WriteAllText("x.ini", "[xtract]\nextension = MS2|PFD # text\ncharge = 1-2\nactivation = ALL\ninput_file_path = run.mzML\noutput_file_path = out\n");
                Assert.Equal(0, Xtract("x.ini"));
                // The uncharged scan 3 is written at charges 1 and 2 from the configured range.
                Assert.Equal(new[] { "1\t2\t500.25", "1\t1\t600.5", "1\t2\t600.5" },
                    File.ReadAllLines(Path.Combine("out", "run.pfd")).Where(l => l.StartsWith("1\t")));
                Assert.True(File.Exists(Path.Combine("out", "run.ms2")));
                // Only the listed formats are written, so no MGF appears.
                Assert.False(File.Exists(Path.Combine("out", "run.mgf")));
                File.WriteAllText("y.ini", "input_file_path = run.mzML\nnosuchkey = 1\n");
                // An unknown key makes the run fail with -1.
                Assert.Equal(-1, Xtract("y.ini"));
            }
        }

        [Fact]
        public void HelpPrintsTheOptionsOfBothExtractors()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string program in new[] { "Xtract.exe", "XtractCSharp.exe" })
            {
                // Both executables are expected in the test binary folder.
                var start = new ProcessStartInfo(Path.Combine(bin, program), "--help") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process process = Process.Start(start))
                {
                    // Standard output is read to the end before WaitForExit, so a full pipe cannot
                    // block the child.
                    Assert.Contains("Export MGF file(s).", process.StandardOutput.ReadToEnd());
                    process.WaitForExit();
                    Assert.Equal(0, process.ExitCode);
                }
            }
        }

        [Fact]
        public void UseOldRawinfoKeepsTheSavedExperiments()
        {
            using (new TempFolder())
            {
                Mzml.Write("run.mzML", Run());
                // A saved rawInfo with an Experiment0 block and nce 27, used to tell kept content
                // from regenerated content.
                string saved = "instrumentName=Old\nisDIA=False\nduration=1.00\nExperiment0 START\n\tstartRT=5.00\n\tnce=27.00\nExperiment0 END\n";
                File.WriteAllText("run.mzML.rawInfo", saved);
                Assert.Equal(0, Xtract("-useOldRawinfo", "run.mzML"));
                Assert.Contains("nce=27.00", File.ReadAllText("run.mzML.rawInfo"));
                // Without the flag the rawInfo is rebuilt from the run, so the saved Experiment0
                // block is gone.
                Assert.Equal(0, Xtract("run.mzML"));
                Assert.DoesNotContain("Experiment0", File.ReadAllText("run.mzML.rawInfo"));
            }
        }
    }
}
