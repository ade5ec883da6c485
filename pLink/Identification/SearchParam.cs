/*
 * Holds the database-search settings: a protein database and an enzyme picked by index from lists
 * loaded through ConfigHelper, missed cleavages, peptide mass and length ranges, modifications,
 * and the precursor and fragment tolerances. The constructor loads the database, enzyme and
 * modification lists in turn, and SetDdIndex and SetEnzymeIndex select entries by name. The
 * precursor search tolerance is never set directly; UpdataPrucursorSearchTol derives it from the
 * filter tolerance, and GetStrPreFilterTol runs that each time it builds its text. GetAttributes
 * gathers everything into summary rows, and DeepClone copies lists and tolerances so the copy is
 * independent.
 */
using pLink.SDK;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Attribute = pLink.SDK.Attribute;

namespace pLink.Identification
{
    [Serializable]
    class SearchParam : INotifyPropertyChanged
    {
        /// <summary>
        /// Caps on how far the search tolerance may widen beyond the filter tolerance: 10 in ppm
        /// units and 0.5 in Da.
        /// </summary>
        private static double RELAX_TOL_MAX_PPM_ = 10;
        private static double RELAX_TOL_MAX_DA_ = 0.5;
        /// <summary>
        /// Keeps the subscriber list out of serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        private int missed_cleavages_ = 3;
        private double min_pep_mass_ = 600;
        private double max_pep_mass_ = 6000;
        private int min_pep_length_ = 6;
        private int max_pep_length_ = 60;

        private Tolerance precursor_tol_ = new Tolerance(20, 1);
        /// <summary>
        /// The search tolerance is the filter tolerance times this ratio, limited by
        /// relax_tol_max_; a ratio of 2 doubles it.
        /// </summary>
        private double relax_tol_ratio_ = 2;
        /// <summary>
        /// Reset to the ppm or the Da cap each time the search tolerance is derived.
        /// </summary>
        private double relax_tol_max_ = RELAX_TOL_MAX_PPM_;
        private Tolerance precursor_search_tol_ = new Tolerance(20, 1);
        private Tolerance precursor_filter_tol_ = new Tolerance(10, 1);
        private Tolerance fragment_tol_ = new Tolerance(20, 1);

        private ObservableCollection<string> all_dbs_ = new ObservableCollection<string>();
        /// <summary>
        /// -1 means no database is selected, and GetStrDbName then shows the error text.
        /// </summary>
        private int db_index_ = -1;

        private ObservableCollection<string> all_enzymes_ = new ObservableCollection<string>();
        private int enzyme_index_;

        private ObservableCollection<string> all_mods_ = new ObservableCollection<string>();
        private ObservableCollection<string> fix_mods_ = new ObservableCollection<string>();
        private ObservableCollection<string> var_mods_ = new ObservableCollection<string>();

        /// <summary>
        /// Selects the first database only when more than one entry loads; a list of one entry
        /// leaves the index at -1. The assignment goes through the property so bound screens are
        /// notified.
        /// </summary>
        public void LoadDB()
        {
            all_dbs_.Clear();
            ConfigHelper.LoadDB(ref all_dbs_);
            if (all_dbs_.Count > 1) // at least two databases, one more db_empty.fasta
                Db_index_ = 0;
            else
                Db_index_ = -1;
        }

        /// <summary>
        /// Always selects index 0, even when the list is empty; GetStrEnzymeName guards that case.
        /// </summary>
        public void LoadEnzymes()
        {
            all_enzymes_.Clear();
            ConfigHelper.LoadEnzymes(ref all_enzymes_);
            Enzyme_index_ = 0;
        }

        /// <summary>
        /// Empties the full list and both selections, then reloads only the full list. Fixed and
        /// variable modifications therefore start empty and show as the warning text in the
        /// summary.
        /// </summary>
        public void LoadMods()
        {
            all_mods_.Clear();
            All_mods_.Clear();

            fix_mods_.Clear();
            Fix_mods_.Clear();

            Var_mods_.Clear();
            var_mods_.Clear();

            ConfigHelper.LoadMods(ref all_mods_);
        }

