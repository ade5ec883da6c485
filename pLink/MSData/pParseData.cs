/*
 * Holds two groups of settings with change notification. One is the spectrum-parsing options:
 * decimal places for m/z and intensity, a model index, a score threshold and a mixture-spectra
 * switch. The other is the input file list with its format index. Each setter raises
 * PropertyChanged only when the value actually changes. Both classes flatten their settings into
 * name/value rows through GetAttributes. FileList also maps its format index to an open-dialog
 * filter and an extension name, and sums the sizes of its OneFile entries into a readable total.
 */
using System;
using System.Collections.Generic;
using pLink.SDK;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Attribute = pLink.SDK.Attribute;

namespace pLink.MSData
{
    class pParseParam : INotifyPropertyChanged
    {
        #region NotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion

        private int mz_decimal_ = 5;
        private int intensity_decimal_ = 1;
        /// <summary>
        /// GetAttributes reports model index 0 as "Normal" and any other value as "15N".
        /// </summary>
        private int model_index_ = 0;
        private double score_threshold_ = -0.8;
        private bool mix_spectra_ = true;

        public int Mz_decimal_
        {
            get
            {
                return this.mz_decimal_;
            }

            set
            {
                if (value != this.mz_decimal_)
                {
                    this.mz_decimal_ = value;
                    NotifyPropertyChanged("Mz_decimal_");
                }
            }
        }

        public int Intensity_decimal_
        {
            get
            {
                return this.intensity_decimal_;
            }

            set
            {
                if (value != this.intensity_decimal_)
                {
                    this.intensity_decimal_ = value;
                    NotifyPropertyChanged("Intensity_decimal_");
                }
            }
        }

        public int Model_index_
        {
            get
            {
                return this.model_index_;
            }

            set
            {
                if (value != this.model_index_)
                {
                    this.model_index_ = value;
                    NotifyPropertyChanged("Model_index_");
                }
            }
        }

        public double Score_threshold_
        {
            get
            {
                return this.score_threshold_;
            }

            set
            {
                if (value != this.score_threshold_)
                {
                    this.score_threshold_ = value;
                    NotifyPropertyChanged("Score_threshold_");
                }
            }
        }

        public bool Mix_spectra_
        {
            get
            {
                return this.mix_spectra_;
            }

            set
            {
                if (value != this.mix_spectra_)
                {
                    this.mix_spectra_ = value;
                    NotifyPropertyChanged("Mix_spectra_");
                }
            }
        }

        /// <summary>
        /// Rows come out in a fixed order. The model index is turned into text, and the other
        /// values keep their own types (bool, int or double) in value_.
        /// </summary>
        public ObservableCollection<Attribute> GetAttributes()
        {
            ObservableCollection<Attribute> attributes = new ObservableCollection<Attribute>()
            {
                new Attribute("Mixture Spectra", mix_spectra_),
                new Attribute("Decimal Places Of M/Z", mz_decimal_),
                new Attribute("Decimal Places Of Intensity", intensity_decimal_),
                new Attribute("Model", model_index_==0? "Normal":"15N"),
                new Attribute("Threshold", score_threshold_),
            };
            return attributes;
        }
    }

    class FileList: INotifyPropertyChanged
    {
        #region NotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
        /// <summary>
        /// Holds a Constants.FormatOptions value as an int; the default 0 is RAW.
        /// </summary>
        private int format_ = 0; 
        public string spec_title_ = ""; 

        public int Format_
        {
            get
            {
                return this.format_;
            }

            set
            {
                if (value != this.format_)
                {
                    this.format_ = value;
                    NotifyPropertyChanged("Format_");
                }
            }
        }

        /// <summary>
        /// Returns a file-dialog filter: the text before '|' is shown to the user and the pattern
        /// after it selects entries. The three RAW variants share one filter, and an out-of-range
        /// index gives "ERROR".
        /// </summary>
        public string GetFileFilter()
        {
            switch (format_)//raw, d, mgf, pf2
            {
                case (int)Constants.FormatOptions.RAW: return "raw files (*.raw)|*.raw";
                case (int)Constants.FormatOptions.RAW_FAIMS: return "raw files (*.raw)|*.raw";
                case (int)Constants.FormatOptions.RAW_ASTRAL: return "raw files (*.raw)|*.raw";
                case (int)Constants.FormatOptions.D_TIMS_TOF: return "d folders (*.d)|*.d";
                case (int)Constants.FormatOptions.MGF: return "mgf files (*.mgf)|*.mgf";
                case (int)Constants.FormatOptions.PF2: return "pf2 files (*.pf2)|*.pf2";
                default: return "ERROR";
            }
        }

        /// <summary>
        /// Gives the extension name without the dot. For example, RAW_FAIMS (1) yields "raw", and
        /// an unknown index yields VALUE_ERROR_.
        /// </summary>
        public string GetStrFormat()
        {
            switch (format_)
            {
                case (int)Constants.FormatOptions.RAW: return Constants.FAT_RAW_;
                case (int)Constants.FormatOptions.RAW_FAIMS: return Constants.FAT_RAW_;
                case (int)Constants.FormatOptions.RAW_ASTRAL: return Constants.FAT_RAW_;
                case (int)Constants.FormatOptions.D_TIMS_TOF: return Constants.FAT_D_;
                case (int)Constants.FormatOptions.MGF: return Constants.FAT_MGF_;
                case (int)Constants.FormatOptions.PF2: return Constants.FAT_PF2_;
                default: return Constants.VALUE_ERROR_;
            }
        }

        #region data_file_list

        private ObservableCollection<OneFile> data_file_list_ = new ObservableCollection<OneFile>();

        public ObservableCollection<OneFile> Data_file_list_
        {
            get
            {
                return this.data_file_list_;
            }

            set
            {
                if (value != this.data_file_list_)
                {
                    this.data_file_list_ = value;
                    NotifyPropertyChanged("Data_file_list_");
                }
            }
        }

        /// <summary>
        /// Adds up each entry's byte count, so a folder entry contributes the recursive total taken
        /// when its OneFile was built. For example, files of 600 KB and 700 KB sum to 1,331,200
        /// bytes, which passes MB_ and comes out as "1.27" and "MB". An empty list gives "0" and
        /// "KB".
        /// </summary>
        public void GetTotalFileSize(out string str_file_size, out string size_unit)
        {
            double total_size = 0;
            for (Int32 i = 0; i < data_file_list_.Count; i++)
            {
                total_size += data_file_list_[i].file_size_;
            }
            // total_size is a local, so the in-place division inside GetFileSize leaves the
            // entries' sizes untouched.
            Utils.GetFileSize(ref total_size, out str_file_size, out size_unit);
        }

        /// <summary>
        /// Joins all full paths with newlines into one value, so two files A and B give "A\nB". An
        /// empty list gives VALUE_ERROR_ instead of an empty string.
        /// </summary>
        public ObservableCollection<Attribute> GetAttributes()
        {
            ObservableCollection<Attribute> attributes = new ObservableCollection<Attribute>();
            attributes.Add(new Attribute("Format", GetStrFormat()));
            string path_list = "";
            if (data_file_list_.Count > 0)
                path_list += data_file_list_[0].full_path_;
            else
                path_list = Constants.VALUE_ERROR_;
            // Starts at 1 because the first path was added without a leading newline; with an
            // empty list the loop does not run.
            for (Int32 i = 1; i < data_file_list_.Count; i++)
            {
                path_list += "\n";
                path_list += data_file_list_[i].full_path_;
            }
            attributes.Add(new Attribute("Data File List", path_list));
            return attributes;
        }

        #endregion
    }
}
