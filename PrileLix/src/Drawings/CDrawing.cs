/*
 * Maps drawing rows in the local SQLite table tDrawings and exposes them for data binding.
 * GetFromStorage returns every stored row, and CDrawingRevision.GetFromStorage uses that list to
 * attach a drawing to each revision by DrawingID, then reads DisciplineID and SetID from it to
 * find the revision's discipline and set.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using System.Net.Http;
using SQLite;
using Xamarin.Forms;
using Raygun4Xamarin.Forms;
using Newtonsoft.Json;

using PrileLix;
using PrileLix.Model;
using PrileLix.Utility;
using Task = System.Threading.Tasks.Task;

namespace PrileLix.Drawings
{
  [Table("tDrawings")]
  public class CDrawing : INotifyPropertyChanged
  {
    [PrimaryKey, AutoIncrement, Column("_id")]
    public int? SQLiteID { get; set; }
    [Unique]
    public int? DrawingID { get; set; }
    public int SetID { get; set; }
    public int DisciplineID { get; set; }
    public bool Deleted { get; set; }

    // Job comes from the API endpoint
    public string Job { get; set; } = "";
    // Number comes from the API endpoint
    public string Number { get; set; } = "";
    // Name comes from the API endpoint
    public string Name { get; set; } = "";

    public event PropertyChangedEventHandler PropertyChanged;
    public void TriggerAllPropertiesChanged()
    {
      // With no subscriber the null event throws and the empty catch absorbs it, so the call is
      // then a no-op; a null property name tells bindings that every property changed.
      try
      {
        // Anything that binds to any property should rebind to itself
        this.PropertyChanged(this, new PropertyChangedEventArgs(null));
      }
      catch
      {
      }
    }

    #region Static DB Stuff
    public static List<CDrawing> GetFromStorage()
    {
      List<CDrawing> Result = new List<CDrawing>();

      SQLiteConnection DBConnection = CSQLite.GetSQLiteConnectionObject();
      // CreateTable makes the table when it is missing, so the read also works on a fresh
      // database; rows flagged Deleted are returned too.
      DBConnection.CreateTable<CDrawing>();
      Result = DBConnection.Table<CDrawing>().ToList();

      return Result;
    }
    #endregion
  }
}
