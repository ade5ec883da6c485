/*
 * Holds a quantitation labelling choice: a type index, a multiplicity index, and light, medium and
 * heavy slots holding label names. The slots are filled from a pool of names, and a name-to-value
 * table is loaded with the pool through ConfigHelper. A fresh instance has type and multiplicity
 * 0, the pool's first name in the medium slot, and empty light and heavy slots. GetAttributes
 * turns the choice into display rows. GetpLinkQuantStr writes a label count followed by names
 * separated by '|', and GetpQuantQuantStr writes the same shape with each name replaced by its
 * table value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using pLink.SDK;
using Attribute = pLink.SDK.Attribute;

namespace pLink.Quantitation
{
    class QuantParam : INotifyPropertyChanged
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
        /// Only element 0 of each slot is read. The string builders index it directly, so the slots
        /// their type needs must be non-empty or they throw.
        /// </summary>
        ObservableCollection<string> light_labels_ = new ObservableCollection<string>();
        ObservableCollection<string> medium_labels_ = new ObservableCollection<string>();
        ObservableCollection<string> heavy_labels_ = new ObservableCollection<string>();
        ObservableCollection<string> all_labels_ = new ObservableCollection<string>();
        /// <summary>
        /// Maps each label name to the text GetpQuantQuantStr writes. A slot name missing from this
        /// table makes that method throw KeyNotFoundException.
        /// </summary>
        public Dictionary<string, string> hash_labels_ = new Dictionary<string, string>();

        public QuantParam()
        {
            SetDefaultValues();
        }

        /// <summary>
        /// Order matters: LoadLabels runs first because it empties every slot and refills
        /// all_labels_, and the last two lines then read all_labels_[0]. An empty pool makes that
        /// read throw.
        /// </summary>
        public void SetDefaultValues()
        {
            //labels--need labels before filelist
            LoadLabels();

            // Both the field and the property are set. The field write means the setter sees no
            // change, so these resets raise no notification.
            quant_type_ = 0; Quant_type_ = 0;

            multiplicity_index_ = 0; Multiplicity_index_ = 0;
            //labels
            medium_labels_.Add(all_labels_[0]);
            // Removing the moved name keeps it from appearing both in the pool and in the medium
            // slot.
            all_labels_.RemoveAt(0);
        }

        /// <summary>
        /// Empties all three slots, the pool and the name table, then lets ConfigHelper refill
        /// all_labels_ and hash_labels_ by ref. Run on its own it leaves the medium slot empty;
        /// SetDefaultValues fills it afterwards.
        /// </summary>
        public void LoadLabels()
        {
            light_labels_.Clear(); Light_labels_.Clear();
            medium_labels_.Clear(); Medium_labels_.Clear();
            heavy_labels_.Clear(); Heavy_labels_.Clear();
            all_labels_.Clear(); All_labels_.Clear();
            hash_labels_.Clear();

            ConfigHelper.LoadLabels(ref all_labels_, ref hash_labels_);
        }

        private int quant_type_;
        public int Quant_type_
        {
            get
            {
                return this.quant_type_;
            }

            set
            {
                if (value != this.quant_type_)
                {
                    this.quant_type_ = value;
                    NotifyPropertyChanged("Quant_type_");
                }
            }
        }

        private bool search_n14n15_;
        public bool Search_n14n15_
        {
            get
            {
                return this.search_n14n15_;
            }
            set
            {
                if (value != this.search_n14n15_)
                {
                    this.search_n14n15_ = value;
                    NotifyPropertyChanged("Search_n14n15_");
                }
            }
        }

        /// <summary>
        /// Zero-based: the count written out is multiplicity_index_ + 1, so index 2 stands for
        /// three labels.
        /// </summary>
        private int multiplicity_index_;
        public int Multiplicity_index_
        {
            get
            {
                return this.multiplicity_index_;
            }

            set
            {
                if (value != this.multiplicity_index_)
                {
                    this.multiplicity_index_ = value;
                    NotifyPropertyChanged("Multiplicity_index_");
                }
            }
        }

        public ObservableCollection<string> Light_labels_
        {
            get
            {
                return this.light_labels_;
            }

            set
            {
                if (value != this.light_labels_)
                {
                    this.light_labels_ = value;
                    NotifyPropertyChanged("Light_labels_");
                }
            }
        }

        public ObservableCollection<string> Medium_labels_
        {
            get
            {
                return this.medium_labels_;
            }

            set
            {
                if (value != this.medium_labels_)
                {
                    this.medium_labels_ = value;
                    NotifyPropertyChanged("Medium_labels_");
                }
            }
        }

        public ObservableCollection<string> Heavy_labels_
        {
            get
            {
                return this.heavy_labels_;
            }

            set
            {
                if (value != this.heavy_labels_)
                {
                    this.heavy_labels_ = value;
                    NotifyPropertyChanged("Heavy_labels_");
                }
            }
        }

        public ObservableCollection<string> All_labels_
        {
            get
            {
                return this.all_labels_;
            }

            set
            {
                if (value != this.all_labels_)
                {
                    this.all_labels_ = value;
                    NotifyPropertyChanged("All_labels_");
                }
            }
        }

        /// <summary>
        /// Builds display rows for the current type. The Labeling_15N and Labeling_Leiker branches
        /// check each slot and put VALUE_ERROR_ in place of an empty one, while Labeling_None reads
        /// index 0 directly and needs its slot filled.
        /// </summary>
        public ObservableCollection<Attribute> GetAttributes()
        {
            ObservableCollection<Attribute> attributes = new ObservableCollection<Attribute>();
            switch (quant_type_)
            {
                case (int)Constants.QuantOptions.Labeling_None:
                    {
                        attributes.Add(new Attribute("Quantitation", "Labeling_None"));
                        // Shown one-based, so index 1 is displayed as 2.
                        attributes.Add(new Attribute("Multiplicity", multiplicity_index_ + 1));
                        attributes.Add(new Attribute("Label", medium_labels_[0]));
                        break;
                    }
                case (int)Constants.QuantOptions.Labeling_15N:
                    {
                        attributes.Add(new Attribute("Quantitation", "Labeling_15N"));
                        attributes.Add(new Attribute("Multiplicity", multiplicity_index_ + 1));
                        attributes.Add(new Attribute("Light Label", light_labels_.Count > 0 ? light_labels_[0] : Constants.VALUE_ERROR_));
                        attributes.Add(new Attribute("Heavy Label", heavy_labels_.Count > 0 ? heavy_labels_[0] : Constants.VALUE_ERROR_));
                        break;
                    }
                case (int)Constants.QuantOptions.Labeling_Leiker:
                    {
                        attributes.Add(new Attribute("Quantitation", "Labeling_Leiker etc."));
                        attributes.Add(new Attribute("Multiplicity", multiplicity_index_ + 1));
                        if (light_labels_.Count > 0)
                            attributes.Add(new Attribute("Light Label", light_labels_[0]));
                        else
                            attributes.Add(new Attribute("Light Label", Constants.VALUE_ERROR_));
                        // A medium row is added only for three labels, that is multiplicity index
                        // 2; otherwise the rows are light and heavy only.
                        if (multiplicity_index_ + 1 == 3)
                        {
                            if(medium_labels_.Count > 0)
                                attributes.Add(new Attribute("Medium Label", medium_labels_[0]));
                            else
                                attributes.Add(new Attribute("Medium Label", Constants.VALUE_ERROR_));
                        }
                        if (heavy_labels_.Count > 0)
                            attributes.Add(new Attribute("Heavy Label", heavy_labels_[0]));
                        else
                            attributes.Add(new Attribute("Heavy Label", Constants.VALUE_ERROR_));
                        break;
                    }
                default:
                    {
                        // An unknown type yields a single row holding the placeholder.
                        attributes.Add(new Attribute("Quantitation", Constants.VALUE_ERROR_));
                        break;
                    }
            }
            return attributes;
        }

        /// <summary>
        /// Writes the label count and then the label names joined by '|'. For example,
        /// Labeling_Leiker with multiplicity index 2 and slots L, M and H gives "3|L|M|H", and any
        /// other Leiker multiplicity gives "2|L|H". Labeling_15N always writes two names whatever
        /// the multiplicity.
        /// </summary>
        public string GetpLinkQuantStr() //for pLink (Conventional + pQuant) parameter list
        {
            switch (quant_type_)
            {
                case (int)Constants.QuantOptions.Labeling_None: return "1|" + medium_labels_[0];
                case (int)Constants.QuantOptions.Labeling_15N: return "2|" + light_labels_[0] + "|" + heavy_labels_[0];
                case (int)Constants.QuantOptions.Labeling_Leiker: 
                    {
                        if (multiplicity_index_ + 1 == 3)
                            return "3|"+light_labels_[0]+"|"+medium_labels_[0]+"|"+heavy_labels_[0];
                        else
                            return "2|" + light_labels_[0] + "|" + heavy_labels_[0];
                    }
                // An unknown type writes a single placeholder entry.
                default: return "1|None";
            }
        }
        /// <summary>
        /// Same count-then-labels layout as GetpLinkQuantStr, but each name is first looked up in
        /// hash_labels_. For example, Labeling_None with medium name X mapped to V gives "1|V|".
        /// The method throws if a needed slot is empty or its name has no table entry.
        /// </summary>
        public string GetpQuantQuantStr() //for pQuant
        {
            switch (quant_type_)
            {
                case (int)Constants.QuantOptions.Labeling_None:
                    return "1|" + hash_labels_[medium_labels_[0]] + "|";
                case (int)Constants.QuantOptions.Labeling_15N:
                    return "2|" + hash_labels_[light_labels_[0]] + "|" + hash_labels_[heavy_labels_[0]] + "|";
                case (int)Constants.QuantOptions.Labeling_Leiker:
                    {
                        if (multiplicity_index_ + 1 == 3)
                            return "3|" + hash_labels_[light_labels_[0]] + "|" + hash_labels_[medium_labels_[0]] + "|" + hash_labels_[heavy_labels_[0]] + "|";
                        else
                            return "2|" + hash_labels_[light_labels_[0]] + "|" + hash_labels_[heavy_labels_[0]] + "|";
                    }
                default: return "1|none|";
            }
        }
    }
}
