/*
 * Reads and writes the plain-text settings files of pLink. The Load methods fill UI lists from the
 * database, enzyme, linker, SUMO, modification, label and recent-task files. WritepLinkParams
 * turns the parameter objects into a key = value search parameter file, and ReadParams parses such
 * a file back into the same objects. WritepLinkParams also sets file_list.spec_title_, which
 * WritepQuantParams and WriteN14N15pQuantParams use to name the report CSVs they point at, so the
 * search file must be written first on the same FileList. Some values are stored in one unit and
 * written in another (FDR as a percentage, thread count minus one), and ReadParams reverses these
 * conversions.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;

using System.Xml.Linq;

using pLink.Identification;
using pLink.MSData;
using pLink.Quantitation;
using pLink.AuthorityControl;

namespace pLink.SDK
{
    /// <summary>
    /// Holds only static methods and no fields, so each method works solely on the files named in
    /// Constants and on its arguments.
    /// </summary>
    class ConfigHelper
    {
        //load
        public static void LoadDB(ref ObservableCollection<string> all_dbs)
        {
            // The list is emptied first, so if opening the file fails it stays empty instead of
            // keeping stale names.
            all_dbs.Clear();

            try
            {
                StreamReader file_reader = new StreamReader(Constants.PATH_DB_);
                string line;

                while ((line = file_reader.ReadLine()) != null)
                {
                    // Only lines starting with db count, and the name is everything after the last
                    // '=', so db1=MyDB gives MyDB. The Length > 2 test keeps Substring from
                    // throwing on short lines and also skips a bare db.
                    if ((line.Length > 2) && (line.Substring(0, 2).Equals("db")))
                    {
                        string db_name = line.Substring(line.LastIndexOf("=") + 1);
                        all_dbs.Add(db_name);
                    }
                }

                file_reader.Close();

                // Added after the loop and only when no IOException occurred, so it always sits
                // after every database name read above.
                all_dbs.Add("Customize Database...");
            }
            catch (IOException e)
            {
                // Any IOException, a missing file included, is written to the console and shown in
                // a message box, and the method then returns normally.
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_DB_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Collects enzyme names from the enzyme file into all_enzymes, which is emptied first.
        /// </summary>
        public static void LoadEnzymes(ref ObservableCollection<string> all_enzymes)
        {
            all_enzymes.Clear();

            try
            {
                StreamReader file_reader = new StreamReader(Constants.PATH_ENZYME_);
                string line;

                while ((line = file_reader.ReadLine()) != null)
                {
                    // Any line containing '=' contributes the text before its last '=', so
                    // Name=rule gives Name. Lines without '=' are skipped.
                    if (line.IndexOf('=') != -1)
                    {
                        string enzyme_name = line.Substring(0, line.LastIndexOf("="));
                        all_enzymes.Add(enzyme_name);
                    }
                }

                file_reader.Close();
            }
            catch (IOException e)
            {
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_ENZYME_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Sorts each linker in the linker file into the conventional, SS or cleavable list.
        /// Because the method assigns new sorted collections to the ref parameters, the caller's
        /// variables end up pointing at new objects. Anything still holding the old instances sees
        /// them filled but unsorted.
        /// </summary>
        public static void LoadXLinkers(ref ObservableCollection<string> all_conventional_linkers, ref ObservableCollection<string> all_ss_linkers, ref ObservableCollection<string> all_cleavable_linkers)
        {
            all_conventional_linkers.Clear();
            all_ss_linkers.Clear();
            all_cleavable_linkers.Clear();

            try
            {
                StreamReader file_reader = new StreamReader(Constants.PATH_XLINK_);
                string line;

                while ((line = file_reader.ReadLine()) != null)
                {
                    // Lines beginning with name carry the linker name after the last '='. The
                    // Length > 3 test keeps Substring(0, 4) from throwing on short lines.
                    if ((line.Length > 3) && (line.Substring(0, 4).Equals("name")))
                    {
                        string linker_name = line.Substring(line.LastIndexOf("=") + 1);

                        // SS goes into the SS list, while SS_0 is read and dropped, so it appears
                        // in no list. When SS_0 is among the selected linkers, WritepLinkParams
                        // writes complex_on = 1.
                        if (linker_name.Equals("SS") || linker_name.Equals("SS_0"))
                        {
                            if (linker_name.Equals("SS"))
                            {
                                all_ss_linkers.Add(linker_name);
                            }
                        }
                        else
                        {
                            // Reads the line after the name line, so each non-SS linker needs a
                            // following line with at least two space-separated fields. A missing
                            // line or a single field throws here, and such an exception is not an
                            // IOException.
                            line = file_reader.ReadLine();
                            string[] words = line.Split(' ');
                            int len = words.Length;
                            // The last two fields decide the kind: a following line ending in 0 0
                            // marks a conventional linker, and any other pair marks a cleavable
                            // one.
                            if (words[len - 1].Equals("0") && words[len - 2].Equals("0"))
                            {
                                all_conventional_linkers.Add(linker_name);
                            }
                            else
                            {
                                all_cleavable_linkers.Add(linker_name);
                            }
                        }
                    }
                }

                file_reader.Close();

                //reordering
                all_conventional_linkers = new ObservableCollection<string>(from i in all_conventional_linkers orderby i ascending select i);
                // Like the line above, builds a new sorted collection instead of reordering in
                // place. Only the ref parameter carries the result back to the caller.
                all_ss_linkers = new ObservableCollection<string>(from i in all_ss_linkers orderby i ascending select i);
                all_cleavable_linkers = new ObservableCollection<string>(from i in all_cleavable_linkers orderby i ascending select i);
            }
            catch (IOException e)
            {
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_XLINK_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fills the SUMO linker list, which is emptied first. The result is sorted and handed back
        /// through the ref parameter as a new collection, as in LoadXLinkers.
        /// </summary>
        public static void LoadSUMOLinkers(ref ObservableCollection<string> all_sumo_linkers)
        {
            all_sumo_linkers.Clear();

            try
            {
                StreamReader file_reader = new StreamReader(Constants.PATH_SUMO_);
                string line;

                while ((line = file_reader.ReadLine()) != null)
                {
                    if ((line.Length > 3) && (line.Substring(0, 4).Equals("SUMO")))
                    {
                        // The name lies between the first '=' and the first '|', so SUMO1=ABC|rest
                        // gives ABC. A line without '|', or with '|' before '=', gives a negative
                        // length, and Substring then throws ArgumentOutOfRangeException, which is
                        // not caught here.
                        int start_pos = line.IndexOf('=');
                        int end_pos = line.IndexOf('|');

                        string sumo_linker_name = line.Substring(start_pos + 1, end_pos - start_pos - 1);
                        all_sumo_linkers.Add(sumo_linker_name);
                    }
                }

                file_reader.Close();

                //re-orders
                all_sumo_linkers = new ObservableCollection<string>(from i in all_sumo_linkers orderby i ascending select i);
            }
            catch (IOException e)
            {
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_SUMO_FILE_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Fills the modification list from lines starting with name, then returns it sorted as a
        /// new collection through the ref parameter.
        /// </summary>
        public static void LoadMods(ref ObservableCollection<string> all_mods)
        {
            all_mods.Clear();

            try
            {
                StreamReader file_reader = new StreamReader(Constants.PATH_MOD_);
                string line;

                while ((line = file_reader.ReadLine()) != null)
                {
                    if ((line.Length > 3) && (line.Substring(0, 4).Equals("name")))
                    {
                        // The name runs from the last '=' to the last space, so name1=Foo[K] rest
                        // yields Foo[K]. If the last space is right after the '=', the name is
                        // empty. If it comes before the '=', the length is negative and Substring
                        // throws.
                        int start_pos = line.LastIndexOf("=");
                        int end_pos = line.LastIndexOf(" ");

                        string mod_name = line.Substring(start_pos + 1, end_pos - start_pos - 1);
                        all_mods.Add(mod_name);
                    }
                }

                file_reader.Close();

                all_mods = new ObservableCollection<string>(from i in all_mods orderby i ascending select i);
            }
            catch (IOException e)
            {
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_MOD_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void LoadLabels(ref ObservableCollection<string> all_labels, ref Dictionary<string, string> hash_labels)
        {
            all_labels.Clear();
            hash_labels.Clear();

            try
            {
                StreamReader file_reader = new StreamReader(Constants.PATH_QUANT_);
                string line;

                while ((line = file_reader.ReadLine()) != null)
                {
                    if (!line.Contains("@NUMBER_LABEL"))
                    {
                        // Split cuts at every '=', so only the first two pieces are kept: a=b=c
                        // stores a with b. A blank line or a line without '=' makes words[1]
                        // throw, and a repeated name makes Dictionary.Add throw ArgumentException.
                        // Neither is an IOException, so neither is caught here.
                        string[] words = line.Split('=');
                        all_labels.Add(words[0]);
                        hash_labels.Add(words[0], words[1]);
                    }
                }

                file_reader.Close();
            }
            catch (IOException e)
            {
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_QUANT_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recovers the date suffix of spec_title from an existing parameter file, so rewriting a
        /// task's parameters keeps the same result_ name. When the file is absent or no line
        /// matches, today's date in yyyy.MM.dd form is returned.
        /// </summary>
        public static string GetParamSpecTitleTime(string param_file_path)
        {
            // The value must end with an underscore followed by four digits, a dot, two digits, a
            // dot and two digits. The date holds no underscore, so the capture is always the text
            // after the last underscore. A spec_title without such a suffix never matches.
            var spec_title_regex = new Regex(@"^\s*spec_title\s*=\s*(?:.*_)+(?<date>\d{4}\.\d{2}\.\d{2})\s*$");

            if (!File.Exists(param_file_path))
            {
                return DateTime.Now.ToString("yyyy.MM.dd");
            }

            // Lines are streamed and the first matching line wins, so any later spec_title line is
            // ignored.
            foreach (string line in File.ReadLines(param_file_path))
            {
                var match = spec_title_regex.Match(line);
                if (match.Success)
                {
                    return match.Groups["date"].Value.Trim();
                }
            }

            return DateTime.Now.ToString("yyyy.MM.dd");
        }

        //write
        public static void WritepLinkParams(string param_file_path, ref FileList file_list, ref pParseParam pparse_param, ref FlowParam flow_param, ref SearchParam search_param, ref FilterParam filter_param, ref QuantParam quant_param)
        {
            // Must run before the FileStream below, because FileMode.Create truncates the file and
            // would erase the date this call reads back.
            string file_suffix_time = GetParamSpecTitleTime(param_file_path);

            FileStream file_stream = new FileStream(param_file_path, FileMode.Create);
            StreamWriter file_writer = new StreamWriter(file_stream);

            // Sections are written in a fixed order that ReadParams depends on. The flow section
            // comes before the linker section, so Flow_type_ is settled before linkers are filed
            // into their lists, and preproc_type follows flow_type.
            file_writer.WriteLine(Constants.SEC_VERSION_);
            VersionHelper version_helper = new VersionHelper();
            file_writer.WriteLine("version = " + version_helper.GetFullVersion("."));

            file_writer.WriteLine(Constants.SEC_SCORE_);
            // Flow type 2 is SUMO and 3 uses Cleavage scoring. Type 4 uses the OL2A and MDM pair,
            // and type 1 is set by ReadParams when an SS linker is selected. Types other than 3
            // and 4 share OBM25 as the simple score.
            if (flow_param.Flow_type_ == 3)
            {
                file_writer.WriteLine("simple_score_type = ST_XLINK_Cleavage");
            }
            else if (flow_param.Flow_type_ == 4)
            {
                file_writer.WriteLine("simple_score_type = ST_XLINK_OL2A");
                file_writer.WriteLine("refined_score_type = ST_XLINK_MDM");
                file_writer.WriteLine("refined_score_mode = 20");
            }
            else
            {
                file_writer.WriteLine("simple_score_type = ST_XLINK_OBM25");
            }

            file_writer.WriteLine(Constants.SEC_FLOW_);
            // Written only when true. ReadParams sets Start_from_report_ on FST_REPORT but never
            // clears it, so a flag already set survives reading a file without this line.
            if (flow_param.Start_from_report_)
            {
                file_writer.WriteLine("flow_start_step = FST_REPORT");
            }
            // The batch sizes and the type 4 tuning values are constants here, not taken from the
            // parameter objects.
            switch (flow_param.Flow_type_)
            {
                case 2:
                    {
                        file_writer.WriteLine("flow_type = FT_SUMO");
                        file_writer.WriteLine("search_linear = " + ((flow_param.Search_linear_peps_) ? "1" : "0"));
                        file_writer.WriteLine("min_matched_sumo_ions = " + flow_param.Matched_sumo_ions_);
                        //batch size
                        file_writer.WriteLine("spectra_batch_size = 20000");
                        file_writer.WriteLine("proteins_batch_size = 5000");
                        break;
                    }
                case 3:
                    {
                        file_writer.WriteLine("flow_type = FT_Cleavage");
                        break;
                    }
                // Type 4 is written as FT_ION_INDEX, the same value as the default. ReadParams
                // maps that to 0 and tells type 4 apart only by the preproc_type and
                // frag_index_ion_type lines below, which set Flow_type_ back to 4.
                case 4:
                    {
                        file_writer.WriteLine("flow_type = FT_ION_INDEX");
                        file_writer.WriteLine("ion_index_mode = IIM_TURBO_PRESCORE");
                        file_writer.WriteLine("search_peptide_number = 10");
                        //mic of prescore
                        file_writer.WriteLine("mic_filter_threshold = 3");
                        file_writer.WriteLine("query_peaks_number = 300");
                        //for native cleavage
                        file_writer.WriteLine("preproc_type = PPT_XLINK_CLV3");
                        file_writer.WriteLine("frag_index_ion_type = FIIT_PEP");

                        // Written only for type 4, though ReadParams reads charge_min_xl whatever
                        // the flow type.
                        file_writer.WriteLine("charge_min_xl = " + flow_param.Min_charge_xl_);
                        break;
                    }
                default:
                    {
                        file_writer.WriteLine("flow_type = FT_ION_INDEX");
                        break;
                    }
            }

            // Num_thread_ is stored one below the processor count: a value of 3 writes
            // processor_num = 4, and ReadParams subtracts 1 again.
            file_writer.WriteLine("processor_num = " + (flow_param.Num_thread_ + 1));
            file_writer.WriteLine("result_output_path = " + flow_param.task_folder_path_);

            //search params
            file_writer.WriteLine(Constants.SEC_DB_);
            file_writer.WriteLine("db_name = " + search_param.GetStrDbName());
            file_writer.WriteLine("enzyme_name = " + search_param.GetStrEnzymeName());
            file_writer.WriteLine("max_miss_site = " + search_param.Missed_cleavages_);
            file_writer.WriteLine("min_pep_mass = " + search_param.Min_pep_mass_);
            file_writer.WriteLine("max_pep_mass = " + search_param.Max_pep_mass_);
            file_writer.WriteLine("min_pep_len = " + search_param.Min_pep_length_);
            file_writer.WriteLine("max_pep_len = " + search_param.Max_pep_length_);

            file_writer.WriteLine(Constants.SEC_MOD_);
            // Each list is written as a count line followed by exactly that many numbered lines.
            // ReadParams reads the count and then consumes that many following lines without
            // checking their keys, so nothing may be inserted between them.
            file_writer.WriteLine("fix_total = " + (search_param.Fix_mods_.Count));
            for (int i = 0; i < search_param.Fix_mods_.Count; i++)
            {
                file_writer.WriteLine("fix_mod" + (i + 1) + " = " + search_param.Fix_mods_[i]);
            }

            file_writer.WriteLine("var_total = " + (search_param.Var_mods_.Count));
            for (int i = 0; i < search_param.Var_mods_.Count; i++)
            {
                file_writer.WriteLine("var_mod" + (i + 1) + " = " + search_param.Var_mods_[i]);
            }

            file_writer.WriteLine(Constants.SEC_LINKER_);
            file_writer.WriteLine("linker_total = " + (flow_param.Selected_linkers_.Count));
            // Records whether SS_0 is among the selected linkers. complex_on is written only in
            // that case and left out otherwise.
            bool do_complex = false;
            for (int i = 0; i < flow_param.Selected_linkers_.Count; i++)
            {
                file_writer.WriteLine("linker" + (i + 1) + " = " + flow_param.Selected_linkers_[i]);
                if (flow_param.Selected_linkers_[i] == "SS_0")
                {
                    do_complex = true;
                }
            }
            //complex
            if (do_complex)
            {
                file_writer.WriteLine("complex_on = 1");
            }

            file_writer.WriteLine(Constants.SEC_IONS_);
            // Is_ppm_ is an int flag: 1 writes ppm and any other value writes Da. ReadParams maps
            // ppm back to 1 and anything else to 0.
            file_writer.WriteLine("fragment_tol = " + search_param.Fragment_tol_.Tol_value_);
            file_writer.WriteLine("fragment_tol_type = " + ((search_param.Fragment_tol_.Is_ppm_ == 1) ? "ppm" : "Da"));
            file_writer.WriteLine("peptide_tol = " + search_param.Precursor_search_tol_.Tol_value_);
            file_writer.WriteLine("peptide_tol_type = " + ((search_param.Precursor_search_tol_.Is_ppm_ == 1) ? "ppm" : "Da"));
            // The instrument pair follows the flow type. Type 3 uses CID-ETD for both passes, and
            // type 4 uses the coarse and fine HCD-MS-CLV models. Otherwise HCD-basic is the first
            // pass and the refined model is HCD-SS for 1, HCD-SUMO for 2 and HCD for the rest.
            if (flow_param.Flow_type_.Equals(3))
            {
                file_writer.WriteLine("simple_instrument = CID-ETD");
                file_writer.WriteLine("refined_instrument = CID-ETD");
            }
            else if (flow_param.Flow_type_.Equals(4))
            {
                file_writer.WriteLine("simple_instrument = HCD-MS-CLV-COARSE");
                file_writer.WriteLine("refined_instrument = HCD-MS-CLV-FINE");
            }
            else
            {
                file_writer.WriteLine("simple_instrument = HCD-basic");
                if (flow_param.Flow_type_.Equals(1))
                {
                    file_writer.WriteLine("refined_instrument = HCD-SS");
                }
                else if (flow_param.Flow_type_.Equals(2))
                {
                    file_writer.WriteLine("refined_instrument = HCD-SUMO");
                }
                else
                {
                    file_writer.WriteLine("refined_instrument = HCD");
                }
            }

            //filter params
            file_writer.WriteLine(Constants.SEC_FILTER_);
            file_writer.WriteLine("filter_tol = " + search_param.Precursor_filter_tol_.Tol_value_);
            file_writer.WriteLine("filter_tol_type = " + ((search_param.Precursor_filter_tol_.Is_ppm_ == 1) ? "ppm" : "Da"));
            // Fdr_ holds a percentage: 5 is written as FDR = 0.05, and ReadParams multiplies by
            // 100 to restore it.
            file_writer.WriteLine("FDR = " + ((filter_param.Fdr_ * 0.01).ToString()));

            if (flow_param.Flow_type_ == 4)
            {
                file_writer.WriteLine("FDR_factor = 1");
                file_writer.WriteLine("inter_precursor_alpha_min_seq_cov = 0.0");
                file_writer.WriteLine("inter_precursor_beta_min_seq_cov = 0.0");
            }

            // Fdr_level_ 0 to 4 maps to the five strategies, and any other value falls back to the
            // peptide level, the same as 2. ReadParams leaves Fdr_level_ unchanged for a name it
            // does not know.
            switch (filter_param.Fdr_level_)
            {
                case 0:
                    {
                        file_writer.WriteLine("FDR_estimate_strategy = EFT_SPECTRAL_LEVEL");
                        break;
                    }
                case 1:
                    {
                        file_writer.WriteLine("FDR_estimate_strategy = EFT_PRECURSOR_LEVEL");
                        break;
                    }
                case 2:
                    {
                        file_writer.WriteLine("FDR_estimate_strategy = EFT_PEPTIDE_LEVEL");
                        break;
                    }
                case 3:
                    {
                        file_writer.WriteLine("FDR_estimate_strategy = EFT_RESIDUE_LEVEL");
                        break;
                    }
                case 4:
                    {
                        file_writer.WriteLine("FDR_estimate_strategy = EFT_PPI_LEVEL");
                        break;
                    }
                default:
                    file_writer.WriteLine("FDR_estimate_strategy = EFT_PEPTIDE_LEVEL");
                    break;
            }
            // Fdr_methods_ 0 means separate intra and inter FDR, and any other value means
            // combined.
            file_writer.WriteLine("fdr_separate_or_global = " + ((filter_param.Fdr_methods_ == 0) ? "EFT_INTRA_INTER_SEPARATE_FDR" : "EFT_INTRA_INTER_COMBINE_FDR"));

            // Left out when 1 or less, so on reading, Min_matched_spec_num_ keeps whatever value
            // the object already held.
            if (filter_param.Min_matched_spec_num_ > 1)
            {
                file_writer.WriteLine("min_matched_spec_num = " + (filter_param.Min_matched_spec_num_));
            }

            file_writer.WriteLine("evalue = " + ((filter_param.Do_evalue_) ? "1" : "0"));

            file_writer.WriteLine(Constants.SEC_SPEC_);
            // Side effect on the shared FileList. The pQuant writers build report file names from
            // spec_title_, so they need this method to have run first on the same object.
            file_list.spec_title_ = "result_" + file_suffix_time;
            file_writer.WriteLine("spec_title = " + file_list.spec_title_);

            //get type
            string type = file_list.GetStrFormat();
            // D and RAW inputs are searched as converted PF2 files, and flow type 3 always uses
            // MGF whatever the input. A PF2 type is then written as spec_type pf.
            if (type.Equals(Constants.FAT_D_) || type.Equals(Constants.FAT_RAW_))
            {
                type = Constants.FAT_PF2_;
            }
            if (flow_param.Flow_type_.Equals(3))
            {
                type = Constants.FAT_MGF_;
            }

            file_writer.WriteLine("spec_type = " + ((type == Constants.FAT_PF2_) ? "pf" : type));
            file_writer.WriteLine("spec_num = " + (file_list.Data_file_list_.Count));

            // Format_ 0 to 3 pick the suffix of the converted file name. Paths for other formats
            // are written as given, so the suffix is not used for them.
            string instrument_suffix = flow_param.Flow_type_.Equals(3) ? "_CID-ETD" : "_HCDFT";
            switch (file_list.Format_)
            {
                case 0:
                case 1:
                    {
                        instrument_suffix = "_HCDFT";
                        break;
                    }
                case 2:
                    {
                        instrument_suffix = "_HCDAST";
                        break;
                    }
                case 3:
                    {
                        instrument_suffix = "_CIDTOF";
                        break;
                    }
                default:
                    break;
            }

            for (int i = 0; i < file_list.Data_file_list_.Count; ++i)
            {
                // Formats 0 to 3 point at the converted file beside the input: run.raw with suffix
                // _HCDFT becomes run_HCDFT followed by a dot and the type string. Formats above 3,
                // which ReadParams sets to 4 for mgf and 5 for pf, are written unchanged, so a
                // reloaded task keeps its paths.
                if (file_list.Format_ <= 3)
                {
                    file_writer.WriteLine("spec_path" + (i + 1) + " = "
                        + Path.ChangeExtension(file_list.Data_file_list_[i].full_path_, null) + instrument_suffix + "." + type);
                }
                else
                {

                    file_writer.WriteLine("spec_path" + (i + 1) + " = "
                        + file_list.Data_file_list_[i].full_path_);
                }
            }

            file_writer.WriteLine(Constants.SEC_QUANT_);
            // An N14/N15 search writes a fixed quant value, and otherwise the label setting comes
            // from QuantParam.
            if (quant_param.Search_n14n15_)
            {
                file_writer.WriteLine("quant = 1|None");
            }
            else
            {
                file_writer.WriteLine("quant = " + (quant_param.GetpLinkQuantStr()));
            }

            // Always written, so ReadParams can restore Search_n14n15_ in both states.
            file_writer.WriteLine("search_n14n15 = " + ((quant_param.Search_n14n15_) ? "1" : "0"));

            file_writer.Flush();
            file_writer.Close();
            file_stream.Close();
        }

        /// <summary>
        /// Builds the N14/N15 pQuant parameter file by copying a template line by line and
        /// replacing each line that contains one of the known keys. Lines with no known key pass
        /// through unchanged. Library paths are made absolute against the process's current
        /// directory.
        /// </summary>
        public static void WriteN14N15pQuantParams(string param_file_path, ref FileList file_list, ref FlowParam flow_param, ref FilterParam filter_param, ref QuantParam quant_param)
        {
            FileStream file_stream = null;
            try
            {
                file_stream = new FileStream(param_file_path, FileMode.Create);
                StreamWriter file_writer = new StreamWriter(file_stream);

                string local_root_path = Environment.CurrentDirectory + Constants.SLASH_;
                StreamReader file_reader = new StreamReader(Constants.PATH_QUANT_N14N15_PARAM_, System.Text.Encoding.Default);

                string line = "";

                while ((line = file_reader.ReadLine()) != null)
                {
                    // Checks run top to bottom and the first key found anywhere in the line wins,
                    // so a line mentioning two keys is replaced by the earlier one.
                    if (line.Contains("INI_PATH_ELEMENT"))
                    {
                        file_writer.WriteLine("INI_PATH_ELEMENT=" + local_root_path + Constants.PATH_ELEMENT_N14N15_);
                    }
                    else if (line.Contains("INI_PATH_AA"))
                    {
                        file_writer.WriteLine("INI_PATH_AA=" + local_root_path + Constants.PATH_AA_N14N15_);
                    }
                    else if (line.Contains("INI_PATH_MOD"))
                    {
                        file_writer.WriteLine("INI_PATH_MOD=" + local_root_path + Constants.PATH_MOD_);
                    }
                    else if (line.Contains("INI_PATH_GLYCO"))
                    {
                        file_writer.WriteLine("INI_PATH_GLYCO=" + local_root_path + Constants.PATH_GLYCO_);
                    }
                    else if (line.Contains("INI_PATH_LINKER"))
                    {
                        file_writer.WriteLine("INI_PATH_LINKER=" + local_root_path + Constants.PATH_XLINK_);
                    }
                    else if (line.Contains("PATH_MS1"))
                    {
                        // Uses only the directory of the first data file, and other files' folders
                        // are not written. An empty list throws ArgumentOutOfRangeException, which
                        // is not caught here.
                        file_writer.WriteLine("PATH_MS1=" + Path.GetDirectoryName(file_list.Data_file_list_[0].full_path_) + "\\");
                    }
                    else if (line.Contains("PATH_IDENTIFICATION_RESULT"))
                    {
                        // Depends on spec_title_ set by WritepLinkParams and points only at the
                        // cross-linked spectra CSV.
                        string report_file = flow_param.GetReportFolderPath() + file_list.spec_title_ + ".filtered_cross-linked_spectra.csv";
                        file_writer.WriteLine("PATH_IDENTIFICATION_RESULT=" + report_file);
                    }
                    else if (line.Contains("THRESHOLD_FDR"))
                    {
                        // Same percentage-to-fraction conversion as the search file: Fdr_ 5 gives
                        // 0.05.
                        file_writer.WriteLine("THRESHOLD_FDR=" + (filter_param.Fdr_ * 0.01).ToString());
                    }
                    else if (line.Contains("PATH_EXPORT"))
                    {
                        file_writer.WriteLine("PATH_EXPORT=" + flow_param.task_folder_path_ + "pQuant\\");
                    }
                    else
                    {
                        file_writer.WriteLine(line);
                    }
                }
                file_reader.Close();

                file_writer.Flush();
                file_writer.Close();
                file_stream.Close();
            }
            catch (IOException e)
            {
                // The stream is null when the FileStream constructor itself threw, hence the
                // null-conditional close.
                file_stream?.Close();
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_QUANT_FILE_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes the label-based pQuant parameter file from its template, or hands off to
        /// WriteN14N15pQuantParams when N14/N15 search is on. Replaced values keep the template's
        /// trailing ';' terminator, and list values separate items with '|'.
        /// </summary>
        public static void WritepQuantParams(string param_file_path, ref FileList file_list, ref FlowParam flow_param, ref FilterParam filter_param, ref QuantParam quant_param)
        {
            FileStream file_stream = null;
            try
            {
                // The early return inside try leaves error handling to the N14/N15 writer, which
                // catches its own IOExceptions.
                if (quant_param.Search_n14n15_ == true)
                {
                    WriteN14N15pQuantParams(param_file_path, ref file_list, ref flow_param, ref filter_param, ref quant_param);
                    return;
                }

                file_stream = new FileStream(param_file_path, FileMode.Create);
                StreamWriter file_writer = new StreamWriter(file_stream);

                string local_root_path = Environment.CurrentDirectory + Constants.SLASH_;
                StreamReader file_reader = new StreamReader(Constants.PATH_QUANT_PARAM_, System.Text.Encoding.Default);

                string line = "";

                while ((line = file_reader.ReadLine()) != null)
                {
                    if (line.Contains("PATH_INI_ELEMENT"))
                    {
                        file_writer.WriteLine("PATH_INI_ELEMENT=" + local_root_path + Constants.PATH_ELEMENT_ + ";");
                    }
                    else if (line.Contains("PATH_INI_MODIFICATION"))
                    {
                        file_writer.WriteLine("PATH_INI_MODIFICATION=" + local_root_path + Constants.PATH_MOD_ + ";");
                    }
                    else if (line.Contains("PATH_INI_RESIDUE"))
                    {
                        file_writer.WriteLine("PATH_INI_RESIDUE=" + local_root_path + Constants.PATH_AA_ + ";");
                    }
                    else if (line.Contains("PATH_INI_GLYCO"))
                    {
                        file_writer.WriteLine("PATH_INI_GLYCO=" + local_root_path + Constants.PATH_GLYCO_ + ";");
                    }
                    else if (line.Contains("PATH_INI_LINKER"))
                    {
                        file_writer.WriteLine("PATH_INI_LINKER=" + local_root_path + Constants.PATH_XLINK_ + ";");
                    }
                    else if (line.Contains("PATH_MS1"))
                    {
                        // Lists the .pf1 file beside each data file, each followed by '|'. Files
                        // a.raw and b.raw give a.pf1|b.pf1| followed by '; ', and an empty file
                        // list writes only '; '.
                        string new_spec_paths = "";
                        for (int i = 0; i < file_list.Data_file_list_.Count; ++i)
                        {
                            new_spec_paths += (Path.ChangeExtension(file_list.Data_file_list_[i].full_path_, ".pf1") + "|");
                        }
                        file_writer.WriteLine("PATH_MS1=" + new_spec_paths + "; ");
                    }
                    else if (line.Contains("EXTENSION_TEXT_MS1"))
                    {
                        file_writer.WriteLine("EXTENSION_TEXT_MS1=pf1;");
                    }
                    else if (line.Contains("PATH_IDENTIFICATION_FILE"))
                    {
                        // Lists the regular, cross-linked, loop-linked and mono-linked result
                        // CSVs, all named from spec_title_. Flow type 1 leaves the mono-linked
                        // file out.
                        string report_file = flow_param.GetReportFolderPath() + file_list.spec_title_;
                        string identification_file = report_file + ".filtered_regular_spectra.csv|" + report_file + ".filtered_cross-linked_spectra.csv|" + report_file + ".filtered_loop-linked_spectra.csv|" + report_file + ".filtered_mono-linked_spectra.csv|;";
                        if (flow_param.Flow_type_ == 1)
                        {
                            identification_file = report_file + ".filtered_regular_spectra.csv|" + report_file + ".filtered_cross-linked_spectra.csv|" + report_file + ".filtered_loop-linked_spectra.csv|;";
                        }
                        file_writer.WriteLine("PATH_IDENTIFICATION_FILE=" + identification_file);
                    }
                    else if (line.Contains("TYPE_IDENTIFICATION_FILE"))
                    {
                        file_writer.WriteLine("TYPE_IDENTIFICATION_FILE=5;");
                    }
                    else if (line.Contains("THRESHOLD_FDR"))
                    {
                        file_writer.WriteLine("THRESHOLD_FDR=" + (filter_param.Fdr_ * 0.01) + ";");
                    }
                    else if (line.Contains("LL_INFO_LABEL"))
                    {
                        // The label string comes from QuantParam in pQuant's form, separate from
                        // the one written into the search file.
                        file_writer.WriteLine("LL_INFO_LABEL=" + (quant_param.GetpQuantQuantStr()) + ";");
                    }
                    else if (line.Contains("DIR_EXPORT"))
                    {
                        file_writer.WriteLine("DIR_EXPORT=" + flow_param.task_folder_path_ + "pQuant;");
                    }
                    else if (line.Contains("FLAG_CREATE_NEW_FOLDER"))
                    {
                        file_writer.WriteLine("FLAG_CREATE_NEW_FOLDER=0;");
                    }
                    else
                    {
                        file_writer.WriteLine(line);
                    }
                }

                file_reader.Close();

                file_writer.Flush();
                file_writer.Close();
                file_stream.Close();
            }
            catch (IOException e)
            {
                file_stream?.Close();
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_QUANT_FILE_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns the trimmed text after the first '='. For a line with no '=', IndexOf gives -1,
        /// so the whole trimmed line comes back. A null line throws.
        /// </summary>
        public static string GetParamValue(ref string line)
        {
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Returns the trimmed text before the first '=', or an empty string for null, empty or
        /// '='-free lines, so callers can call Equals on the result without a null check.
        /// </summary>
        public static string GetParamKey(ref string line)
        {
            if (string.IsNullOrEmpty(line) || !line.Contains('='))
            {
                return string.Empty;
            }

            return line.Substring(0, line.IndexOf('=')).Trim();
        }

        /// <summary>
        /// Parses a parameter file written by WritepLinkParams back into the objects, mostly by
        /// testing whether a line contains a key name rather than comparing exact keys. Test order
        /// therefore matters: a key that contains a shorter one must be checked first. List fields
        /// are appended to and chosen items removed from the All_ lists, so repeated reads into the
        /// same objects accumulate entries.
        /// </summary>
        public static void ReadParams(string param_file_path, ref FileList file_list, ref pParseParam pparse_param, ref FlowParam flow_param, ref SearchParam search_param, ref FilterParam filter_param, ref QuantParam quant_param)
        {
            // Nothing here is caught, so a missing file or a malformed number propagates to the
            // caller.
            StreamReader file_reader = new StreamReader(param_file_path, System.Text.Encoding.Default);

            string line = null;
            string value;

            while ((line = file_reader.ReadLine()) != null)
            {
                value = ConfigHelper.GetParamValue(ref line);

                // Tested with an exact key in its own if, outside the else-if chain below, so it
                // is checked on every line.
                if (ConfigHelper.GetParamKey(ref line).Equals("flow_start_step"))
                {
                    if (value.Equals("FST_REPORT"))
                    {
                        flow_param.Start_from_report_ = true;
                    }
                }

                // FT_SUMO gives 2, FT_Cleavage 3 and FT_SteppedCleavage_PEP_INDEX 4. Any other
                // value, including the FT_ION_INDEX written for types 0 and 4, gives 0. A type 4
                // file is then restored by the preproc_type or frag_index_ion_type line that
                // follows.
                if (line.Contains("flow_type"))
                {
                    if (value.Equals("FT_SUMO"))
                    {
                        flow_param.Flow_type_ = 2;
                    }
                    else if (value.Equals("FT_Cleavage"))
                    {
                        flow_param.Flow_type_ = 3;
                    }
                    else if (value.Equals("FT_SteppedCleavage_PEP_INDEX"))
                    {
                        flow_param.Flow_type_ = 4;
                    }
                    else
                    {
                        flow_param.Flow_type_ = 0;
                    }
                }
                else if (line.Contains("preproc_type"))
                {
                    if (value.Equals("PPT_XLINK_CLV"))
                    {
                        flow_param.Flow_type_ = 4;
                    }
                    if (value.Equals("PPT_XLINK_CLV3"))
                    {
                        flow_param.Flow_type_ = 4;
                    }
                }
                else if (line.Contains("frag_index_ion_type"))
                {
                    if (value.Equals("FIIT_PEP"))
                    {
                        flow_param.Flow_type_ = 4;
                    }
                }

                //about search
                else if (line.Contains("search_linear"))
                {
                    if (value.Equals("0"))
                    {
                        flow_param.Search_linear_peps_ = false;
                    }
                    else
                    {
                        flow_param.Search_linear_peps_ = true;
                    }
                }
                else if (line.Contains("min_matched_sumo_ions"))
                {
                    flow_param.Matched_sumo_ions_ = Convert.ToInt32(value);
                }
                else if (line.Contains("processor_num"))
                {
                    // Reverses the processor_num = Num_thread_ + 1 conversion done on write.
                    flow_param.Num_thread_ = Convert.ToInt32(value) - 1;
                }
                else if (line.Contains("db_name"))
                {
                    // Turning the database and enzyme names into indexes is left to SearchParam.
                    search_param.SetDdIndex(ref value);
                }
                else if (line.Contains("enzyme_name"))
                {
                    search_param.SetEnzymeIndex(ref value);
                }
                else if (line.Contains("max_miss_site"))
                {
                    search_param.Missed_cleavages_ = Convert.ToInt32(value);
                }
                else if (line.Contains("charge_min_xl"))
                {
                    flow_param.Min_charge_xl_ = Convert.ToInt32(value);
                }
                else if (line.Contains("min_pep_mass"))
                {
                    search_param.Min_pep_mass_ = Convert.ToDouble(value);
                }
                else if (line.Contains("max_pep_mass"))
                {
                    search_param.Max_pep_mass_ = Convert.ToDouble(value);
                }
                else if (line.Contains("min_pep_len"))
                {
                    search_param.Min_pep_length_ = Convert.ToInt32(value);
                }
                else if (line.Contains("max_pep_len"))
                {
                    search_param.Max_pep_length_ = Convert.ToInt32(value);
                }
                else if (line.Contains("fix_total"))
                {
                    int num_mods = Convert.ToInt32(value);
                    // Consumes exactly num_mods following lines, moving each value from All_mods_
                    // to Fix_mods_. A file that ends early makes ReadLine return null, and
                    // GetParamValue then throws.
                    for (int i = 1; i <= num_mods; ++i)
                    {
                        line = file_reader.ReadLine();
                        value = ConfigHelper.GetParamValue(ref line);
                        search_param.Fix_mods_.Add(value);
                        search_param.All_mods_.Remove(value);
                    }
                }
                else if (line.Contains("var_total"))
                {
                    int num_mods = Convert.ToInt32(value);
                    for (int i = 1; i <= num_mods; ++i)
                    {
                        line = file_reader.ReadLine();
                        value = ConfigHelper.GetParamValue(ref line);
                        search_param.Var_mods_.Add(value);
                        search_param.All_mods_.Remove(value);
                    }
                }
                else if (line.Contains("linker_total"))
                {
                    int num_linkers = Convert.ToInt32(value);
                    for (int i = 1; i <= num_linkers; ++i)
                    {
                        line = file_reader.ReadLine();
                        value = ConfigHelper.GetParamValue(ref line);

                        // SS or SS_0 forces Flow_type_ to 1 before the removal below, so those
                        // names leave the SS list. Other linkers leave the list for the flow type
                        // read earlier, since the flow section precedes the linker section.
                        if (value.Equals("SS") || value.Equals("SS_0"))
                        {
                            flow_param.Flow_type_ = 1;
                        }

                        flow_param.Selected_linkers_.Add(value);
                        switch (flow_param.Flow_type_)
                        {
                            case 0:
                                flow_param.All_conventional_linkers_.Remove(value);
                                break;
                            case 1:
                                flow_param.All_ss_linkers_.Remove(value);
                                break;
                            case 3:
                            case 4:
                                flow_param.All_cleavable_linkers_.Remove(value);
                                break;
                            case 2:
                                flow_param.All_sumo_linkers_.Remove(value);
                                break;
                            default:
                                break;
                        }
                    }
                }
                else if (line.Contains("fragment_tol_type"))
                {
                    if (value.Equals("ppm"))
                    {
                        search_param.Fragment_tol_.Is_ppm_ = 1;
                    }
                    else
                    {
                        search_param.Fragment_tol_.Is_ppm_ = 0;
                    }
                }
                else if (line.Contains("fragment_tol"))
                {
                    search_param.Fragment_tol_.Tol_value_ = Convert.ToDouble(value);
                }
                else if (line.Contains("peptide_tol_type"))
                {
                    if (value.Equals("ppm"))
                    {
                        search_param.Precursor_search_tol_.Is_ppm_ = 1;
                    }
                    else
                    {
                        search_param.Precursor_search_tol_.Is_ppm_ = 0;
                    }
                }
                else if (line.Contains("peptide_tol"))
                {
                    search_param.Precursor_search_tol_.Tol_value_ = Convert.ToDouble(value);
                }
                else if (line.Contains("filter_tol_type"))
                {
                    if (value.Equals("ppm"))
                    {
                        search_param.Precursor_filter_tol_.Is_ppm_ = 1;
                    }
                    else
                    {
                        search_param.Precursor_filter_tol_.Is_ppm_ = 0;
                    }
                }
                else if (line.Contains("filter_tol"))
                {
                    search_param.Precursor_filter_tol_.Tol_value_ = Convert.ToDouble(value);
                }

                //about filter
                else if (ConfigHelper.GetParamKey(ref line).Equals("FDR"))
                {
                    if (!line.Contains("fdr_separate_or_global") && !line.Contains("FDR_estimate_strategy")
                        && !line.Contains("FDR_factor"))
                    {
                        filter_param.Fdr_ = Convert.ToDouble(value) * 100;
                    }
                }
                else if (line.Contains("fdr_separate_or_global"))
                {
                    // Any value other than the separate-FDR name maps to 1, combined.
                    filter_param.Fdr_methods_ = (value == "EFT_INTRA_INTER_SEPARATE_FDR") ? 0 : 1;
                }
                else if (line.Contains("FDR_estimate_strategy"))
                {
                    if (value == "EFT_SPECTRAL_LEVEL")
                    {
                        filter_param.Fdr_level_ = 0;
                    }
                    else if (value == "EFT_PRECURSOR_LEVEL")
                    {
                        filter_param.Fdr_level_ = 1;
                    }
                    else if (value == "EFT_PEPTIDE_LEVEL")
                    {
                        filter_param.Fdr_level_ = 2;
                    }
                    else if (value == "EFT_RESIDUE_LEVEL")
                    {
                        filter_param.Fdr_level_ = 3;
                    }
                    else if (value == "EFT_PPI_LEVEL")
                    {
                        filter_param.Fdr_level_ = 4;
                    }
                }
                else if (line.Contains("min_matched_spec_num"))
                {
                    // Must stay ahead of the spec_num test, since min_matched_spec_num contains
                    // spec_num.
                    filter_param.Min_matched_spec_num_ = Convert.ToInt32(value);
                }
                else if (line.Contains("evalue"))
                {
                    // Any value other than 0 turns e-value filtering on.
                    if (value.Equals("0"))
                    {
                        filter_param.Do_evalue_ = false;
                    }
                    else
                    {
                        filter_param.Do_evalue_ = true;
                    }
                }

                //about spec
                else if (line.Contains("spec_type"))
                {
                    // Only mgf and pf are recognised, in any case, setting Format_ to 4 or 5 so
                    // WritepLinkParams later writes the listed paths unchanged. Any other
                    // spec_type value leaves Format_ as it was.
                    value = value.ToLower();
                    if (value.Equals("mgf"))
                    {
                        file_list.Format_ = 4;
                    }
                    else if (value.Equals("pf"))
                    {
                        file_list.Format_ = 5;
                    }
                }
                else if (line.Contains("spec_num"))
                {
                    // Reads the following spec_num lines as data files, appending to
                    // Data_file_list_. spec_title has no branch, so spec_title_ is not restored
                    // here, and WritepLinkParams rebuilds it from the file's date instead.
                    int spec_num = Convert.ToInt32(value);
                    for (int i = 1; i <= spec_num; ++i)
                    {
                        line = file_reader.ReadLine();
                        value = ConfigHelper.GetParamValue(ref line);
                        file_list.Data_file_list_.Add(new OneFile(value));
                    }
                }

                //about quant
                else if (line.Contains("search_n14n15"))
                {
                    // Only search_n14n15 is read from the quant section, and the quant line itself
                    // is not parsed.
                    if (value.Equals("0"))
                    {
                        quant_param.Search_n14n15_ = false;
                    }
                    else
                    {
                        quant_param.Search_n14n15_ = true;
                    }
                }
            }
            file_reader.Close();
        }

        /// <summary>
        /// Rebuilds the recent-task list from the recent file, one path per line, keeping only
        /// paths that still exist on disk. The list is emptied first.
        /// </summary>
        public static void LoadRecentTasks(ref ObservableCollection<OneFile> all_recent_tasks)
        {
            all_recent_tasks.Clear();

            try
            {
                StreamReader file_reader = new StreamReader(Constants.PATH_RECENT_);
                string line;

                while ((line = file_reader.ReadLine()) != null)
                {
                    if (File.Exists(line))
                    {
                        all_recent_tasks.Add(new OneFile(line));
                    }
                }

                file_reader.Close();
            }
            catch (IOException e)
            {
                Console.Write(e.Message);
                MessageBox.Show(Constants.MSG_RECENT_ERROR_, Constants.PLINK_NAME_, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rewrites the recent file from the list in order, skipping paths that no longer exist.
        /// Unlike the loaders, failures here are not caught.
        /// </summary>
        public static void WriteRecentTasks(ref ObservableCollection<OneFile> all_recent_tasks)
        {
            FileStream file_stream = new FileStream(Constants.PATH_RECENT_, FileMode.Create);
            StreamWriter file_writer = new StreamWriter(file_stream);

            // Counts paths written so far. Skipped entries do not count, and once the count
            // reaches INT_MAX_NUM_RECENTS_, later entries are dropped even if they exist.
            int num_exits = 0;
            for (int i = 0; i < all_recent_tasks.Count && num_exits < Constants.INT_MAX_NUM_RECENTS_; ++i)
            {
                if (File.Exists(all_recent_tasks[i].full_path_))
                {
                    file_writer.WriteLine(all_recent_tasks[i].full_path_);
                    num_exits++;
                }
            }

            file_writer.Flush();
            file_writer.Close();
            file_stream.Close();
        }
    }
}