        /// <summary>
        /// Builds the summary rows in display order. As a side effect, the precursor row recomputes
        /// the search tolerance through GetStrPreFilterTol.
        /// </summary>
        public ObservableCollection<Attribute> GetAttributes()
        {
            // database
            ObservableCollection<Attribute> db_attrs = new ObservableCollection<Attribute>();
            db_attrs.Add(new Attribute("Database", GetStrDbName()));
            db_attrs.Add(new Attribute("Enzymes", GetStrEnzymeName()));
            db_attrs.Add(new Attribute("Number of Missed Cleavages", missed_cleavages_));

            db_attrs.Add(new Attribute("Peptide Mass", GetPepMassRange()));
            db_attrs.Add(new Attribute("Peptide Length", GetPepLengthRange()));
            db_attrs.Add(new Attribute("Precursor Tolerance", GetStrPreFilterTol()));
            db_attrs.Add(new Attribute("Fragment Tolerance", GetStrFragTol()));

            // Joins names with newlines, and with none the warning text replaces the list. Missing
            // linkers in FlowParam show the error text instead.
            string fix_mod_str = "";
            if (fix_mods_.Count > 0)
                fix_mod_str += fix_mods_[0];
            else
                fix_mod_str = Constants.VALUE_WARNING_;
            for (int i = 1; i < fix_mods_.Count; i++)
            {
                fix_mod_str += "\n";
                fix_mod_str += fix_mods_[i];
            }

            db_attrs.Add(new Attribute("Fixed Modifications", fix_mod_str));

            string var_mod_str = "";
            if (var_mods_.Count > 0)
                var_mod_str += var_mods_[0];
            else
                var_mod_str = Constants.VALUE_WARNING_;
            for (int i = 1; i < var_mods_.Count; i++)
            {
                var_mod_str += "\n";
                var_mod_str += var_mods_[i];
            }

            db_attrs.Add(new Attribute("Variable Modifications", var_mod_str));

            return db_attrs;
        }

        /// <summary>
        /// IndexOf gives -1 for a name that is not in the list, and the summary then shows the
        /// error text.
        /// </summary>
        public void SetDdIndex(ref string db_name)
        {
            Db_index_ = All_dbs_.IndexOf(db_name);
            db_index_ = all_dbs_.IndexOf(db_name);
        }

        public void SetEnzymeIndex(ref string enzyme_name)
        {
            Enzyme_index_ = All_enzymes_.IndexOf(enzyme_name);
            enzyme_index_ = all_enzymes_.IndexOf(enzyme_name);
        }

        /// <summary>
        /// Fills the lists from configuration at construction, so every new instance reflects the
        /// configuration as it is at that moment.
        /// </summary>
        public SearchParam()
        {
            LoadDB();
            LoadEnzymes();
            LoadMods();
        }

        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        public int Missed_cleavages_
        {
            get {
                return missed_cleavages_;
            }

            set {
                if (value != this.missed_cleavages_)
                {
                    this.missed_cleavages_ = value;
                    NotifyPropertyChanged("Missed_cleavages_");
                }
            }
        }

        public double Min_pep_mass_
        {
            get
            {
                return min_pep_mass_;
            }

            set
            {
                if (value != this.min_pep_mass_)
                {
                    this.min_pep_mass_ = value;
                    NotifyPropertyChanged("Min_pep_mass_");
                }
            }
        }

        public double Max_pep_mass_
        {
            get
            {
                return max_pep_mass_;
            }

            set
            {
                if (value != this.max_pep_mass_)
                {
                    this.max_pep_mass_ = value;
                    NotifyPropertyChanged("Max_pep_mass_");
                }
            }
        }

        public int Min_pep_length_
        {
            get
            {
                return min_pep_length_;
            }

            set
            {
                if (value != this.min_pep_length_)
                {
                    this.min_pep_length_ = value;
                    NotifyPropertyChanged("Min_pep_length_");
                }
            }
        }

        public int Max_pep_length_
        {
            get
            {
                return max_pep_length_;
            }

            set
            {
                if (value != this.max_pep_length_)
                {
                    this.max_pep_length_ = value;
                    NotifyPropertyChanged("Max_pep_length_");
                }
            }
        }

        public Tolerance Precursor_tol_
        {
            get { return precursor_tol_; }
            set
            {
                if (value != this.precursor_tol_)
                {
                    this.precursor_tol_ = value;
                    NotifyPropertyChanged("Precursor_tol_");
                }
            }
        }

