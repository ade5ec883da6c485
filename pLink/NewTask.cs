/*
 * Collects a task name and parent folder, validates them, creates the task folder and passes the
 * name and full path to ChangeTextEvent subscribers before closing as a dialog. The constructor
 * fills default values, and Browse_Path replaces the location from a folder picker. Add_New_Task
 * runs its checks in a fixed order and stops at the first failure, showing an error box and
 * leaving the window open. Cancel closes with a false result.
 */
using System;
using System.Linq;
using System.Windows;
using System.IO;
using pLink.SDK;

namespace pLink
{
    /// <summary>
    /// NewTask.xaml 的交互逻辑
    /// </summary>
    public partial class NewTask : Window
    {
        /// <summary>
        /// Subscribers receive a two-element array: index 0 is the task name, index 1 the full
        /// folder path ending in the separator.
        /// </summary>
        public delegate void ChangeNewTaskHandler(string[] taskStr);
        public event ChangeNewTaskHandler ChangeTextEvent;

        private void SetDefaultValue()
        {
            // The timestamp format contains no spaces, so the default name passes the whitespace
            // check in Add_New_Task.
            this.new_task_name.Text = "pLink_task_" + DateTime.Now.ToString("yyyy.MM.dd.HH.mm.ss");
            // The default parent is the user's Personal folder plus a subfolder named by
            // Constants.PLINK_NAME_, already ending in the separator.
            this.new_task_location.Text = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                                                + Constants.SLASH_ + Constants.PLINK_NAME_ + Constants.SLASH_;
        }

        public NewTask()
        {
            InitializeComponent();

            this.SetDefaultValue();
        }

        private void Add_New_Task(object sender, RoutedEventArgs e)
        {
            string name = this.new_task_name.Text;
            string location = this.new_task_location.Text;

            // A location without a trailing separator gets one, so appending the name gives a
            // child path. An empty location skips this step and is rejected further down.
            if (!string.IsNullOrEmpty(location) && !location[location.Length - 1].Equals(Constants.SLASH_[0]))
            {
                location += Constants.SLASH_;
            }
            // fullPath is built before validation but is only used after every check passes.
            string fullPath = location + name + Constants.SLASH_;

            if(name == "" || name == null)
            {
                System.Windows.Forms.MessageBox.Show("The Task Name cannot be empty!!!", "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Any whitespace character, tabs included, rejects the name. The message quotes the
            // name so the user can see the offending characters.
            if (name.Any(char.IsWhiteSpace))
            {
                string message = "The \"Task Name\" cannot contain Any White-Space!!!" + Environment.NewLine + "(名称中不允许有空格！！！)";
                message += Environment.NewLine;
                message += Environment.NewLine + "Please rename it and add again:";
                message += Environment.NewLine + "\"Name\": \"" + name + "\"";
                System.Windows.Forms.MessageBox.Show(message, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            if (location == "" || location == null)
            {
                System.Windows.Forms.MessageBox.Show("The Task Location cannot be empty!!!", "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            if (location.Any(char.IsWhiteSpace))
            {
                string message = "The \"Task Location\" cannot contain Any White-Space!!!" + Environment.NewLine + "(路径中不允许有空格！！！)";
                message += Environment.NewLine;
                message += Environment.NewLine + "Please reset it and add again:";
                message += Environment.NewLine + "\"Location\": \"" + location + "\"";
                System.Windows.Forms.MessageBox.Show(message, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // A folder that already exists at this path is refused rather than reused, so a new
            // task never shares a folder with an earlier one.
            if (Directory.Exists(fullPath))
            {
                System.Windows.Forms.MessageBox.Show("The Directory Already Contains An Item Named '" + name + "'", "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // The folder is created before the subscriber is told, so the path it receives already
            // exists. A name or location the system refuses is shown and the dialog stays open.
            try
            {
                Directory.CreateDirectory(fullPath);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "pLink", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            if (this.ChangeTextEvent != null)
            {
                string[] taskStr = new string[2];
                taskStr[0] = name;
                taskStr[1] = fullPath;

                this.ChangeTextEvent(taskStr);

                this.DialogResult = true;
                this.Close();
            }
        }

        private void Browse_Path(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = folderBrowserDialog.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.Cancel)
            {
                return;
            }

            string folderPath = folderBrowserDialog.SelectedPath;

            // The separator is appended unconditionally to match the form of the default location.
            // Add_New_Task would add it anyway if it were missing.
            folderPath += Constants.SLASH_;

            this.new_task_location.Text = folderPath;
        }

        private void Cancel_New_Task(object sender, RoutedEventArgs e)
        {
            // A false DialogResult tells a ShowDialog caller that no task was created.
            this.DialogResult = false;
            this.Close();
        }
    }
}
