/*
 * The main window of one task: it checks the expiry date and the licence at start, holds the
 * task's parameter objects and the recent-task list, and joins them to the dialogs (new task,
 * about, licence) and to ConfigHelper, which reads and writes the task's parameter files.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using pLink.Identification;
using pLink.MSData;
using pLink.Quantitation;
using pLink.SDK;

namespace pLink
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private FileList file_list_;
        private pParseParam pparse_param_;
        private FlowParam flow_param_;
        private SearchParam search_param_;
        private FilterParam filter_param_;
        private QuantParam quant_param_;
        private RecentList recent_list_;

        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += (sender, e) => Start();
        }

        /// <summary>
        /// Runs once the window is shown, so that it can close itself when a check fails.
        /// </summary>
        private void Start()
        {
            // The || short-circuits, so the licence is checked only when the date check passes,
            // and an expired copy never opens the licence dialog.
            if (!CheckDate() || !CheckLicense())
            {
                // Closing here leaves recent_list_ null and the parameter fields unset, which is
                // why Window_Closing tests recent_list_ before writing it.
                this.Close();
                return;
            }

            // The parameter objects must exist before BindParams reads them, and recent_list_ is
            // built here rather than in the constructor so that a failed check never loads it.
            NewParams();
            recent_list_ = new RecentList();
            // The list box gets this collection instance directly, and RecentList.Add inserts into
            // the same instance, so new entries appear without rebinding.
            recent_list.ItemsSource = recent_list_.All_recent_tasks_;
            BindParams();
        }

        private bool CheckDate()
        {
            // The comparison is strict and uses the local clock, so the program still runs at the
            // exact expiry moment.
            if (DateTime.Now > Constants.EXPIRED_TIME_)
            {
                System.Windows.Forms.MessageBox.Show(Constants.MSG_DATE_EXPIRED_, Constants.PLINK_NAME_, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A missing licence, or one that is not this machine's secret code, opens the licence
        /// dialog in place of the main window.
        /// </summary>
        private bool CheckLicense()
        {
            AuthorityControl.LicenseManager license_manager = new AuthorityControl.LicenseManager();
            string got_license = license_manager.LoadLicense();
            if (got_license == Constants.MSG_NO_LICENSE_ || got_license != license_manager.GetSecretCode())
            {
                LicenseDialog license_dialog = new LicenseDialog();
                // Show is not modal, so the licence dialog stays open while Start goes on to close
                // the main window.
                license_dialog.Show();
                return false;
            }
            return true;
        }

        private void NewParams()
        {
            // Each call drops the previous objects, and the panels keep showing the old ones until
            // BindParams assigns the new objects as DataContext.
            file_list_ = new FileList();
            pparse_param_ = new pParseParam();
            flow_param_ = new FlowParam();
            search_param_ = new SearchParam();
            filter_param_ = new FilterParam();
            quant_param_ = new QuantParam();
        }

        private void BindParams()
        {
            data_panel.DataContext = file_list_;
            // A new flow object brings its own flow type and linkers: the binding's change of the
            // flow box is not the user's, so it must not reset them.
            flow_type.SelectionChanged -= Flow_Type_Changed;
            flow_panel.DataContext = flow_param_;
            flow_type.SelectionChanged += Flow_Type_Changed;
            search_panel.DataContext = search_param_;
            filter_panel.DataContext = filter_param_;
            quant_panel.DataContext = quant_param_;
            // All three boxes list the same keys of hash_labels_; FirstOrDefault gives null when a
            // label list is empty, which leaves that box unselected.
            light_label.ItemsSource = medium_label.ItemsSource = heavy_label.ItemsSource = quant_param_.hash_labels_.Keys;
            light_label.SelectedItem = quant_param_.Light_labels_.FirstOrDefault();
            medium_label.SelectedItem = quant_param_.Medium_labels_.FirstOrDefault();
            heavy_label.SelectedItem = quant_param_.Heavy_labels_.FirstOrDefault();
            // The linker pool is picked again here because flow_param_ may be a new object with a
            // different flow type.
            all_linkers.ItemsSource = GetFlowLinkers();
            task_path_txt.Text = flow_param_.GetpLinkParamFilePath();
        }

        private ObservableCollection<string> GetFlowLinkers()
        {
            // Flow_type_ is an int index, so any value other than the three listed, the cleavable
            // flow included, falls to the default case.
            switch (flow_param_.Flow_type_)
            {
                case (int)Constants.FlowOptions.CONVENTIONAL: return flow_param_.All_conventional_linkers_;
                case (int)Constants.FlowOptions.SS: return flow_param_.All_ss_linkers_;
                case (int)Constants.FlowOptions.SUMO: return flow_param_.All_sumo_linkers_;
                default: return flow_param_.All_cleavable_linkers_;
            }
        }

        private void New_Task_Click(object sender, RoutedEventArgs e)
        {
            NewTask new_task = new NewTask();
            new_task.Owner = this;
            // The handler gets the task name at index 0 and the folder at index 1; NewParams runs
            // first, so a new task starts from default parameters and SaveTask writes them out at
            // once.
            new_task.ChangeTextEvent += new NewTask.ChangeNewTaskHandler(taskStr =>
            {
                NewParams();
                flow_param_.task_name_ = taskStr[0];
                flow_param_.task_folder_path_ = taskStr[1];
                SaveTask();
            });
            new_task.ShowDialog();
        }

        private void Open_Task_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog open_file = new OpenFileDialog();
            open_file.Filter = "pLink task (*.plink)|*.plink";
            if (open_file.ShowDialog() == true)
            {
                OpenTask(open_file.FileName);
            }
        }

        private void OpenTask(string param_file_path)
        {
            NewParams();
            // Fresh default objects are in place before the read, so nothing from the previously
            // open task carries into the new one.
            ConfigHelper.ReadParams(param_file_path, ref file_list_, ref pparse_param_, ref flow_param_, ref search_param_, ref filter_param_, ref quant_param_);
            // Name and folder come from the chosen file's path, so a task file that was moved
            // points at its new folder; for example a file run1.plink gives the name run1 and its
            // own folder plus Constants.SLASH_.
            flow_param_.task_name_ = Path.GetFileNameWithoutExtension(param_file_path);
            flow_param_.task_folder_path_ = Path.GetDirectoryName(param_file_path) + Constants.SLASH_;
            // Add skips a path already listed, and the list is not written to disk here; that
            // happens on the next save or on closing.
            recent_list_.Add(param_file_path);
            BindParams();
        }

        private void SaveTask()
        {
            // Both the pLink and the pQuant parameter files are written from the same objects,
            // each to a path derived from flow_param_.
            ConfigHelper.WritepLinkParams(flow_param_.GetpLinkParamFilePath(), ref file_list_, ref pparse_param_, ref flow_param_, ref search_param_, ref filter_param_, ref quant_param_);
            ConfigHelper.WritepQuantParams(flow_param_.GetpQuantParamFilePath(), ref file_list_, ref flow_param_, ref filter_param_, ref quant_param_);
            recent_list_.Add(flow_param_.GetpLinkParamFilePath());
            recent_list_.WriteToFile();
            // Rebinding after the save refreshes the task path text and the panels, which matters
            // when New_Task_Click has just replaced the parameter objects.
            BindParams();
        }

        /// <summary>
        /// With no task created or opened, the task folder may not exist yet: Save asks for a new
        /// task. 15N and Leiker write the light and heavy labels, so both must be chosen.
        /// </summary>
        private void Save_Task_Click(object sender, RoutedEventArgs e)
        {
            // Only the pLink parameter file is tested; the pQuant file is not checked before
            // saving.
            if (!File.Exists(flow_param_.GetpLinkParamFilePath()))
            {
                New_Task_Click(sender, e);
                return;
            }
            // The medium label is not required, so two-label experiments can save with the medium
            // slot empty.
            if (quant_param_.Quant_type_ != (int)Constants.QuantOptions.Labeling_None
                && (quant_param_.Light_labels_.Count == 0 || quant_param_.Heavy_labels_.Count == 0))
            {
                System.Windows.Forms.MessageBox.Show("Please choose the light and the heavy label!", Constants.PLINK_NAME_, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            SaveTask();
        }

        private void Recent_Task_Open(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The pattern match does nothing when no entry is selected.
            if (recent_list.SelectedItem is OneFile task)
            {
                OpenTask(task.full_path_);
            }
        }

        private void Add_Files_Click(object sender, RoutedEventArgs e)
        {
            // A timsTOF run is a folder, which a file dialog cannot choose.
            if (file_list_.Format_ == (int)Constants.FormatOptions.D_TIMS_TOF)
            {
                System.Windows.Forms.FolderBrowserDialog folder_dialog = new System.Windows.Forms.FolderBrowserDialog();
                if (folder_dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    file_list_.Data_file_list_.Add(new OneFile(folder_dialog.SelectedPath));
                }
                return;
            }
            OpenFileDialog open_file = new OpenFileDialog();
            // The filter follows the currently chosen data format, so changing the format changes
            // which files the dialog lists.
            open_file.Filter = file_list_.GetFileFilter();
            open_file.Multiselect = true;
            if (open_file.ShowDialog() == true)
            {
                foreach (string path in open_file.FileNames)
                {
                    // The OneFile constructor reads the disk and shows its own error box on
                    // failure, yet still returns an object, so an unreadable path is added anyway.
                    file_list_.Data_file_list_.Add(new OneFile(path));
                }
            }
        }

        private void Remove_File_Click(object sender, RoutedEventArgs e)
        {
            if (data_files.SelectedItem is OneFile file)
            {
                // Remove goes through OneFile.Equals, so the first entry with the same full path
                // is taken out.
                file_list_.Data_file_list_.Remove(file);
            }
        }

        private void Flow_Type_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The null checks matter because the selection can change while InitializeComponent is
            // still building the window, before the parameters and the linker box exist.
            if (flow_param_ != null && all_linkers != null)
            {
                // Switching flow type empties the chosen linkers before the pool changes, so
                // linkers of one flow never stay selected under another.
                flow_param_.ResetLinkers();
                all_linkers.ItemsSource = GetFlowLinkers();
            }
        }

        private static void MoveChoice(ComboBox choice, ObservableCollection<string> from, ObservableCollection<string> to)
        {
            // The name is added to the target before it is removed from the source, and nothing
            // happens when the box has no selection.
            if (choice.SelectedItem is string name)
            {
                to.Add(name);
                from.Remove(name);
            }
        }

        /// <summary>
        /// The SS, SUMO and cleavable flows take one linker.
        /// </summary>
        private void Add_Linker_Click(object sender, RoutedEventArgs e)
        {
            if (flow_param_.Flow_type_ != (int)Constants.FlowOptions.CONVENTIONAL && flow_param_.Selected_linkers_.Count > 0)
            {
                string message = flow_param_.Flow_type_ == (int)Constants.FlowOptions.SS ? Constants.MSG_SS_ERROR_
                    : flow_param_.Flow_type_ == (int)Constants.FlowOptions.SUMO ? Constants.MSG_SUMO_ERROR_ : Constants.MSG_CLEAVABLE_ERROR_;
                System.Windows.Forms.MessageBox.Show(message, Constants.PLINK_NAME_, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            // The linker is taken from the pool of the current flow type, the same pool
            // GetFlowLinkers hands to the box.
            MoveChoice(all_linkers, GetFlowLinkers(), flow_param_.Selected_linkers_);
        }

        private void Add_Fix_Mod_Click(object sender, RoutedEventArgs e)
        {
            // Fixed and variable modifications are both drawn out of All_mods_, so one
            // modification cannot sit in both lists at once.
            MoveChoice(fix_mod_choice, search_param_.All_mods_, search_param_.Fix_mods_);
        }

        private void Add_Var_Mod_Click(object sender, RoutedEventArgs e)
        {
            MoveChoice(var_mod_choice, search_param_.All_mods_, search_param_.Var_mods_);
        }

        /// <summary>
        /// A double click takes a linker or modification off its selection.
        /// </summary>
        private void Remove_Selected_Item(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ListBox list = (ListBox)sender;
            if (list.SelectedItem is string name)
            {
                ((ObservableCollection<string>)list.ItemsSource).Remove(name);
                // Any list other than the linker list is treated as a modification list, so its
                // item goes back to All_mods_.
                if (list == selected_linkers)
                    GetFlowLinkers().Add(name);
                else
                    search_param_.All_mods_.Add(name);
            }
        }

        private void Label_Changed(object sender, SelectionChangedEventArgs e)
        {
            ComboBox box = (ComboBox)sender;
            if (box.SelectedItem is string name)
            {
                // A new one-element collection replaces the slot, so each of light, medium and
                // heavy holds at most one label, the latest selection.
                ObservableCollection<string> slot = new ObservableCollection<string> { name };
                if (box == light_label)
                    quant_param_.Light_labels_ = slot;
                else if (box == medium_label)
                    quant_param_.Medium_labels_ = slot;
                else
                    quant_param_.Heavy_labels_ = slot;
            }
        }

        private void Summary_GotFocus(object sender, RoutedEventArgs e)
        {
            // The rows are rebuilt on every focus, so the summary always reflects the current
            // edits, grouped in the order files, pParse, flow, search, filter, quant.
            ObservableCollection<SDK.Attribute> rows = new ObservableCollection<SDK.Attribute>();
            foreach (var attributes in new[] { file_list_.GetAttributes(), pparse_param_.GetAttributes(), flow_param_.GetAttributes(),
                search_param_.GetAttributes(), filter_param_.GetAttributes(), quant_param_.GetAttributes() })
            {
                foreach (SDK.Attribute attribute in attributes)
                {
                    rows.Add(attribute);
                }
            }
            summary_list.ItemsSource = rows;
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            About about = new About();
            about.Owner = this;
            about.ShowDialog();
        }

        private void Report_Click(object sender, RoutedEventArgs e)
        {
            Utils.SendEmail();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // Closing through the menu also raises Window_Closing, so the recent list is saved on
            // this path too.
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // recent_list_ is null when Start closed the window after a failed check.
            if (recent_list_ != null)
            {
                recent_list_.WriteToFile();
            }
        }
    }
}