        /// <summary>
        /// Formats the tolerance like the others, so a value of 20 with flag 1 gives ±20 ppm.
        /// </summary>
        public string GetStrPreTol()
        {
            string str = "";
            if (precursor_tol_.Tol_value_ == double.NegativeInfinity)
                str = Constants.VALUE_ERROR_;
            else
            {
                str += "±";
                str += precursor_tol_.Tol_value_.ToString();
                str += precursor_tol_.Is_ppm_ == 1 ? " ppm" : " Da";
            }
            return str;
        }

        public Tolerance Precursor_search_tol_
        {
            get { return precursor_search_tol_; }
            set
            {
                if (value != this.precursor_search_tol_)
                {
                    this.precursor_search_tol_ = value;
                    NotifyPropertyChanged("Precursor_search_tol_");
                }
            }
        }

        public Tolerance Precursor_filter_tol_
        {
            get { return precursor_filter_tol_; }
            set
            {
                if (value != this.precursor_filter_tol_)
                {
                    this.precursor_filter_tol_ = value;
                    NotifyPropertyChanged("Precursor_filter_tol_");
                }
            }
        }
        
        /// <summary>
        /// Derives the search tolerance in place: the unit is copied from the filter tolerance, and
        /// the value is filter + min(filter × (ratio − 1), cap). With 10 ppm and ratio 2 this gives
        /// 10 + min(10, 10) = 20 ppm; 20 ppm gives 20 + min(20, 10) = 30 ppm; 0.2 Da gives 0.2 +
        /// min(0.2, 0.5) = 0.4 Da. It edits the existing Tolerance object, so no PropertyChanged is
        /// raised.
        /// </summary>
        public void UpdataPrucursorSearchTol()
        {
            relax_tol_max_ = Precursor_filter_tol_.Is_ppm_ == 1 ? RELAX_TOL_MAX_PPM_ : RELAX_TOL_MAX_DA_;
            Precursor_search_tol_.Is_ppm_ = this.Precursor_filter_tol_.Is_ppm_;
            precursor_search_tol_.Tol_value_ = Precursor_filter_tol_.Tol_value_ + Math.Min(Precursor_filter_tol_.Tol_value_ * (this.relax_tol_ratio_ - 1), relax_tol_max_);
        }

        public string GetStrPreFilterTol()
        {
            string str = "";
            if (precursor_filter_tol_.Tol_value_ == double.NegativeInfinity)
                str = Constants.VALUE_ERROR_;
            else
            {
                // Refreshes the search tolerance first so the text matches the current filter
                // tolerance. With the defaults the result reads "±10 ppm (±20 ppm search to
                // correct systematic error, then ±10 ppm filter.)".
                UpdataPrucursorSearchTol();

                var filter_str = "±";
                filter_str += precursor_filter_tol_.Tol_value_.ToString();
                filter_str += precursor_filter_tol_.Is_ppm_ == 1 ? " ppm" : " Da";

                var search_str = "±";
                search_str += precursor_search_tol_.Tol_value_.ToString();
                search_str += precursor_search_tol_.Is_ppm_ == 1 ? " ppm" : " Da";

                str = filter_str + " (" + search_str + " search";
                str += " to correct systematic error, then ";
                str += filter_str + " filter.)";
            }
            return str;
        }

        public Tolerance Fragment_tol_
        {
            get { return fragment_tol_; }
            set
            {
                if (value != this.fragment_tol_)
                {
                    this.fragment_tol_ = value;
                    NotifyPropertyChanged("Fragment_tol_");
                }
            }
        }

        public string GetStrFragTol()
        {
            string str = "";
            if (fragment_tol_.Tol_value_ == double.NegativeInfinity)
                str = Constants.VALUE_ERROR_;
            else
            {
                str += "±";
                str += fragment_tol_.Tol_value_.ToString();
                str += fragment_tol_.Is_ppm_ == 1 ? " ppm" : " Da";
            }
            return str;
        }

