using System;
using System.Collections.Generic;
using SQLite;
using Xamarin.Forms;
using System.Collections;
using PrileLix.DependencyServices;

namespace PrileLix.Utility
{
	/// <summary>
	/// Holds one shared connection for the app. The first caller creates it, and later callers
	/// reuse it until ClearSQLiteConnectionObject resets it.
	/// </summary>
	public static class CSQLite
	{
		private static SQLiteConnection SQLiteConnectionObject { get; set;}
		public static SQLiteConnection GetSQLiteConnectionObject()
		{
			//Don't re-initialize the conenction if it already exists.
			if ( SQLiteConnectionObject == null )
			{
				// Create opens the file under the external root, or makes it if absent.
				// ProtectionComplete requests the strictest platform file protection for it.
				SQLiteConnectionObject = new SQLiteConnection(DependencyService.Get<IFileUtility>().GetExternalRootPath() + "/" + Settings.SQLITE_FILE_NAME, SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.ProtectionComplete);
				DependencyService.Get<IFileUtility>().SetSkipBackupAttribute( DependencyService.Get<IFileUtility>().GetExternalRootPath() + "/" + Settings.SQLITE_FILE_NAME, true ); // only set the backup flag (do not delete) since this is the main sqlite file
			}
			return SQLiteConnectionObject;
		}
        public static void ClearSQLiteConnectionObject()
        {
            // Only drops the reference, and the next GetSQLiteConnectionObject call opens a new
            // connection. Nothing here closes the old one.
            SQLiteConnectionObject = null;
        }
    }

	public static class CSQLiteConnectionExtensions
	{
		/// <summary>
		/// InsertOrReplaces all specified objects.
		/// </summary>
		/// <param name="connection">
		/// The SQLiteConnection to perform the insert in.
		/// </param>
		/// <param name="objects">
		/// The enumerable objects to insert.
		/// </param>
		/// <param name="runInTransaction">
		/// A boolean indicating if the inserts should be wrapped in a transaction.
		/// </param>
		/// <returns>
		/// The number of rows added to the table.
		/// </returns>
		public static int InsertOrReplaceAll(this SQLiteConnection connection, System.Collections.IEnumerable objects, bool runInTransaction=true)
		{
			var c = 0; //number of rows affected
			if (objects == null)
				return c; //if we pass in a null list, its ok, just reutnr
			// In a transaction a failing insert rolls back the whole batch. Without one, rows
			// written before the failure stay.
			if (runInTransaction)
				connection.RunInTransaction(() => {
					foreach (var r in objects)
					{
						// The type comes from each row, so a mixed list goes into each row's own
						// table. c sums the counts each insert reports.
						c += connection.Insert(r, "OR REPLACE", SQLite.Orm.GetType(r));
					}
				});
			else
				foreach (var r in objects)
				{
					c += connection.Insert(r, "OR REPLACE", SQLite.Orm.GetType(r));
				}
			return c;
		}
	}
}
