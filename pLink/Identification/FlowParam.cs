/*
 * Holds the workflow settings of one identification task: where its files live, which flow and
 * cross-linkers are chosen, and how many processors to use. The constructor counts logical
 * processors into a list of choices "1".."n", picks about half of them as the default and loads
 * the linker lists through ConfigHelper. ResetLinkers can reload those lists later. The path
 * helpers derive every task file from task_folder_path_ and task_name_, GetAttributes renders the
 * settings as summary rows, and DeepClone gives an independent copy for editing. Scalar setters
 * raise PropertyChanged only on a real change, while list properties are replaced silently.
 */
using pLink.SDK;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Attribute = pLink.SDK.Attribute;

namespace pLink.Identification
{
    [Serializable]
    class FlowParam : INotifyPropertyChanged
    {
        // task
        public string task_name_ = "pLink_task_" + DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss");
        /// <summary>
        /// Ends with the separator, which every path helper relies on because they concatenate
        /// names straight onto it.
        /// </summary>
        public string task_folder_path_ = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + Constants.SLASH_ + "pLink" + Constants.SLASH_;
        private bool start_from_report_ = false;

        // flow
        private int flow_type_ = 4;
        /// <summary>
        /// Default 1 shows as Multi-process in GetStrMultiType.
        /// </summary>
        private int multi_type_ = 1;
        /// <summary>
        /// The field: target marks the generated delegate field as not serialized, so subscribers
        /// are not written out with the settings.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Holds the choices "1" up to the processor count; Num_thread_ is an index into this list,
        /// not a count.
        /// </summary>
        private ObservableCollection<string> all_threads_ = new ObservableCollection<string>();
        /// <summary>
        /// LoadDefaultValue overwrites this in the constructor, so the initial 3 never survives
        /// construction.
        /// </summary>
        private int num_thread_ = 3;
        private int min_charge_xl_ = 3;
        private bool search_linear_peps_ = false;
        private int matched_sumo_ions_ = 3;

        /// <summary>
        /// Field initializers have already created every list by the time this body runs, which
        /// LoadDefaultValue and ResetLinkers depend on.
        /// </summary>
        public FlowParam()
        {
            LoadDefaultValue();
        }

        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        private void LoadDefaultValue()
        {
            // The list must be filled first because the default index comes from its size. With 8
            // processors, Max(1, 8 / 2) - 1 = 3, the entry "4", which is half the processors. With
            // 1 processor, Max(1, 0) - 1 = 0, the entry "1".
            GetAllThreads();
            num_thread_ = Math.Max(1, all_threads_.Count / 2) - 1;
            ResetLinkers();
        }

        /// <summary>
        /// Drops the selection and reloads every linker list from configuration. The lists are
        /// passed by reference, so the loaders may fill them or swap in new instances; read them
        /// through the properties afterwards.
        /// </summary>
        public void ResetLinkers()
        {
            selected_linkers_.Clear();
            Selected_linkers_.Clear();

            All_conventional_linkers_.Clear();
            All_ss_linkers_.Clear();
            All_cleavable_linkers_.Clear();
            ConfigHelper.LoadXLinkers(ref all_conventional_linkers_, ref all_ss_linkers_, ref all_cleavable_linkers_);

            All_sumo_linkers_.Clear();
            ConfigHelper.LoadSUMOLinkers(ref all_sumo_linkers_);
        }

        /// <summary>
        /// Sums NumberOfLogicalProcessors over the Win32_Processor rows returned by WMI, one row
        /// per processor package, so two 8-thread packages give 16. Any exception falls back to
        /// Environment.ProcessorCount, and if WMI returns no rows the result is 0.
        /// </summary>
        private int GetTotalCpuNum()
        {
            try
            {
                int num = 0;
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT NumberOfLogicalProcessors FROM Win32_Processor"))
                {
                    foreach (var item in searcher.Get())
                    {
                        var val = item["NumberOfLogicalProcessors"];
                        if (val != null)
                            num += Convert.ToInt32(val);
                    }
                }
                return num;
            }
            catch
            {
                return Environment.ProcessorCount;
            }
        }

        /// <summary>
        /// Adds the strings "1" to the count in order; a count of 0 leaves the list empty.
        /// </summary>
        private void GetAllThreads()
        {
            int count = GetTotalCpuNum();
            for (int i = 1; i <= count; i++)
                all_threads_.Add(i.ToString());
        }

        /// <summary>
        /// Adds no separator of its own and relies on the trailing separator of the folder path.
        /// </summary>
        public string GetpLinkParamFilePath()
        {
            return task_folder_path_ + task_name_ + ".plink";
        }

