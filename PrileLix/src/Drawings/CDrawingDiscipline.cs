using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Xamarin.Forms;
using SQLite;

using PrileLix.Utility;

namespace PrileLix.Drawings
{
  [Table("tDrawingDisciplines")]
  public class CDrawingDiscipline : INotifyPropertyChanged
  {
    [PrimaryKey, AutoIncrement, Column("_id")]
    public int? SQLiteID { get; set; }
    /// <summary>
    /// Unique, so InsertOrReplace replaces the existing row for the same DisciplineID.
    /// </summary>
    [Unique]
    public int? DisciplineID { get; set; }
    public bool Deleted { get; set; }
    public int DisplayOrder { get; set; }

    // Job comes from the API endpoint
    public string Job { get; set; } = "";
    // Name comes from the API endpoint
    public string Name { get; set; } = "";
    // Prefix comes from the API endpoint
    public string Prefix { get; set; } = "";

    public event PropertyChangedEventHandler PropertyChanged;
    public void TriggerAllPropertiesChanged()
    {
      // Throws when there are no subscribers. The empty catch swallows that and any handler
      // exception.
      try
      {
        // Anything that binds to any property should rebind to itself
        this.PropertyChanged(this, new PropertyChangedEventArgs(null));
      }
      catch
      {
      }
    }

    public static List<CDrawingDiscipline> GetFromStorage()
    {
      List<CDrawingDiscipline> Result = new List<CDrawingDiscipline>();

      SQLiteConnection DBConnection = CSQLite.GetSQLiteConnectionObject();
      // The table is created if it is missing. This returns every row, including Deleted ones,
      // without a Job filter.
      DBConnection.CreateTable<CDrawingDiscipline>();
      Result = DBConnection.Table<CDrawingDiscipline>().ToList();

      return Result;
    }
  }
}
