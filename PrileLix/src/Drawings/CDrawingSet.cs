/*
 * Maps drawing-set rows in the local SQLite table tDrawingSets for data binding. IsActive drives
 * both NameColor, a colour computed for showing the set name and never stored, and the
 * ActiveSetsOnly filter in CDrawingRevision.GetFromStorage, which matches revisions to sets
 * through their drawing's SetID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Xamarin.Forms;
using SQLite;

using PrileLix.Utility;

namespace PrileLix.Drawings
{
  [Table("tDrawingSets")]
  public class CDrawingSet : INotifyPropertyChanged
  {
    [PrimaryKey, AutoIncrement, Column("_id")]
    public int? SQLiteID { get; set; }
    [Unique]
    public int? SetID { get; set; }
    public bool Deleted { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsActive { get; set; }

    // Job comes from the API endpoint
    public string Job { get; set; } = "";
    // Name comes from the API endpoint
    public string Name { get; set; } = "";
    // Date comes from the API endpoint
    public DateTime Date { get; set; } = new DateTime(1900, 1, 1);
    [Ignore]
    public Color NameColor
    {
      get
      {
        // Inactive sets show red and active ones grey; the empty set that a revision gets when no
        // set matches has IsActive false, so it shows red.
        if(!this.IsActive)
        {
          return Color.FromHex("#FF0000");
        }
        return Color.FromHex("#606060");
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public void TriggerAllPropertiesChanged()
    {
      // With no subscriber, raising the event throws into the empty catch, so the call does
      // nothing.
      try
      {
        // Anything that binds to any property should rebind to itself
        this.PropertyChanged(this, new PropertyChangedEventArgs(null));
      }
      catch
      {
      }
    }

    public static List<CDrawingSet> GetFromStorage()
    {
      List<CDrawingSet> Result = new List<CDrawingSet>();

      SQLiteConnection DBConnection = CSQLite.GetSQLiteConnectionObject();
      // Creates the table when it is missing; every row is returned, including inactive and
      // deleted sets.
      DBConnection.CreateTable<CDrawingSet>();
      Result = DBConnection.Table<CDrawingSet>().ToList();

      return Result;
    }
  }
}
