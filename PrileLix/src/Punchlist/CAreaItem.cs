/*
 * Represents an item row in the tItems SQLite table, with a save method that inserts it through
 * the shared connection from Utility.CSQLite.
 */
using System;
using SQLite;

namespace PrileLix.Punchlist
{
    [Table("tItems")]
    public class CAreaItem
    {
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int SQLiteID { get; set; }

        public int AreaItemID { get; set; }
        public int AreaID { get; set; }

        public bool Deleted { get; set; }

        public string GUID { get; set; } = "";

        public int DeficiencyID { get; set; }
        public string DisplayName { get; set; } = "";

        public int DisplayOrder { get; set; }

        public bool SaveAreaItem()
        {
            bool ret = false;

            SQLiteConnection dbConnection = Utility.CSQLite.GetSQLiteConnectionObject();

            // CreateTable makes sure the table exists before inserting.
            dbConnection.CreateTable<CAreaItem>();

            // A new GUID overwrites any earlier value on each save call.
            GUID = System.Guid.NewGuid().ToString();

            // Insert returns the number of rows added, so any positive count means success.
            ret = dbConnection.Insert(this) > 0;

            return ret;
        }
    } // Class - CAreaItem

} // Namespace - PrileLix.Punchlist
