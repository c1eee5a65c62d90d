/*
 * Represents an area stored in the tAreas SQLite table, holding a list of area items and a
 * currently selected item for data binding. The item list, selected item and index are not stored
 * as table columns, and the list is written to JSON under the name "Items". Assigning AreaItems,
 * or a non-null SelectedAreaItem, raises PropertyChanged so bound views refresh.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace PrileLix.Punchlist
{
    [Table("tAreas")]
    public class CArea : INotifyPropertyChanged, ICloneable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [PrimaryKey, AutoIncrement, Column("_id")]
        public int SQLiteID { get; set; }
        public int ProjectID { get; set; }
        public int AreaID { get; set; }
        public int AreaNumber { get; set; }

        public bool Deleted { get; set; }

        public string AreaName { get; set; } = "";

        [SQLite.Ignore]
        private List<CAreaItem> areaItems { get; set; } = new List<CAreaItem>();

        [SQLite.Ignore]
        [JsonProperty(PropertyName = "Items")]
        public List<CAreaItem> AreaItems
        {
            get => areaItems;

            set
            {
                areaItems = value;
                RaisePropertyChanged("AreaItems");
            }
        }

        [SQLite.Ignore]
        private CAreaItem selectedAreaItem { get; set; } = new CAreaItem();

        [SQLite.Ignore]
        public CAreaItem SelectedAreaItem
        {
            get => selectedAreaItem;

            set
            {
                // A null assignment is ignored, so the previous selection stays and no change
                // event is raised.
                if (value != null)
                {
                    selectedAreaItem = value;
                    RaisePropertyChanged("SelectedAreaItem");
                }
            }
        }

        [SQLite.Ignore]
        public int SelectedAreaItemIndex { get; set; } = -1;

        protected void RaisePropertyChanged(string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public object Clone()
        {
            // MemberwiseClone is shallow, so the copy shares the same AreaItems list,
            // SelectedAreaItem object and PropertyChanged handlers as the original.
            return this.MemberwiseClone();
        }
    } // Class - CArea

} // Namespace - PrileLix.Punchlist
