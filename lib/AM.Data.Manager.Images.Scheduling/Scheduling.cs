using System;
using System.Collections.Generic;
using System.Linq;

namespace AM.Data.Manager.Images.Scheduling
{
    /// <summary>
    /// How often a scheduled image build runs (its name is what the Imaging plugin stores).
    /// </summary>
    public enum TaskRegularity
    {
        OneTime,
        Daily,
        Weekly
    }

    /// <summary>
    /// Writes week days as the Imaging plugin stores them ("Monday,Wednesday") and reads them back.
    /// </summary>
    public static class WeekDaysConverter
    {
        public static string ConvertToString(this IEnumerable<DayOfWeek> weekDays)
        {
            return string.Join(",", (weekDays ?? Enumerable.Empty<DayOfWeek>()).Distinct().OrderBy(d => d));
        }

        public static IEnumerable<DayOfWeek> ConvertToEnumList(string weekDays)
        {
            return (weekDays ?? string.Empty)
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(d => Enum.Parse<DayOfWeek>(d, true))
                .ToList();
        }
    }
}
