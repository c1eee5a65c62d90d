/*
 * Pairs each of four NCR dispositions with its display text from CDeficiency.GetDispositionText,
 * for use as selectable options.
 */
using System.Collections.Generic;

namespace PrileLix.Punchlist
{
    public class CNCRDispositionOption
    {
        public string DisplayName { get; set; }
        public CDeficiency.eDisposition Disposition { get; set; }

        /// <summary>
        /// A new list is built on every call, so a caller can change its copy without affecting the
        /// lists other callers receive.
        /// </summary>
        public static List<CNCRDispositionOption> GetDispositionOptionList()
        {
            return new List<CNCRDispositionOption>
            {
                new CNCRDispositionOption { DisplayName = CDeficiency.GetDispositionText(CDeficiency.eDisposition.REJECT), Disposition = CDeficiency.eDisposition.REJECT },
                new CNCRDispositionOption { DisplayName = CDeficiency.GetDispositionText(CDeficiency.eDisposition.USE_AS_IS), Disposition = CDeficiency.eDisposition.USE_AS_IS },
                new CNCRDispositionOption { DisplayName = CDeficiency.GetDispositionText(CDeficiency.eDisposition.REPAIR_WORK), Disposition = CDeficiency.eDisposition.REPAIR_WORK },
                new CNCRDispositionOption { DisplayName = CDeficiency.GetDispositionText(CDeficiency.eDisposition.RETURN_TO_SUPPLIER), Disposition = CDeficiency.eDisposition.RETURN_TO_SUPPLIER },
            };
        }
    }
}
