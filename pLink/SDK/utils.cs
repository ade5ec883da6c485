/*
 * Keeps a newest-first list of task paths, describes one file or folder by name, type, size and
 * age, and holds a mass tolerance with its unit index. RecentList fills its collection through
 * ConfigHelper when it is built. Add puts a new path at the front unless the same path is already
 * listed. The list goes back to storage only when WriteToFile is called. OneFile equality rests on
 * the full path alone, which is what lets Add spot duplicates. Utils turns byte counts into
 * two-decimal KB, MB or GB text and opens help pages and report mails through the shell.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Win32;
using pLink.AuthorityControl;
using System.Diagnostics;

namespace pLink.SDK
{
    /// <summary>
    /// Wraps the recent-task collection behind change notification; the collection is filled once
    /// in the constructor and is not saved until WriteToFile runs.
    /// </summary>
    class RecentList : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Newest entries sit at index 0. ConfigHelper receives this field by ref, so the load may
        /// fill it in place or replace it outright.
        /// </summary>
        ObservableCollection<OneFile> all_recent_tasks_ = new ObservableCollection<OneFile>();

        public RecentList()
        {
            Init();
        }

        void Init()
        {
            ConfigHelper.LoadRecentTasks(ref all_recent_tasks_);
        }

        /// <summary>
        /// Builds a OneFile for the path, which reads the disk and shows an error box if the path
        /// cannot be read. It inserts the entry at the front only when no entry with the same full
        /// path is present. A repeated path keeps its old position rather than moving to the top.
        /// </summary>
        public void Add(string full_path)
        {
            OneFile temp_one = new OneFile(full_path);
            // IndexOf goes through OneFile.Equals, which compares full_path_ only, so a fresh
            // instance for an already listed path is found.
            if (all_recent_tasks_.IndexOf(temp_one) == -1)
                all_recent_tasks_.Insert(0, temp_one);
        }

        public void WriteToFile()
        {
            ConfigHelper.WriteRecentTasks(ref all_recent_tasks_);
        }

        public ObservableCollection<OneFile> All_recent_tasks_
        {
            get
            {
                return this.all_recent_tasks_;
            }

            set
            {
                // The reference check skips the notification when the same collection is assigned
                // again.
                if (value != this.all_recent_tasks_)
                {
                    this.all_recent_tasks_ = value;
                    NotifyPropertyChanged("All_recent_tasks_");
                }
            }
        }
    }

    public class Utils
    {
        /// <summary>
        /// Picks the largest unit the size reaches, divides the caller's value in place (hence ref)
        /// and rounds the text to two decimals. For example, 1,572,864 bytes is at least MB_ but
        /// below GB_, so file_size becomes 1.5, the text is "1.5" and the unit is "MB". Anything
        /// under 1 MB, zero included, is shown in KB, so 512 bytes gives "0.5" KB.
        /// </summary>
        public static void GetFileSize(ref double file_size , out string str_file_size , out string size_unit)
        {
            if (file_size >= Constants.GB_)
            {
                file_size /= Constants.GB_;
                // ToString follows the current culture, so the decimal separator depends on the
                // machine settings.
                str_file_size = Math.Round(file_size, 2).ToString();
                size_unit = "GB";
                return;
            }
            else if (file_size >= Constants.MB_)
            {
                file_size /= Constants.MB_;
                str_file_size = Math.Round(file_size, 2).ToString();
                size_unit = "MB"; 
                return;
            }
            file_size /= Constants.KB_;
            str_file_size = Math.Round(file_size, 2).ToString();
            size_unit = "KB";
        }

        public static void SendEmail()
        {
            VersionHelper vh = new VersionHelper();
            // The shell opens the default mail client with a prefilled subject and a body carrying
            // the version text from VersionHelper.
            Process.Start("mailto:report@institute.example?subject=Report problems of pLink 2&body=pLink version: " + vh.GetFullVersion("."));
        }

        public static void HomePage()
        {
            // Process.Start hands the address to the shell, which opens it in the default browser.
            Process.Start("http://lab.example");
        }

        public static void HomePage2()
        {
            Process.Start("http://lab-net.example");
        }

        public static void SendEmail_supportSoldenia()
        {
            VersionHelper vh = new VersionHelper();
            Process.Start("mailto:support@lab.example?subject=Report problems of pLink 2&body=pLink version: " + vh.GetFullVersion("."));
        }
    }

    /// <summary>
    /// A snapshot of one path taken at construction; the properties are not refreshed if the file
    /// changes later. For a path that is neither a file nor a folder, every property except
    /// full_path_ keeps its default.
    /// </summary>
    public class OneFile
    {
        public string full_path_ { get; set; }
        public string short_name_ { get; set; }
        public string type_ { get; set; }
        public double file_size_ { get; set; }
        public string str_file_size_ { get; set; }
        public string str_timespan_ { get; set; }
        public bool is_directory_ { get; set; }

        /// <summary>
        /// Checks for a folder first, then a file. A folder gets type "Folder" and a size that is
        /// the recursive sum of everything inside. A file gets its name without the extension and
        /// its extension with the leading dot as the type, so "data.raw" gives "data" and ".raw".
        /// </summary>
        public OneFile(string full_path)
        {
            try
            {
                full_path_ = full_path;
                if (System.IO.Directory.Exists(full_path))
                {
                    is_directory_ = true;
                    DirectoryInfo directory_path = new DirectoryInfo(full_path);
                    short_name_ = directory_path.Name;
                    type_ = "Folder";
                    file_size_ = GetDirectorySize(directory_path);
                    str_timespan_ = "(" + ShowTime(directory_path.LastWriteTime) + ")";
                }
                else if (System.IO.File.Exists(full_path))
                {
                    is_directory_ = false;
                    FileInfo file_path = new FileInfo(full_path);
                    short_name_ = System.IO.Path.GetFileNameWithoutExtension(full_path);
                    type_ = file_path.Extension;
                    file_size_ = file_path.Length;
                    str_timespan_ = "(" + ShowTime(file_path.LastWriteTime) + ")";
                }
                else
                    throw new FileNotFoundException("The path does not exist.");
                
                // The size is copied to a temporary because GetFileSize divides its ref argument,
                // which would otherwise overwrite the byte count kept in file_size_.
                double temp_size = file_size_;
                string str_temp_fz; string str_temp_unit;
                Utils.GetFileSize(ref temp_size, out str_temp_fz, out str_temp_unit);
                str_file_size_ = str_temp_fz + str_temp_unit;
            }
            catch (System.Exception err)
            {
                // Any failure, such as a missing path or an access error while listing a folder,
                // is reported in a message box instead of being thrown, so the caller always gets
                // an object back.
                Console.Write(err.Message);
                System.Windows.Forms.MessageBox.Show(Constants.MSG_OPEN_FILE_ERROR_ + "\n" + err.ToString(), Constants.PLINK_NAME_, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recurses depth-first through every subfolder and adds each file's Length. An empty
        /// folder gives 0. A folder that cannot be listed throws, and the constructor catches it.
        /// </summary>
        public long GetDirectorySize(DirectoryInfo dirInfo)
        {
            long size = 0;
            // Add file sizes.
            FileInfo[] fis = dirInfo.GetFiles();
            foreach (FileInfo fi in fis)
            {
                size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = dirInfo.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                size += GetDirectorySize(di);
            }
            return size;
        }

        /// <summary>
        /// Compares the date with the local clock and returns the text for the first band the
        /// elapsed seconds fall in. For example, 100 hours is 360,000 s, which is past 48 hours and
        /// under 30 days, so ts.Days gives "4 days ago". A future timestamp gives "not yet".
        /// </summary>
        public string ShowTime(DateTime date)
        {
            TimeSpan ts = DateTime.Now - date;
            double delta = ts.TotalSeconds;

            if (delta < 0)
            {
                return "not yet";
            }
            if (delta < 1 * 60)
            {
                // Within the first minute ts.Seconds equals the whole elapsed seconds, so 1 gives
                // the singular text and 0 gives "0 seconds ago".
                return ts.Seconds == 1 ? "1 second ago" : ts.Seconds + " seconds ago";
            }
            if (delta < 2 * 60)
            {
                return "1 minute ago";
            }
            if (delta < 45 * 60)
            {
                return ts.Minutes + " minutes ago";
            }
            if (delta < 90 * 60)
            {
                return "1 hour ago";
            }
            if (delta < 24 * 60 * 60)
            {
                return ts.Hours + " hours ago";
            }
            if (delta < 48 * 60 * 60)
            {
                return "yesterday";
            }
            if (delta < 30 * 24 * 60 * 60)
            {
                return ts.Days + " days ago";
            }
            if (delta < 12 * 30 * 24 * 60 * 60)
            {
                // Months are whole 30-day blocks of ts.Days: 75 days gives Floor(2.5) = 2 and "2
                // months ago", while 30 to 59 days gives 1 and the singular text.
                int months = Convert.ToInt32(Math.Floor((double)ts.Days / 30));
                return months > 1 ? months + " months ago" : "1 month ago";
            }
            else
            {
                // Years are whole 365-day blocks, but this band starts at 360 days, so anything
                // from 360 to 729 days reads "one year ago".
                int years = Convert.ToInt32(Math.Floor((double)ts.Days / 365));
                return years > 1 ? years + " years ago" : "one year ago";
            }
        }

        /// <summary>
        /// Two entries are equal when their runtime types match and their full_path_ strings match
        /// exactly. The comparison is ordinal and case-sensitive, so paths that differ only in
        /// letter case or a trailing slash count as different entries.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj.GetType() != this.GetType())
                return false;

            OneFile one_file = obj as OneFile;

            if (one_file == null)
                return false;

            return this.full_path_ == one_file.full_path_;
        }

        /// <summary>
        /// Hashes the same single field that Equals compares, so equal entries always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.full_path_.GetHashCode();
        }
    }
    /// <summary>
    /// A couple of property and its value 
    /// </summary>
    public class Attribute
    {
        public string property_ { get; set; }
        public object value_ { get; set; }//可以是任意类型
        public Attribute(string property, object value)
        {
            property_ = property;
            value_ = value;
        }
    }
    /// <summary>
    /// Tolerance
    /// </summary>
    [Serializable]
    public class Tolerance : INotifyPropertyChanged
    {
        /// <summary>
        /// NonSerialized keeps the subscriber list out of a serialized copy, so listeners need not
        /// be serializable and a copy starts with none.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Defaults are value 20 and index 1. Equality and hashing both use these two fields
        /// together.
        /// </summary>
        private double tol_value_ = 20;
        private int is_ppm_ = 1; 
        public double Tol_value_
        {
            get
            {
                return this.tol_value_;
            }

            set
            {
                if (value != this.tol_value_)
                {
                    this.tol_value_ = value;
                    NotifyPropertyChanged("Tol_value_");
                }
            }
        }

        public int Is_ppm_ //index
        {
            get
            {
                return this.is_ppm_;
            }

            set
            {
                if (value != this.is_ppm_)
                {
                    this.is_ppm_ = value;
                    NotifyPropertyChanged("Is_ppm_");
                }
            }
        }
        public Tolerance()
        {
        }
        /// <summary>
        /// Sets the fields directly, so no change notification is raised for the starting values.
        /// </summary>
        public Tolerance(double tol_value, int is_ppm)
        {
            tol_value_ = tol_value;
            is_ppm_ = is_ppm;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (obj.GetType() != this.GetType())
                return false;
            Tolerance tol = obj as Tolerance;
            if (tol == null)
                return false;
            // Exact double comparison: 20 and 20.0000001 count as different tolerances.
            if (this.tol_value_ != tol.tol_value_ || this.is_ppm_ != tol.is_ppm_)
                return false;
            return true;
        }
        public override int GetHashCode()
        {
            // Different pairs can share a sum of hashes, which only slows lookups, since Equals
            // still tells them apart.
            return tol_value_.GetHashCode() + is_ppm_.GetHashCode();
        }
    } 
}
