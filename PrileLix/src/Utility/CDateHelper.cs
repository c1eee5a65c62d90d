/*
 * Converts DateTime values: it shifts a date back by the local time zone offset, and turns a date
 * into milliseconds since the Unix epoch.
 */
using System;

namespace PrileLix.Utility
{
    public class CDateHelper
    {

        //---------------------------------------------------------------------------------------
        // CompensateDateForLocalTimeAdjustment
        //---------------------------------------------------------------------------------------
        public static DateTime CompensateDateForLocalTimeAdjustment(DateTime InputDate)
        {
            DateTime NewDate;
            // Subtracting the local conversion from the input gives the negative offset. In a
            // UTC+2 zone, an unspecified or UTC 10:00 becomes local 12:00, the difference is −2h,
            // and the result is 08:00.
            NewDate = InputDate.Add(InputDate.Subtract(InputDate.ToLocalTime()));

            return NewDate;
        }

        //---------------------------------------------------------------------------------------
        // ReturnDateAsEpochTime
        //---------------------------------------------------------------------------------------
        public static double ReturnDateAsEpochTime(DateTime InputDate)
        {
            // The subtraction ignores Kind, so a local date is measured as if it were UTC. For
            // example, 1970-01-02 00:00 gives 86,400,000.
            double DateTimeAsDouble = (InputDate - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return DateTimeAsDouble;
        }
    }
}