        // include ss
        public string GetpLinkParamFilePathIncludeSS()
        {
            // Only a disulfide-bond flow (code 1) with SS selected uses the variant. In that case
            // task.plink becomes task_basic_ss.plink in the same folder, because ChangeExtension
            // with null strips the extension before the suffix is added.
            var file = GetpLinkParamFilePath();
            var basic_ss = System.IO.Path.ChangeExtension(file, null) + "_basic_ss" + System.IO.Path.GetExtension(file);
            if(Flow_type_ == 1 && Selected_linkers_.Contains("SS"))
            {
                return basic_ss;
            }
            else
            {
                return file;
            }
        }

        /// <summary>
        /// The quantification parameter file, general.html and the reports folder all sit directly
        /// inside the task folder.
        /// </summary>
        public string GetpQuantParamFilePath()
        {
            return task_folder_path_ + Constants.PATH_QUANT_PARAM_;
        }

        public string GetGeneralFilePath()
        {
            return task_folder_path_ + "general.html";
        }

        public string GetReportFolderPath()
        {
            return task_folder_path_ + "reports" + Constants.SLASH_;
        }

        /// <summary>
        /// Codes outside 0 to 4 render as the error text. The code also decides which rows
        /// GetAttributes adds and which path GetpLinkParamFilePathIncludeSS returns.
        /// </summary>
        public int Flow_type_
        {
            get
            {
                return flow_type_;
            }
            set
            {
                if (value != this.flow_type_)
                {
                    this.flow_type_ = value;
                    NotifyPropertyChanged("Flow_type_");
                }
            }
        }

        private string GetStrFlowType()
        {
            switch (flow_type_)
            {
                case 0:
                    return "Conventional Crosslinking (HCD)";
                case 1:
                    return "Disulfide Bond (HCD-SS)";
                case 2:
                    return "SUMO (HCD)";
                case 3:
                    return "MS-Cleavable (CID-ETD)";
                case 4:
                    return "MS-Cleavable (HCD)";
                default:
                    return Constants.VALUE_ERROR_;
            }
        }

        public int Multi_type_
        {
            get
            {
                return multi_type_;
            }
            set
            {
                if (value != this.multi_type_)
                {
                    this.multi_type_ = value;
                    NotifyPropertyChanged("Multi_type_");
                }
            }
        }

        private string GetStrMultiType()
        {
            switch (multi_type_)
            {
                case 0:
                    return "Multi-thread";
                case 1:
                    return "Multi-process";
                default:
                    return Constants.VALUE_ERROR_;
            }
        }
        /// <summary>
        /// The list properties hand out the live collection and their setters replace it without
        /// notification. Bindings therefore see later Add and Remove calls only while they hold the
        /// current instance.
        /// </summary>
        public ObservableCollection<string> All_threads_
        {
            get
            {
                return all_threads_;
            }

            set
            {
                all_threads_ = value;
            }
        }

        /// <summary>
        /// Zero-based index into All_threads_, where 0 means one processor; this is why
        /// GetAttributes reports num_thread_ + 1.
        /// </summary>
        public int Num_thread_
        {
            get
            {
                return num_thread_;
            }
            set
            {
                if(value != this.num_thread_)
                {
                    this.num_thread_ = value;
                    NotifyPropertyChanged("Num_thread_");
                }
            }
        }

        /// <summary>
        /// Appears in the summary, as "≥ value", only for flow 4.
        /// </summary>
        public int Min_charge_xl_
        {
            get
            {
                return min_charge_xl_;
            }

            set
            {
                if(value != min_charge_xl_)
                {
                    min_charge_xl_ = value;
                    NotifyPropertyChanged("Min_charge_xl_");
                }
               
            }
        }

        public bool Start_from_report_
        {
            get
            {
                return start_from_report_;
            }
            set
            {
                if(value != this.start_from_report_)
                {
                    this.start_from_report_ = value;
                    NotifyPropertyChanged("Start_from_report_");
                }
            }
        }

        public bool Search_linear_peps_
        {
            get
            {
                return search_linear_peps_;
            }
            set
            {
                if(value != this.search_linear_peps_) {
                    this.search_linear_peps_ = value;
                    NotifyPropertyChanged("Search_linear_peps_");
                }
            }
        }

        /// <summary>
        /// Appears in the summary, together with Search_linear_peps_, only when the flow is SUMO
        /// (code 2).
        /// </summary>
        public int Matched_sumo_ions_
        {
            get
            {
                return matched_sumo_ions_;
            }

            set
            {
                if(value != matched_sumo_ions_)
                {
                    matched_sumo_ions_ = value;
                    NotifyPropertyChanged("Matched_sumo_ions_");
                }
                
            }
        }

