/*
 * Carries the filters and options for a file attachment search. The enum filters start at NOT_SET,
 * text filters at empty strings and RecordIDs at an empty list.
 */
using System;
using System.Collections.Generic;

namespace PrileLix.Utility
{
	public class CFileAttachmentSearchCriteria
	{
		public CFileAttachment.eRecordType RecordType = CFileAttachment.eRecordType.NOT_SET;
		public CFileAttachment.eDocumentType DocumentType = CFileAttachment.eDocumentType.NOT_SET;
		public int RecordID;
		public int FileID;
		public string Job = "";
		public int SQLiteID;
		public bool WriteToSQLite;
		public bool DownloadImageCache;
		public bool IncludeImagesOnly;
		public string S3GUID = "";
		public List<int> RecordIDs = new List<int>();
		public bool IncludeCurrentVersionOnly = true;
		/// <summary>
		/// Null means no limit was given.
		/// </summary>
		public TimeSpan? TimeoutLimit;
	}
}
