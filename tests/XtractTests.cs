using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    [Collection("WorkingFolder")]
    public class XtractTests
    {
        static readonly double[] Mz = { 100.5, 200.25, 300.125 }, Intensity = { 10, 20, 30 };

        static List<Spectrum> Run()
        {
            return new List<Spectrum>
            {
                new Spectrum { Level = 1, RtMinutes = 1, Mz = Mz, Intensity = Intensity, Zlib = true },
                new Spectrum { Level = 2, RtMinutes = 1.5, Mz = Mz, Intensity = Intensity, Precursor = 500.25, Charge = 2 },
                new Spectrum { Level = 2, RtMinutes = 2, Mz = Mz, Intensity = Intensity, Precursor = 600.5, Zlib = true, Double = false },
            };
        }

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
                Assert.Equal(new[] { "TITLE=run.2.2.2.dta", "TITLE=run.3.3.2.dta", "TITLE=run.3.3.3.dta" }, mgf.Where(l => l.StartsWith("TITLE")));
                Assert.Equal(new[] { "CHARGE=2+", "CHARGE=2+", "CHARGE=3+" }, mgf.Where(l => l.StartsWith("CHARGE")));
                Assert.Equal(new[] { "PEPMASS=500.25", "PEPMASS=600.5", "PEPMASS=600.5" }, mgf.Where(l => l.StartsWith("PEPMASS")));
                Assert.Equal("RTINSECONDS=90.000000", mgf[3]);
                Assert.Equal(new[] { "100.50000 10.0", "200.25000 20.0", "300.12500 30.0" }, mgf.Skip(5).Take(3));
                Assert.True(File.Exists("run.xtract"));
            }
        }
    }
}
