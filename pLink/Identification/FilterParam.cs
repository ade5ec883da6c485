/*
 * Holds the result-filter settings and raises PropertyChanged whenever a setter stores a different
 * value. These settings are the minimum matched spectra, the FDR threshold, method and level, the
 * E-value switch and the filter tolerance. The GetStr helpers turn the integer codes for FDR
 * method and level into display text. GetAttributes combines them into the name/value rows of the
 * settings summary.
 */
using pLink.SDK;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace pLink.Identification
{
    class FilterParam : INotifyPropertyChanged
    {
        private int min_matched_spec_num_ = 1;
        /// <summary>
        /// FDR threshold in percent; GetAttributes prints it followed by a % sign.
        /// </summary>
        private double fdr_ = 5;
        private bool do_evalue_ = false;
        private int fdr_methods_;
        /// <summary>
        /// Level code read by GetStrFDRLevel; the default 2 shows as Peptide Pairs.
        /// </summary>
        private int fdr_level_ = 2;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name and does nothing while no handler is
        /// attached. Setters call it only when the value really changes, so assigning the same
        /// value is silent.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged!= null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public int Min_matched_spec_num_
        {
            get { return min_matched_spec_num_; }
            set { if(value != min_matched_spec_num_)
                {
                    min_matched_spec_num_ = value;
                    NotifyPropertyChanged("Min_matched_spec_num_");
                }
            }
        }

        public double Fdr_
        {
            get { return fdr_; }
            set {
                if (value != fdr_)
                {
                    fdr_ = value;
                    NotifyPropertyChanged("Fdr_");
                }
            }
        }

        public bool Do_evalue_
        {
            get { return do_evalue_; }
            set
            {
                if (value != do_evalue_)
                {
                    do_evalue_ = value;
                    NotifyPropertyChanged("Do_evalue_");
                }
            }
        }

        public int Fdr_methods_
        {
            get { return fdr_methods_; }
            set
            {
                if (value != fdr_methods_)
                {
                    fdr_methods_ = value;
                    NotifyPropertyChanged("Fdr_methods_");
                }
            }
        }

        public int Fdr_level_
        {
            get { return fdr_level_; }
            set
            {
                if (value != fdr_level_)
                {
                    fdr_level_ = value;
                    NotifyPropertyChanged("Fdr_level_");
                }
            }
        }

        /// <summary>
        /// Only 0 maps to Separate; every other code, negative ones included, reads as Global.
        /// </summary>
        public string GetStrFDRMethods()
        {
            if (fdr_methods_ == 0)
                return "Separate";
            else
                return "Global";
        }

        /// <summary>
        /// Codes 0 to 4 have their own labels; any other code falls through to Peptides.
        /// </summary>
        public string GetStrFDRLevel()
        {
            switch (fdr_level_)
            {
                case 0:
                    return "Spectra (CSMs)";
                case 1:
                    return "Precursors (Charged Peptides)";
                case 2:
                    return "Peptide Pairs";
                case 3:
                    return "Residue Pairs (Unique)";
                case 4:
                    return "PPIs (Unique)";
                default:
                    return "Peptides";
            }
        }

        /// <summary>
        /// The constructor takes the value, then the unit flag, as CopyTol in SearchParam shows, so
        /// this default is ±10 ppm.
        /// </summary>
        private Tolerance filter_tol_ = new Tolerance(10, 1);
        public Tolerance Filter_tol_
        {
            get { return filter_tol_; }
            set { if (value != this.filter_tol_)
                {
                    this.filter_tol_ = value;
                    NotifyPropertyChanged("Filter_tol_");
                }
            }
        }

        public string GetStrFilterTol()
        {
            string str = "";
            // NegativeInfinity marks a tolerance that could not be read, so the error text
            // replaces the whole string. Otherwise a value of 10 with Is_ppm_ 1 gives ±10 ppm, and
            // any other flag gives Da.
            if (Filter_tol_.Tol_value_ == double.NegativeInfinity)
                str = Constants.VALUE_ERROR_;
            else
            {
                str += "±";
                str += Filter_tol_.Tol_value_.ToString();
                str += Filter_tol_.Is_ppm_ == 1 ? " ppm" : " Da";
            }
            return str;
        }

        public ObservableCollection<Attribute> GetAttributes()
        {
            ObservableCollection<Attribute> opt_attrs = new ObservableCollection<Attribute>();
            // With the defaults (method 0, 5 %, level 2) this reads "Separate FDR ≤ 5 % At Peptide
            // Pairs Level".
            string fdr_level_str = GetStrFDRMethods() + " FDR ≤ " + fdr_.ToString() + " % At " + GetStrFDRLevel() + " Level";
            opt_attrs.Add(new Attribute("FDR", fdr_level_str));
            opt_attrs.Add(new Attribute("Compute E-value", do_evalue_));
            return opt_attrs;
        }
    }
}
