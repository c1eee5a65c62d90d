/*
 * Filter settings for CDrawingRevision.GetFromStorage; zero ids and an empty Job apply no filter,
 * and the false flags exclude superseded and unpublished revisions.
 */
using SQLite;
using Xamarin.Forms;
using Raygun4Xamarin.Forms;
using Newtonsoft.Json;

using PrileLix;
using PrileLix.Model;

namespace PrileLix.Drawings
{
  public class CDrawingRevisionSearchCriteria
  {
    public int RevisionID = 0;
    public int SQLiteID = 0;
    public bool IncludeSuperceded = false;
    public bool IncludeUnpublished = false;
    public bool ActiveSetsOnly = false;
    public string Job = "";
  }
}
