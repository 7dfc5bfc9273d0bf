using System;

namespace WELRORA.UtilsManaged
{
    /// <summary>
    /// Dates and times in the Clarion standard form the tool memory uses: a date is the number
    /// of days since 28 December 1800, a time the number of hundredths of a second since
    /// midnight plus one (0 means no time and reads as midnight).
    /// </summary>
    public static class ClarionDateTime
    {
        static readonly DateTime Epoch = new DateTime(1800, 12, 28);

        const long TicksPerHundredth = TimeSpan.TicksPerMillisecond * 10;

        public static DateTime FromClarionDateField(long dateField)
        {
            return Epoch.AddDays(dateField);
        }

        /// <summary>
        /// The date part only; the time of day is dropped.
        /// </summary>
        public static long ToClarionDateField(DateTime date)
        {
            return (date.Date - Epoch).Days;
        }

        public static DateTime FromClarionDateAndTimeFields(long dateField, long timeField)
        {
            DateTime date = FromClarionDateField(dateField);
            return timeField > 0 ? date.AddTicks((timeField - 1) * TicksPerHundredth) : date;
        }

        /// <summary>
        /// Splits the moment into its date and its time to the hundredth of a second.
        /// </summary>
        public static void ToClarionDateAndTimeField(DateTime dateTime, out uint dateField, out uint timeField)
        {
            dateField = (uint)ToClarionDateField(dateTime);
            timeField = (uint)(dateTime.TimeOfDay.Ticks / TicksPerHundredth) + 1;
        }
    }
}
