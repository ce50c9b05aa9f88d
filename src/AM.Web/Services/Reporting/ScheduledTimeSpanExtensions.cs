using System;
using System.Globalization;

namespace AM.Web.Services.Reporting
{
    public static class ScheduledTimeSpanExtensions
    {
        /// <summary>
        /// The time from now until the next time the server's clock shows the time of day "H:mm:ss".
        /// </summary>
        public static TimeSpan ToScheduledTimeSpan(this string timeOfDay)
        {
            var now = DateTime.Now;
            var next = now.Date + TimeSpan.Parse(timeOfDay, CultureInfo.InvariantCulture);
            // At exactly the given time the delay is zero. Example: at 05:00 with "4:00:00" the
            // next run is tomorrow at 04:00, a delay of 23 hours.
            if (next < now)
            {
                next = next.AddDays(1);
            }

            return next - now;
        }
    }
}
