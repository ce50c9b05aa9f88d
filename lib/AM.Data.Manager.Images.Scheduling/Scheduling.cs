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

        public static IEnumerable<DayOfWeek> ConvertFromString(string weekDays)
        {
            return ConvertToEnumList(weekDays);
        }
    }

    public interface IImageCreationTrigger
    {
        /// <summary>
        /// Whether a build is due in the minute of the given (UTC) time.
        /// </summary>
        bool ShouldRun(DateTime now);
    }

    /// <summary>
    /// Makes the trigger of a recipe's schedule: once at its start time, or from its start time at the same time of day
    /// every <see cref="Recurrence"/> days, or on the week days of every <see cref="Recurrence"/> weeks.
    /// </summary>
    public class ImageCreationTriggerFactory
    {
        public DateTime StartTime { get; set; }

        public TaskRegularity Regularity { get; set; }

        public short Recurrence { get; set; }

        public IEnumerable<DayOfWeek> WeekDays { get; set; }

        public IImageCreationTrigger NewInstance()
        {
            return new Trigger(this);
        }

        private class Trigger : IImageCreationTrigger
        {
            private readonly ImageCreationTriggerFactory _schedule;

            public Trigger(ImageCreationTriggerFactory schedule)
            {
                _schedule = schedule;
            }

            public bool ShouldRun(DateTime now)
            {
                var start = Minute(_schedule.StartTime);
                now = Minute(now);
                var every = Math.Max(1, (int)_schedule.Recurrence);
                if (now < start || now.TimeOfDay != start.TimeOfDay)
                {
                    return false;
                }

                switch (_schedule.Regularity)
                {
                    case TaskRegularity.OneTime:
                        return now == start;
                    case TaskRegularity.Daily:
                        return (now.Date - start.Date).Days % every == 0;
                    default:
                        var weeks = (now.Date.AddDays(-(int)now.DayOfWeek) - start.Date.AddDays(-(int)start.DayOfWeek)).Days / 7;
                        return weeks % every == 0 && (_schedule.WeekDays ?? Enumerable.Empty<DayOfWeek>()).Contains(now.DayOfWeek);
                }
            }

            private static DateTime Minute(DateTime time)
            {
                return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
            }
        }
    }
}
