/*
 * Exercises the parameter objects and helpers of the cross-linking search tool. The tests cover
 * round trips of a saved task file, linker lists loaded from data files, the quantitation
 * parameter file, the label summary, the recent-task list, version lookup and the license check.
 * Each test runs in a fresh temporary working folder, mostly filled by WithDataFiles. Several
 * build a task with SavedTask, write it through ConfigHelper and read it into a new Task to
 * compare. Task bundles the six parameter objects because ConfigHelper reads and writes all of
 * them together by ref.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using pLink.AuthorityControl;
using pLink.Identification;
using pLink.MSData;
using pLink.Quantitation;
using pLink.SDK;
using Xunit;

namespace Tests
{
    // pLink's loaders read their data files from the working folder: each test copies the shipped
    // ones into its temporary working folder.
    [Collection("WorkingFolder")]
    public class PLinkTests
    {
        /// <summary>
        /// The copy targets are bare names, so they land in the folder that the TempFolder
        /// constructor has just made current. File.Copy throws if a shipped file is missing, which
        /// fails the test at setup. Disposing the returned folder restores the previous working
        /// folder.
        /// </summary>
        static TempFolder WithDataFiles()
        {
            var dir = new TempFolder();
            foreach (string name in new[] { "db.ini", "enzyme.ini", "modification.ini", "xlink.ini", "sumo.ini", "quant.ini", "pQuant_cfg.txt", "UltraQuant_N14N15_cfg.txt", "recent.txt" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), name);
            return dir;
        }

        /// <summary>
        /// The members are fields because ref arguments need assignable storage. Passing by ref
        /// also lets ConfigHelper replace any of the objects outright.
        /// </summary>
        class Task
        {
            public FileList Files = new FileList();
            public pParseParam Parse = new pParseParam();
            public FlowParam Flow = new FlowParam();
            public SearchParam Search = new SearchParam();
            public FilterParam Filter = new FilterParam();
            public QuantParam Quant = new QuantParam();

            public void Write(string path)
            {
                ConfigHelper.WritepLinkParams(path, ref Files, ref Parse, ref Flow, ref Search, ref Filter, ref Quant);
            }

            public void Read(string path)
            {
                ConfigHelper.ReadParams(path, ref Files, ref Parse, ref Flow, ref Search, ref Filter, ref Quant);
            }
        }

        /// <summary>
        /// Creates two empty mgf files in the working folder and sets at least one value in each
        /// parameter area that the read-back test checks. It then writes the task file to the path
        /// FlowParam derives from its folder. The folder path gets a trailing separator because the
        /// quantitation test forms expected paths by appending directly to it.
        /// </summary>
        static Task SavedTask(string folder)
        {
            File.WriteAllText("a.mgf", "");
            File.WriteAllText("b.mgf", "");
            var task = new Task();
            task.Flow.task_name_ = "t1";
            task.Flow.task_folder_path_ = Directory.CreateDirectory(Path.Combine(folder, "t1")).FullName + Path.DirectorySeparatorChar;
            task.Flow.Flow_type_ = 4;
            task.Flow.Selected_linkers_.Add("DSSO");
            task.Search.Db_index_ = 1;
            task.Search.Enzyme_index_ = 2;
            task.Search.Fix_mods_.Add("Carbamidomethyl[C]");
            task.Search.Var_mods_.Add("Oxidation[M]");
            task.Search.Fragment_tol_ = new Tolerance(0.02, 0);
            task.Search.Precursor_filter_tol_ = new Tolerance(15, 1);
            task.Filter.Fdr_ = 1;
            task.Filter.Fdr_level_ = 3;
            task.Filter.Fdr_methods_ = 1;
            task.Files.Format_ = 4;
            task.Files.Data_file_list_.Add(new OneFile(Path.GetFullPath("a.mgf")));
            task.Files.Data_file_list_.Add(new OneFile(Path.GetFullPath("b.mgf")));
            // Writing last means every value set above is in the file.
            task.Write(task.Flow.GetpLinkParamFilePath());
            return task;
        }

        [Fact]
        public void SavedTaskReadsBackWithItsSettings()
        {
            using (var dir = WithDataFiles())
            {
                var saved = SavedTask(dir.Path);
                var read = new Task();
                var changed = new System.Collections.Generic.List<string>();
                // Subscribing before Read records the setter notifications raised while reading.
                // This checks that reading assigns through the properties.
                read.Search.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
                read.Read(saved.Flow.GetpLinkParamFilePath());
                Assert.Contains("Db_index_", changed);
                Assert.Contains("Enzyme_index_", changed);
                Assert.Equal(4, read.Flow.Flow_type_);
                Assert.Equal(new[] { "DSSO" }, read.Flow.Selected_linkers_);
                // After reading, the selected linker is expected to be absent from the pool of all
                // cleavable linkers.
                Assert.DoesNotContain("DSSO", read.Flow.All_cleavable_linkers_);
                // Indexes 1 and 2 must resolve to these names, so the test depends on the order of
                // entries in the copied database and enzyme files.
                Assert.Equal("E.coli", read.Search.GetStrDbName());
                Assert.Equal("Lys-C", read.Search.GetStrEnzymeName());
                Assert.Equal(new[] { "Carbamidomethyl[C]" }, read.Search.Fix_mods_);
                Assert.Equal(new[] { "Oxidation[M]" }, read.Search.Var_mods_);
                Assert.DoesNotContain("Oxidation[M]", read.Search.All_mods_);
                Assert.Equal(new Tolerance(0.02, 0), read.Search.Fragment_tol_);
                Assert.Equal(new Tolerance(15, 1), read.Search.Precursor_filter_tol_);
                // Fdr_ is a double, so it is compared to 6 decimal places.
                Assert.Equal(1, read.Filter.Fdr_, 6);
                Assert.Equal(3, read.Filter.Fdr_level_);
                Assert.Equal(1, read.Filter.Fdr_methods_);
                Assert.Equal(4, read.Files.Format_);
                // Full paths are compared in the order the files were added.
                Assert.Equal(new[] { Path.GetFullPath("a.mgf"), Path.GetFullPath("b.mgf") }, read.Files.Data_file_list_.Select(f => f.full_path_));
            }
        }

        [Fact]
        public void SsLinkerReadsBackAsTheDisulfideFlow()
        {
            using (var dir = WithDataFiles())
            {
                var task = new Task();
                // The temporary folder itself is the task folder, so the parameter file goes
                // there.
                task.Flow.task_folder_path_ = dir.Path + Path.DirectorySeparatorChar;
                task.Flow.Flow_type_ = 1;
                task.Flow.Selected_linkers_.Add("SS");
                task.Write(task.Flow.GetpLinkParamFilePath());
                var read = new Task();
                read.Read(task.Flow.GetpLinkParamFilePath());
                Assert.Equal(1, read.Flow.Flow_type_);
                // The loaded SS list holds only "SS", so selecting it is expected to leave the
                // available SS list empty.
                Assert.Empty(read.Flow.All_ss_linkers_);
            }
        }

        [Fact]
        public void LoadersSortLinkersIntoConventionalCleavableAndSs()
        {
            // No variable is needed. The test only relies on the copied files being in the working
            // folder when FlowParam's constructor runs.
            using (WithDataFiles())
            {
                var flow = new FlowParam();
                Assert.Equal(new[] { "BS3", "DSS" }, flow.All_conventional_linkers_);
                Assert.Equal(new[] { "DSBU", "DSSO" }, flow.All_cleavable_linkers_);
                Assert.Equal(new[] { "SS" }, flow.All_ss_linkers_);
                Assert.Equal(new[] { "SUMO1_EQTGG", "SUMO2/3_QQTGG" }, flow.All_sumo_linkers_);
            }
        }

        [Fact]
        public void WritepQuantParamsFillsTheTemplateKeys()
        {
            using (var dir = WithDataFiles())
            {
                var task = SavedTask(dir.Path);
                // The second write below goes to the same path and overwrites this file.
                ConfigHelper.WritepQuantParams(task.Flow.GetpQuantParamFilePath(), ref task.Files, ref task.Flow, ref task.Filter, ref task.Quant);
                string[] lines = File.ReadAllLines(task.Flow.GetpQuantParamFilePath());
                // The ini paths are expected to be the current folder plus Constants.SLASH_, which
                // is where WithDataFiles put the files.
                string root = Environment.CurrentDirectory + Constants.SLASH_;
                Assert.Contains("PATH_INI_ELEMENT=" + root + "element.ini;", lines);
                Assert.Contains("PATH_INI_LINKER=" + root + "xlink.ini;", lines);
                // Each MS1 path is a data file with its extension swapped to pf1, followed by "|".
                // The line ends in "; " with a trailing space, which an exact line match needs.
                Assert.Contains("PATH_MS1=" + Path.GetFullPath("a.pf1") + "|" + Path.GetFullPath("b.pf1") + "|; ", lines);
                Assert.Contains("EXTENSION_TEXT_MS1=pf1;", lines);
                // SavedTask set Fdr_ to 1, and the file shows 0.01, so the value is written
                // divided by 100.
                Assert.Contains("THRESHOLD_FDR=0.01;", lines);
                Assert.Contains("LL_INFO_LABEL=1|none|;", lines);
                Assert.Contains("DIR_EXPORT=" + task.Flow.task_folder_path_ + "pQuant;", lines);
                Assert.Contains("FLAG_CREATE_NEW_FOLDER=0;", lines);
                string report = task.Flow.GetReportFolderPath() + task.Files.spec_title_;
                // Single throws unless exactly one line has this key. Contains is a substring
                // check on that line, so more entries may follow the first "|".
                Assert.Contains("PATH_IDENTIFICATION_FILE=" + report + ".filtered_regular_spectra.csv|", lines.Single(l => l.StartsWith("PATH_IDENTIFICATION_FILE")));
                Assert.Contains("[Identification]", lines);

                // With the Leiker type, one light label and one heavy label, the label line
                // changes from one entry, "none", to two entries, each ending in "|".
                task.Quant.Quant_type_ = (int)Constants.QuantOptions.Labeling_Leiker;
                task.Quant.Light_labels_ = new ObservableCollection<string> { "Leiker_Light" };
                task.Quant.Heavy_labels_ = new ObservableCollection<string> { "Leiker_Heavy" };
                ConfigHelper.WritepQuantParams(task.Flow.GetpQuantParamFilePath(), ref task.Files, ref task.Flow, ref task.Filter, ref task.Quant);
                Assert.Contains("LL_INFO_LABEL=2|Leiker_Light|Leiker_Heavy|;", File.ReadAllLines(task.Flow.GetpQuantParamFilePath()));
            }
        }

        [Fact]
        public void SummaryOf15NShowsMissingLabelsAsErrors()
        {
            using (WithDataFiles())
            {
                var quant = new QuantParam();
                quant.Quant_type_ = (int)Constants.QuantOptions.Labeling_15N;
                quant.Light_labels_ = new ObservableCollection<string> { "15N_Labeling" };
                var rows = quant.GetAttributes();
                Assert.Equal("15N_Labeling", rows.Single(r => r.property_ == "Light Label").value_);
                // The heavy label list keeps its default, so the summary shows VALUE_ERROR_ for
                // it.
                Assert.Equal(Constants.VALUE_ERROR_, rows.Single(r => r.property_ == "Heavy Label").value_);
            }
        }

        [Fact]
        public void RecentListKeepsOnePathOnceAndWritesTenExisting()
        {
            using (WithDataFiles())
            {
                // Twelve existing task files, two more than the ten that are written, so the cap
                // can be seen.
                string[] tasks = Enumerable.Range(0, 12).Select(i => Path.GetFullPath("t" + i + ".plink")).ToArray();
                foreach (string task in tasks)
                    File.WriteAllText(task, "");
                // The recent file lists one existing path and one missing path, and loading keeps
                // only the existing one.
                File.WriteAllLines(Constants.PATH_RECENT_, new[] { tasks[0], Path.GetFullPath("gone.plink") });
                var recent = new RecentList();
                Assert.Equal(new[] { tasks[0] }, recent.All_recent_tasks_.Select(f => f.full_path_));
                recent.Add(tasks[1]);
                // Re-adding tasks[0] neither duplicates it nor moves it ahead of tasks[1], so the
                // list stays [t1, t0].
                recent.Add(tasks[0]);
                Assert.Equal(new[] { tasks[1], tasks[0] }, recent.All_recent_tasks_.Select(f => f.full_path_));

                var all = new ObservableCollection<OneFile>(tasks.Select(t => new OneFile(t)));
                // With tasks[2] deleted, eleven files still exist. The written file is expected to
                // hold the first ten of them in order: t0, t1, then t3 through t10.
                File.Delete(tasks[2]);
                ConfigHelper.WriteRecentTasks(ref all);
                Assert.Equal(tasks.Where((t, i) => i != 2).Take(10), File.ReadAllLines(Constants.PATH_RECENT_));
            }
        }

        [Fact]
        public void VersionHelperReadsTheVersionFile()
        {
            using (new TempFolder())
            {
                // The fresh folder has no version file, so the expected result is "2.3.0".
                Assert.Equal("2.3.0", new VersionHelper().GetFullVersion("."));
                // The file gives major, minor, patch and one more value. Only the first three
                // appear, joined by the separator: "3-1-4".
                File.WriteAllText(Constants.PATH_VERSION_, "const char* VER_MAJOR = \"3\";\nconst char* VER_MINOR = \"1\";\nconst char* VER_PATCH = \"4\";\nconst char* VER_GIT = \"abc\";\n");
                Assert.Equal("3-1-4", new VersionHelper().GetFullVersion("-"));
            }
        }

        [Fact]
        public void LicenseManagerSaysTheLicenseIsMissing()
        {
            using (new TempFolder())
            {
                // The fresh empty folder holds no license file.
                Assert.Equal(Constants.MSG_NO_LICENSE_, new LicenseManager().LoadLicense());
            }
        }
    }
}