        public string GetPepMassRange()
        {
            string str = "";
            // Equal bounds pass and only a minimum above the maximum is an error; the defaults
            // give "[600 , 6000]".
            if (min_pep_mass_ > max_pep_mass_)
                str = Constants.VALUE_ERROR_;
            else
            {
                str = "[" + min_pep_mass_.ToString() + " , " + max_pep_mass_.ToString() + "]";
            }
            return str;
        }

        public string GetPepLengthRange()
        {
            string str = "";
            // Same rule as the mass range; the defaults give "[6 , 60]".
            if (min_pep_length_ > max_pep_length_)
                str = Constants.VALUE_ERROR_;
            else
            {
                str = "[" + min_pep_length_.ToString() + " , " + max_pep_length_.ToString() + "]";
            }
            return str;
        }

        public ObservableCollection<string> All_dbs_
        {
            get
            {
                return all_dbs_;
            }

            set
            {
                all_dbs_ = value;
            }
        }

        public int Db_index_
        {
            get
            {
                return db_index_;
            }

            set
            {
                if (value != this.db_index_)
                {
                    this.db_index_ = value;
                    NotifyPropertyChanged("Db_index_");
                }
            }
        }

        public string GetStrDbName()
        {
            // Matches LoadDB, where the final list entry is not counted as a database. An index is
            // accepted only when another entry follows it, so with a single entry every index
            // fails.
            if (db_index_ >= 0 && db_index_ + 1 < all_dbs_.Count)
            {
                return all_dbs_[db_index_];
            }
            else
            {
                return Constants.VALUE_ERROR_;
            }
        }

        public ObservableCollection<string> All_enzymes_
        {
            get
            {
                return all_enzymes_;
            }

            set
            {
                all_enzymes_ = value;
            }
        }

        public int Enzyme_index_
        {
            get
            {
                return enzyme_index_;
            }

            set
            {
                if (value != enzyme_index_)
                {
                    enzyme_index_ = value;
                    NotifyPropertyChanged("Enzyme_index_");
                }
            }
        }

        public string GetStrEnzymeName()
        {
            // Checks both bounds, so -1 from a failed lookup, or any index into an empty list,
            // yields the error text.
            if (enzyme_index_ >= 0 && enzyme_index_ < all_enzymes_.Count)
                return all_enzymes_[enzyme_index_];
            else
                return Constants.VALUE_ERROR_;
        }

        private static ObservableCollection<string> CopyList(ObservableCollection<string> source)
        {
            return source == null ? null : new ObservableCollection<string>(source);
        }

        private static Tolerance CopyTol(Tolerance source)
        {
            if (source == null)
                return null;
            return new Tolerance(source.Tol_value_, source.Is_ppm_);
        }

        /// <summary>
        /// MemberwiseClone alone would leave the clone sharing tolerances and lists, so edits to
        /// one would show in the other. Each is therefore replaced by a copy, and the event is
        /// cleared so the clone starts with no subscribers.
        /// </summary>
        public SearchParam DeepClone()
        {
            SearchParam clone = (SearchParam)this.MemberwiseClone();
            clone.PropertyChanged = null;
            clone.precursor_tol_ = CopyTol(precursor_tol_);
            clone.precursor_search_tol_ = CopyTol(precursor_search_tol_);
            clone.precursor_filter_tol_ = CopyTol(precursor_filter_tol_);
            clone.fragment_tol_ = CopyTol(fragment_tol_);
            clone.all_dbs_ = CopyList(all_dbs_);
            clone.all_enzymes_ = CopyList(all_enzymes_);
            clone.all_mods_ = CopyList(all_mods_);
            clone.fix_mods_ = CopyList(fix_mods_);
            clone.var_mods_ = CopyList(var_mods_);
            return clone;
        }

        /// <summary>
        /// These list properties expose the live collection and replace it without notification;
        /// LoadMods clears them through both the field and the property.
        /// </summary>
        public ObservableCollection<string> All_mods_
        {
            get
            {
                return all_mods_;
            }

            set
            {
                all_mods_ = value;
            }
        }

        public ObservableCollection<string> Fix_mods_
        {
            get
            {
                return fix_mods_;
            }

            set
            {
                fix_mods_ = value;
            }
        }

        public ObservableCollection<string> Var_mods_
        {
            get
            {
                return var_mods_;
            }

            set
            {
                var_mods_ = value;
            }
        }
    }
}
