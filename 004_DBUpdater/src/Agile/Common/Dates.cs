using System;

namespace Agile.Common
{
    public static class Dates
    {
        /// <summary>
        /// Stands for a date that has not been set.
        /// </summary>
        public static readonly DateTime NullDate = DateTime.MinValue;

        /// <summary>
        /// True when both fall on the same calendar day, whatever the time.
        /// </summary>
        public static bool SameDate(this DateTime date, DateTime other)
        {
            return date.Date == other.Date;
        }
    }
}
