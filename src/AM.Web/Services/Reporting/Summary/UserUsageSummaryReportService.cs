/*
 * Builds per-day, per-environment user usage rows in a SQLite summary database from the usage
 * reporting repository, then answers concurrent and unique user reports from those rows. A full
 * run walks the non-template environments, resumes each one at the day after its newest summary
 * row, and for every finished day deletes the old rows, computes the concurrent and unique counts
 * and saves them in batches. The report methods read the stored rows per day or per month and pad
 * the result with empty items up to the requested end date. Every operation opens its own
 * short-lived SummaryDbContext, and the shared _taskCancelled flag is checked between
 * environments, days and records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AutomationMachine.Data;
using AM.Reporting.Summary;
using AM.Web.Models.Data;
using AM.Web.Models.Reporting.UsageReporting;
using AM.Web.Services.Data;

namespace AM.Web.Services.Reporting.Summary;

public class UserUsageSummaryReportService : IUserUsageSummaryReportService
{
    /// <summary>
    /// The path stays fixed while each method opens a new SummaryDbContext on it and disposes that
    /// context when done.
    /// </summary>
    private readonly string _summaryDatabasePath;
    private readonly IUsageReportingRepository _usageReportingRepository;
    private readonly IEnvironmentsService _environmentsService;
    private readonly ILogger _logger;
    /// <summary>
    /// Time-frame value that selects per-day reports; any other string is treated as monthly.
    /// </summary>
    private const string PerDay = "perday";
    private const string YearMonthString = "yyyy-MM";
    /// <summary>
    /// Summary dates are stored as strings in this zero-padded form, so ordinal comparison and
    /// Max/Min on the column follow calendar order (month 09 sorts before 10).
    /// </summary>
    private const string SummaryDateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Cleared at the start of a full run and checked in every loop so that work stops after the
    /// current environment, day or record.
    /// </summary>
    private bool _taskCancelled;
    
    public UserUsageSummaryReportService(IUsageReportingRepository usageReportingRepository, IEnvironmentsService environmentsService, ILogger<UserUsageSummaryReportService> logger)
    {
        _usageReportingRepository = usageReportingRepository;
        _environmentsService = environmentsService;
        _summaryDatabasePath = DataFilePath.GetServersidePathToDb("ReportSummaries.db");
        _logger = logger;
    }
    
    public async Task CreateUserUsageSummary()
    {
        // Reset so a previous cancelled run does not stop this one.
        _taskCancelled = false;
        // Create summary for each non-template environment
        var environments = _environmentsService.GetAllEnvironments().Where(e => !e.IsTemplateEnvironment);
        // Today's local midnight in UTC is used as the exclusive end, so the current, still
        // incomplete day is never summarised.
        var endDate = DateTime.Now.Date.ToUniversalTime(); 
        var watch = new Stopwatch();
        watch.Start();
        foreach (var environment in environments)
        {
            // If there are no records in the table for this environment, start from the first usage report in the Applicationusage db
            // If there are already records in the table for this environment, start from the latest record date + 1 day
            var startDate = await GetStartDate(environment.Id);
            // MinValue means neither summary rows nor usage reports were found, so the environment
            // is skipped.
            if (startDate != DateTime.MinValue)
            {
                _logger.LogInformation($"Processing user usage records for environment {environment.Name} from {startDate.ToString(SummaryDateFormat)}.");
                // start from the latest record date + 1 day
                await CreateUserUsageSummary(environment.Id, startDate, endDate);
            }
            else
            {
                _logger.LogInformation($"No user usage records found for environment {environment.Name}.");
            }
            // On cancellation the method returns before the timing log is written.
            if (_taskCancelled)
            {
                return;
            }
        }
        watch.Stop();
        _logger.LogInformation($"User usage summary created in {watch.Elapsed.TotalSeconds} sec");
    }

    /// <summary>
    /// Returns the day after the environment's newest summary date, or the repository's earliest
    /// report date (not filtered by environment) when the environment has no rows yet, and MinValue
    /// when both are missing.
    /// </summary>
    private async Task<DateTime> GetStartDate(string environmentId)
    {
        using var context = new SummaryDbContext(_summaryDatabasePath);
        var maxDateString = context.UserUsageSummary
            .Where(s => s.EnvironmentId == environmentId)
            .Max(s => s.Date);
        // A stored date such as day 14 parses as local midnight, then one day is added to give day
        // 15 before the result is converted to UTC.
        DateTime startDate = string.IsNullOrEmpty(maxDateString)? DateTime.MinValue : DateTime.Parse(maxDateString).AddDays(1).ToUniversalTime();
        if (startDate == DateTime.MinValue)
        {
            // The synchronous repository call runs on the thread pool so this async method does
            // not block while it works.
            startDate = await Task.Run(() =>
            {
                return _usageReportingRepository.GetReportMinDate();
            });
        }

        // The sentinel is left as it is so the caller's MinValue check still matches.
        if (startDate != DateTime.MinValue)
        {
            startDate = startDate.ToUniversalTime();
        }
        return startDate;
    }

    /// <summary>
    /// Processes each local calendar day from the start date, truncated to midnight, up to but
    /// excluding the end date; a start on day 10 and an end at day 13's midnight process days 10,
    /// 11 and 12.
    /// </summary>
    public async Task CreateUserUsageSummary(string environmentId, DateTime startDate, DateTime endDate)
    {
        // start from the start date to the end date in a loop
        for (var date = startDate.ToLocalTime().Date; date < endDate.ToLocalTime(); date = date.AddDays(1))
        {
            // Delete the records for the current date
            await DeleteSummaryRecords(environmentId, date);
            // Each day covers the window [date, nextDay); deleting that day's rows first means a
            // rerun replaces them instead of adding duplicates.
            var nextDay = date.AddDays(1);
            // Retrieve the needed data from the report dbs (takes a while)
            var allSessions = _usageReportingRepository.GetAllSessions(new List<string> { environmentId }, date, nextDay).ToList();
            // The concurrent and unique reports share the one session list fetched for this day
            // and are limited to this environment.
            var concurrentUsages = await Task.Run(() => _usageReportingRepository.GetMaxConcurrentUsersReport(allSessions, 
                new List<string>{environmentId}, date, nextDay, PerDay));
            var uniqueUsages = await Task.Run(() => _usageReportingRepository.GetUniqueUsersReport(allSessions, new List<string>{environmentId}, date, nextDay).ToList());
            // Map the report items to the UserUsageSummary DbModel and save it to the database
            var summaryRecords = await Task.Run(() => concurrentUsages
                .Where(u=>u.Date == date.ToShortDateString())
                .Select(u =>
                {
                    // we know that there is always one unique user report item for each concurrent user report item
                    var unique = uniqueUsages.First(unique => unique.Date == u.Date);
                    // Only concurrent items whose Date equals this day's short date string are
                    // kept, and each is paired by Date with its unique item; user ids are stored
                    // joined with ';'.
                    return new UserUsageSummaryDbModel
                    {
                        EnvironmentId = environmentId,
                        Date = date.ToString(SummaryDateFormat),
                        ConcurrentUserCount = u.Count,
                        UniqueUserCount = unique.Count,
                        UniqueUserIds = string.Join(";", unique.UniqueUserIds)
                    };
                }));
            // summaryRecords is a deferred query, so the filtering and mapping above actually run
            // while SaveUserUsageSummary enumerates it.
            await SaveUserUsageSummary(summaryRecords);
            // Cancellation is checked only after the whole day has been saved.
            if (_taskCancelled)
            {
                return;
            }
        }
    }

    /// <summary>
    /// The Any check skips the remove and save when the day has no rows; rows match on environment
    /// id and the yyyy-MM-dd string.
    /// </summary>
    private async Task DeleteSummaryRecords(string environmentId, DateTime date)
    {
        using var context = new SummaryDbContext(_summaryDatabasePath);
        if (context.UserUsageSummary.Any(s => s.EnvironmentId == environmentId && s.Date == date.ToString(SummaryDateFormat)))
        {
            var summaryRecords = context.UserUsageSummary
                .Where(s => s.EnvironmentId == environmentId.ToString() && s.Date == date.ToString(SummaryDateFormat));
            context.UserUsageSummary.RemoveRange(summaryRecords);
            await context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Saves in batches of ten and swaps in a new context after each batch so the change tracker
    /// stays small; 23 records are saved at 10 and 20, and the last 3 by the final save after the
    /// loop.
    /// </summary>
    private async Task SaveUserUsageSummary(IEnumerable<UserUsageSummaryDbModel> summaryRecords)
    {
        // We split the task into multiple SaveChangesAsync calls because saving all can take very long
        var context = new SummaryDbContext(_summaryDatabasePath);
        try
        {
            var count = 0;
            foreach (var summaryRecord in summaryRecords)
            {
                context.UserUsageSummary.Add(summaryRecord);
                count++;
                // We save the changes every 10 records in order to make the process faster
                if (count % 10 == 0)
                {
                    await context.SaveChangesAsync();
                    // The finally block disposes whichever context is current, including the one
                    // created here.
                    context.Dispose();
                    context = new SummaryDbContext(_summaryDatabasePath);
                }

                if (_taskCancelled)
                {
                    // Records added before the break, up to nine, are still written by the final
                    // save.
                    break;
                }
            }

            await context.SaveChangesAsync();
        }
        finally
        {
            context.Dispose();
        }
    }

    /// <summary>
    /// Returns the earliest stored summary date across the given environments, or null when there
    /// are no rows, because TryParse fails on a null or empty string.
    /// </summary>
    public DateTime? GetFirstUsageDate(IEnumerable<string> environmentIds)
    {
        using var context = new SummaryDbContext(_summaryDatabasePath);
        var firstDayString = context.UserUsageSummary
            .Where(s => environmentIds.Contains(s.EnvironmentId))
            .OrderBy(s => s.Date)
            .Min(r => r.Date);
        var parseSucceeded = DateTime.TryParse(firstDayString, out var firstDay);
        return parseSucceeded ? firstDay : null;
    }

    /// <summary>
    /// Selects rows in [dateFrom, dateTo) by string comparison of the formatted dates, returns them
    /// per day or as monthly peaks, and then pads the result up to dateTo.
    /// </summary>
    public IEnumerable<ReportItem> GetConcurrentUsersReport(IEnumerable<string> environmentIds, DateTime dateFrom,
        DateTime dateTo, string timeFrame)
    {
        _logger.LogInformation($"Getting concurrent logons report {timeFrame} from {dateFrom} to {dateTo}");
        using var context = new SummaryDbContext(_summaryDatabasePath);
        
        var query = context.UserUsageSummary.Where(s => environmentIds.Contains(s.EnvironmentId) && 
                                                               s.Date.CompareTo(dateFrom.ToString(SummaryDateFormat)) >= 0 &&
                                                               s.Date.CompareTo(dateTo.ToString(SummaryDateFormat)) < 0)
            .OrderBy(s => s.Date)
            .Select(s => new ReportItem
                {
                    Date = s.Date,
                    Count = s.ConcurrentUserCount
                });
        // The newest per-day date is taken before any monthly grouping and is what the padding
        // starts after; it is null or empty when no rows match.
        var maxDate = query.Max(r => r.Date);
        var perDayReport = query.ToList();
        // In monthly mode the per-day query is regrouped, and the perDayReport list goes unused.
        var report = timeFrame == PerDay? perDayReport : GetConcurrentUsersPerMonth(query).ToList();
        AddEmptyReportItems(report, maxDate, dateTo, timeFrame);
        return report;
    }

    /// <summary>
    /// Appends items with only Date set for each period after the newest returned date through
    /// dateTo inclusive; with a newest day of 5 and dateTo at day 8's midnight, per day adds days
    /// 6, 7 and 8.
    /// </summary>
    private void AddEmptyReportItems(ICollection<ReportItem> report, string maxDateString, DateTime dateTo, string timeFrame)
    {
        // If queries have results, find the last date and add empty report items for the dates between the last date and the dateTo
        var maxDayForFinalReport = string.IsNullOrEmpty(maxDateString)?DateTime.MinValue : DateTime.Parse(maxDateString);
        var dateFormat = timeFrame == PerDay ? SummaryDateFormat : YearMonthString;
        var firstDateMonth = maxDayForFinalReport.AddMonths(1);
        // For monthly reports padding starts on the first of the month after the newest date, so a
        // newest date in March starts padding at April 1 and adds one item per month.
        var startDate = timeFrame == PerDay? maxDayForFinalReport.AddDays(1) : new DateTime(firstDateMonth.Year, firstDateMonth.Month, 1);
        // With no rows there is no newest date to start from, so nothing is added.
        if (maxDayForFinalReport != DateTime.MinValue)
        {
            for (var date = startDate; date <= dateTo; date = timeFrame == PerDay ? date.AddDays(1) : date.AddMonths(1))
            {
                report.Add(new ReportItem
                {
                    Date = date.ToString(dateFormat)
                });
            }
        }
    }

    /// <summary>
    /// Groups per-day items by the yyyy-MM of their parsed date and keeps the highest daily count,
    /// so a month's concurrency is its peak day, not a sum.
    /// </summary>
    private IEnumerable<ReportItem> GetConcurrentUsersPerMonth(IEnumerable<ReportItem> report)
    {
        return report.GroupBy(r => DateTime.Parse(r.Date).ToString(YearMonthString))
            .Select(group => new ReportItem
            {
                Date = group.Key,
                Count = group.Max(a => a.Count)
            });
    }

    /// <summary>
    /// Per day the stored daily counts are returned as they are; per month the distinct ids are
    /// recounted, because daily unique counts cannot be added up.
    /// </summary>
    public IEnumerable<ReportItem> GetUniqueUsersReport(IEnumerable<string> environmentIds, DateTime dateFrom, DateTime dateTo,
        string timeFrame)
    {
        var report = timeFrame == PerDay ? GetUniqueUsersReportPerDay(environmentIds, dateFrom, dateTo) : GetUniqueUsersReportPerMonth(environmentIds, dateFrom, dateTo);
        var maxDate = report.Max(r => r.Date);
        AddEmptyReportItems(report, maxDate, dateTo, timeFrame);
        return report;
    }
    
    /// <summary>
    /// SQLite's BETWEEN is inclusive, so dateTo is moved back one day to keep it exclusive;
    /// dateFrom day 1 and dateTo day 8 select days 1 to 7.
    /// </summary>
    private List<ReportItem> GetUniqueUsersReportPerDay(IEnumerable<string> environmentIdEnumerable, DateTime dateFrom, DateTime dateTo)
    {
        var environmentIds = environmentIdEnumerable.ToList();
        using var context = new SummaryDbContext(_summaryDatabasePath);
        // convert the environmentIds to a list and create a SQL query that selects the unique users for each day
        var sqlQuery = "select * from UserUsageSummary where date(Date) " +
                       "between date(@dateFrom) and date(@dateTo)";

        var parameters = new List<SqliteParameter>
        {
            new("dateFrom", dateFrom.ToString(SummaryDateFormat)),
            new("dateTo", dateTo.Subtract(TimeSpan.FromDays(1)).ToString(SummaryDateFormat))
        };

        // An empty list adds no environment filter, so rows of every environment are returned.
        if (environmentIds.Count > 0)
        {
            // Builds one placeholder per id (@environmentId0, @environmentId1, …), and the
            // matching values are bound as parameters on the next line.
            sqlQuery += $" and EnvironmentId in ({string.Join(", ", environmentIds.Select((e, i) => string.Format("@environmentId{0}", i)))})";
            parameters.AddRange(environmentIds.Select((e,i) => new SqliteParameter($"environmentId{i}", e)));
        }
        sqlQuery += " order by Date";
        
        var query = context.UserUsageSummary
            .FromSqlRaw(sqlQuery, parameters.ToArray())
            .Select(s => new ReportItem
                {
                    Date = s.Date,
                    Count = s.UniqueUserCount
                });
        return query.ToList();
    }

    /// <summary>
    /// Covers every calendar month from dateFrom's month through dateTo's month inclusive, each
    /// taken whole rather than clipped to dateFrom or dateTo.
    /// </summary>
    private List<ReportItem> GetUniqueUsersReportPerMonth(IEnumerable<string> environmentIds, DateTime dateFrom, DateTime dateTo)
    {
        using var context = new SummaryDbContext(_summaryDatabasePath);
        var report = new List<ReportItem>();
        var minDate = new DateTime(dateFrom.Year, dateFrom.Month, 1);
        var maxDate = new DateTime(dateTo.Year, dateTo.Month, 1);
        // Loop through the months from dateFrom to dateTo and get the unique users for each month
        for (var month = minDate; month <= maxDate; month = month.AddMonths(1))
        {
            var nextMonth = month.AddMonths(1);
            // AsEnumerable pulls the month's rows into memory, because the ';' split and Distinct
            // run on the joined id strings.
            var query = context.UserUsageSummary.Where(s => environmentIds.Contains(s.EnvironmentId) &&
                                                            s.Date.CompareTo(month.ToString(SummaryDateFormat)) >= 0 &&
                                                            s.Date.CompareTo(nextMonth.ToString(SummaryDateFormat)) < 0)
                .AsEnumerable();
            // Ids "a;b" on one day and "b;c" on another count as 3, not 4; a month with no rows
            // gets a count of 0.
            report.Add(new ReportItem
            {
                Date = month.ToString(YearMonthString),
                Count = query.SelectMany(s =>s.UniqueUserIds.Split(';', StringSplitOptions.RemoveEmptyEntries)).Distinct().Count()
            });
        }
        return report;
    }
}
