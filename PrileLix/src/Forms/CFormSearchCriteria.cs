/*
 * Holds the search filters for forms as public fields, with defaults of zero ids, an empty job,
 * empty id and status lists, owner-only on and no timeout.
 */
using System;
using System.Collections.Generic;

namespace PrileLix.Forms
{
    public class CFormSearchCriteria
    {
        public int SQLiteFormID = 0;
        public int FormID = 0;
        public List<int> FormIDs = new List<int>();
        public int TemplateID = 0;
        public int TemplateCategoryID = 0;
        public bool PrepareDataForSync = false;
        public string Job = "";
        public bool OwnedByUserOnly = true;
        public List<CForm.eStatus> StatusList = new List<CForm.eStatus>();
        public TimeSpan? TimeoutLimit;
    }
}