        private ObservableCollection<string> all_conventional_linkers_ = new ObservableCollection<string>();
        public ObservableCollection<string> All_conventional_linkers_
        {
            get
            {
                return all_conventional_linkers_;
            }

            set
            {
                all_conventional_linkers_ = value;
            }
        }

        private ObservableCollection<string> all_cleavable_linkers_ = new ObservableCollection<string>();
        public ObservableCollection<string> All_cleavable_linkers_
        {
            get
            {
                return all_cleavable_linkers_;
            }

            set
            {
                all_cleavable_linkers_ = value;
            }
        }

        private ObservableCollection<string> all_ss_linkers_ = new ObservableCollection<string>();
        public ObservableCollection<string> All_ss_linkers_
        {
            get
            {
                return all_ss_linkers_;
            }

            set
            {
                all_ss_linkers_ = value;
            }
        }

        private ObservableCollection<string> all_sumo_linkers_ = new ObservableCollection<string>();
        public ObservableCollection<string> All_sumo_linkers_
        {
            get
            {
                return all_sumo_linkers_;
            }

            set
            {
                all_sumo_linkers_ = value;
            }
        }


        /// <summary>
        /// Linker names chosen for the task. GetpLinkParamFilePathIncludeSS looks in it for SS, and
        /// GetAttributes lists it one name per line.
        /// </summary>
        private ObservableCollection<string> selected_linkers_ = new ObservableCollection<string>();
        public ObservableCollection<string> Selected_linkers_
        {
            get
            {
                return selected_linkers_;
            }

            set
            {
                selected_linkers_ = value;
            }
        }

        /// <summary>
        /// Rows depend on the flow: the SUMO rows appear for flow 2 only and the charge row for
        /// flow 4 only.
        /// </summary>
        public ObservableCollection<Attribute> GetAttributes()
        {
            ObservableCollection<Attribute> flow_attrs = new ObservableCollection<Attribute>();
            flow_attrs.Add(new Attribute("Flow Type", GetStrFlowType()));
            if(flow_type_ == 2)
            {
                flow_attrs.Add(new Attribute("Search Linear Peptides", search_linear_peps_));
                flow_attrs.Add(new Attribute("#Matched SUMO-b1+ Ions", "≥ " + matched_sumo_ions_.ToString()));
            }
           
            flow_attrs.Add(new Attribute("CPU Number", num_thread_ + 1)); // 0(num_thread_) represent 1 cpu
            flow_attrs.Add(new Attribute("Mutli Type", GetStrMultiType()));
            // Joins linkers with newlines, so A and B give "A\nB"; an empty selection shows the
            // error text instead.
            string selected_linkers_str = "";
            if (selected_linkers_.Count > 0)
                selected_linkers_str += selected_linkers_[0];
            else
                selected_linkers_str = Constants.VALUE_ERROR_;
            for (int i = 1; i < selected_linkers_.Count; i++)
            {
                selected_linkers_str += "\n";
                selected_linkers_str += selected_linkers_[i];
            }
            flow_attrs.Add(new Attribute("Cross-Linker(s)", selected_linkers_str));
            if(flow_type_ == 4)
            {
                flow_attrs.Add(new Attribute("Cross-linked Peptide Charge", "≥ " + min_charge_xl_.ToString()));
            }
            return flow_attrs;
        }

        private static ObservableCollection<string> CopyList(ObservableCollection<string> source)
        {
            return source == null ? null : new ObservableCollection<string>(source);
        }

        /// <summary>
        /// MemberwiseClone shares every reference, so each list is copied to let the clone be
        /// edited without changing this instance. The event is cleared so the original's
        /// subscribers do not hear the clone's changes. Strings and value fields need no copy.
        /// </summary>
        public FlowParam DeepClone()
        {
            FlowParam clone = (FlowParam)this.MemberwiseClone();
            clone.PropertyChanged = null;
            clone.all_threads_ = CopyList(all_threads_);
            clone.all_conventional_linkers_ = CopyList(all_conventional_linkers_);
            clone.all_cleavable_linkers_ = CopyList(all_cleavable_linkers_);
            clone.all_ss_linkers_ = CopyList(all_ss_linkers_);
            clone.all_sumo_linkers_ = CopyList(all_sumo_linkers_);
            clone.selected_linkers_ = CopyList(selected_linkers_);
            return clone;
        }
    }
}
