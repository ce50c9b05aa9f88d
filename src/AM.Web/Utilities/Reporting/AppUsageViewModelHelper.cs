/*
 * Turns application-usage records for a time range into per-application view models with totals,
 * distinct user counts, a tendency against a comparison range and a bucketed chart. One path takes
 * raw usage events with a TimeFrame and sorts by use count. The other takes daily summary rows for
 * any range and keeps grouping order. GetPrecision sets the bucket count, and GetChartData splits
 * the range into that many equal steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Reporting.AppUsage.Types.Common;
using AM.Reporting.Summary;
using AM.Web.ViewModels.Reporting.AppUsage;
using AutomationMachine.Data;

namespace AM.Web.Utilities.Reporting
{
	public static class AppUsageViewModelHelper
	{
		public static AppUsagesViewModel CreateAppUsagesViewModel(List<AppUsageModel> dtapUsages,
			List<AppUsageModel> previousDtapUsages, DateTime displayTimeFrameStartTime,
			DateTime displayTimeFrameEndTime, TimeFrame timeFrame)
		{
			return new AppUsagesViewModel
			{
				Usages = ToViewModel(
						dtapUsages,
						previousDtapUsages,
						displayTimeFrameStartTime,
						displayTimeFrameEndTime,
						GetPrecision(timeFrame))
					.OrderByDescending(au => au.NumberOfUse)
					.ToList()
			};
		}

		private static List<AppUsageViewModel> ToViewModel(List<AppUsageModel> dtapUsages,
			List<AppUsageModel> previousDtapUsages, DateTime dateFrom, DateTime dateTo, int precision)
		{
			var result = new List<AppUsageViewModel>();

			// Each distinct process name gets one view model, and each pass rescans the whole list
			// for that name.
			var processesNames = dtapUsages.DistinctBy(r => r.ProcessName).Select(r => r.ProcessName);

			foreach (var processName in processesNames)
			{
				var processUsages = dtapUsages.Where(u => u.ProcessName == processName);

				var comparableUsages = processUsages as AppUsageModel[] ?? processUsages.ToArray();

				// Users are distinct user names, and uses are raw record counts. As an example of
				// tendency, 12 uses now against 5 in the comparison list gives +7.
				var users = comparableUsages.GroupBy(u => u.UserName).Count();
				var numberOfUse = comparableUsages.Length;
				var previousUsagesCount = previousDtapUsages.Count(u => u.ProcessName == processName);

				var usageViewModel = new AppUsageViewModel
				{
					ExecutableName = processName,
					ProcessPath = processUsages.FirstOrDefault()?.ProcessPath,
					NumberOfUse = numberOfUse,
					NumberOfUsers = users,
					ChartData = GetChartData(comparableUsages, precision, dateFrom, dateTo),
					Tendency = numberOfUse - previousUsagesCount
				};

				result.Add(usageViewModel);

			}

			return result;
		}

		public static List<AppUsageViewModel> ToViewModel(
			List<ApplicationUsageSummaryDbModel> displayTimeFrameUsages,
			List<ApplicationUsageSummaryDbModel> comparisonTimeFrameUsages, DateTime dateFrom, DateTime dateTo)
		{
			var result = new List<AppUsageViewModel>();

			var processes = displayTimeFrameUsages
				.GroupBy(u => u.ApplicationName)
				.Select(g => new
				{
					ApplicationName = g.Key,
					Usages = g.ToList()
				});

			var precision = GetPrecision(dateTo - dateFrom);

			foreach (var process in processes)
			{
				var previousUsagesCount = comparisonTimeFrameUsages
					.Where(u => u.ApplicationName == process.ApplicationName)
					.Sum(u => u.NumberOfUses);

				var usages = process.Usages.Sum(u => u.NumberOfUses);

				// UserIds holds ';'-separated ids per row, deduplicated across rows, so "a;b" and
				// "b;c" count as 3 users.
				var usageViewModel = new AppUsageViewModel
				{
					ExecutableName = process.ApplicationName,
					ProcessPath = process.Usages.First().ApplicationPath,
					NumberOfUsers = process.Usages.SelectMany(u => u.UserIds.Split(';')).Distinct().Count(),
					NumberOfUse = usages,
					Tendency = usages - previousUsagesCount,
					ChartData = GetChartData(process.Usages, precision, dateFrom, dateTo)
				};
				result.Add(usageViewModel);
			}

			return result;
		}

		public static int GetPrecision(TimeFrame timeFrame)
		{
			// Bucket counts for the fixed frames: hourly over 8 hours, daily over 7 or 30 days;
			// any other value throws.
			return timeFrame switch
			{
				TimeFrame.EightHours => 8,
				TimeFrame.SevenDays => 7,
				TimeFrame.ThirtyDays => 30,
				_ => throw new ArgumentOutOfRangeException(nameof(timeFrame), timeFrame, null)
			};
		}

		public static int GetPrecision(TimeSpan timeFrame)
		{
			// Up to 31 days gives one bucket per rounded day, so 7.5 days gives 8. Up to a year
			// gives 12 buckets, and longer ranges give one per rounded month. The result is at
			// least 1, so the chart step division never divides by zero.
			if (timeFrame <= TimeSpan.FromDays(31))
			{
				return Math.Max(1, timeFrame.ToTotalDaysInt()); // a range shorter than half a day is one step
			}
			
			if (timeFrame <= TimeSpan.FromDays(365))
			{
				return 12;
			}

			return timeFrame.ToTotalMonths();
		}

		private static int ToTotalHoursInt(this TimeSpan span)
		{
			return (int) Math.Round(span.TotalHours, MidpointRounding.AwayFromZero);
		}

		private static int ToTotalDaysInt(this TimeSpan span)
		{
			return (int) Math.Round(span.TotalDays, MidpointRounding.AwayFromZero);
		}


		public static int GetYears(this TimeSpan timespan)
		{
			// Uses only the whole-day part of the span and truncates, so 730 days gives 1.
			return (int) (timespan.Days / 365.2425);
		}

		public static int ToTotalMonths(this TimeSpan timespan)
		{
			// Divides whole days by the average month length and rounds, so 730 days gives 24.
			return (int) Math.Round(timespan.Days / 30.436875, MidpointRounding.AwayFromZero);
		}

		public static DateTime GetFromDate(TimeFrame timeFrame, DateTime toDate)
		{
			// Start of the frame that ends at toDate, covering the same span
			// GetPrecision(TimeFrame) divides.
			return timeFrame switch
			{
				TimeFrame.EightHours => toDate.AddHours(-8),
				TimeFrame.SevenDays => toDate.AddDays(-7),
				TimeFrame.ThirtyDays => toDate.AddDays(-30),
				_ => throw new ArgumentOutOfRangeException(nameof(timeFrame), timeFrame, null)
			};
		}

		private static ChartData GetChartData(AppUsageModel[] usages, int precision, DateTime dateFrom, DateTime dateTo)
		{
			var result = new ChartData();

			// The step is the range split into precision equal parts in ticks, and bucket i counts
			// events with StartTime in [from + i*step, from + (i+1)*step). For example, 8 hours at
			// precision 8 gives one-hour buckets, so an event 2.5 hours in lands at X=2.
			var step = TimeSpan.FromTicks(dateTo.Subtract(dateFrom).Ticks / precision);
			var fromDate = dateFrom;
			var toDate = dateFrom + step;

			for (var i = 0; i < precision; i++)
			{
				var tempFromDate = fromDate;
				var tempToDate = toDate;
				var count = usages.Count(u => u.StartTime >= tempFromDate && u.StartTime < tempToDate);

				result.Points.Add(new IntegerPoint
				{
					X = i,
					Y = count
				});

				fromDate += step;
				toDate += step;
			}

			return result;
		}

		private static ChartData GetChartData(List<ApplicationUsageSummaryDbModel> usages, int precision, DateTime dateFrom, DateTime dateTo)
		{
			var result = new ChartData();

			var fromDate = dateFrom;

			var step = TimeSpan.FromTicks(dateTo.Subtract(dateFrom).Ticks / precision);
			var tempFromDate = fromDate;
			var tempToDate = fromDate + step;

			for (var i = 0; i < precision; i++)
			{
				// The lower bound is truncated to midnight. For a 7-day range starting at 15:00
				// with one-day steps, bucket 0 starts at midnight of the first day, and the last
				// bucket stops at dateTo rather than at a midnight.
				var date = tempFromDate.Date;
				var count = usages
					.Where(u => u.DateTime >= date && u.DateTime < (i == precision - 1 ? dateTo : tempToDate.Date)) // whole days, each in one step
					.Sum(u => u.NumberOfUses);

				result.Points.Add(new IntegerPoint
				{
					X = i,
					Y = count
				});

				tempFromDate += step;
				tempToDate += step;
			}

			return result;
		}
	}
}
