/*
 * Supplies the statuses offered for selection. Each status is paired with its label from
 * CDeficiency.GetStatusText, so picker text matches the status text shown elsewhere.
 */
using System.Collections.Generic;

namespace PrileLix.Punchlist
{
    /// <summary>
    /// One selectable entry: a status value and its display label.
    /// </summary>
    public class CDeficiencyStatusOption
    {
        public string DisplayName { get; set; }
        public CDeficiency.eDeficiencyStatus Status { get; set; }

        /// <summary>
        /// Builds a new list on each call, holding eight of the ten statuses in enum order.
        /// PENDING_REINSPECTION and MERGED are left out, so a record already in either of them has
        /// no matching entry.
        /// </summary>
        public static List<CDeficiencyStatusOption> GetStatusOptionList()
        {
            return new List<CDeficiencyStatusOption>()
            {
                new CDeficiencyStatusOption { DisplayName = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.NEW), Status = CDeficiency.eDeficiencyStatus.NEW },
                new CDeficiencyStatusOption { DisplayName = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.OPEN), Status = CDeficiency.eDeficiencyStatus.OPEN },
                new CDeficiencyStatusOption { DisplayName = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.ISSUED_TO_TRADE), Status = CDeficiency.eDeficiencyStatus.ISSUED_TO_TRADE },
                new CDeficiencyStatusOption { DisplayName = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.UNFINISHED_WORK), Status = CDeficiency.eDeficiencyStatus.UNFINISHED_WORK },
                new CDeficiencyStatusOption { DisplayName = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.WARRANTY_WORK), Status = CDeficiency.eDeficiencyStatus.WARRANTY_WORK },
                new CDeficiencyStatusOption { DisplayName = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.OWNER_REVIEW), Status = CDeficiency.eDeficiencyStatus.OWNER_REVIEW },
                new CDeficiencyStatusOption { DisplayName = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.CLOSED), Status = CDeficiency.eDeficiencyStatus.CLOSED },
                new CDeficiencyStatusOption { DisplayName = CDeficiency.GetStatusText(CDeficiency.eDeficiencyStatus.VOID), Status = CDeficiency.eDeficiencyStatus.VOID }
            };
        }
    }
}
