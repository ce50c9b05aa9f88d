/*
 * Builds usage reports from stored logon sessions and stores new session data through an Entity
 * Framework context backed by SQLite. For reports, GetAllSessions loads the sessions that overlap
 * a date range, and the report methods walk that range day by day in memory. For each day they
 * compute either the peak number of distinct users in any minute or the set of distinct users.
 * Daily peaks can then be rolled up by month. PostSessionInformation writes in a fixed order: new
 * users first, then new computers, then the sessions in batches.
 */
using AM.Web.Models.Reporting.UsageReporting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AM.Web.Services.Reporting
{
    public class UsageReportingRepository : IUsageReportingRepository, IDisposable
    {
    	/// <summary>
    	/// Injected context. Dispose also disposes it, so it must not be used after this repository
    	/// is disposed.
    	/// </summary>
    	private readonly UsageReportingContext _context;
    	private readonly ILogger _logger;
    	private const string ShortDateString = "yyyy-MM-dd";
    	private const string YearMonthString = "yyyy-MM";

    	private const string Perday = "perday";
    	private const string Permonth = "permonth";
    	private const int PerMinutes = 1;
    	/// <summary>
    	/// In-memory copies of the user and computer tables. They are null until
    	/// PostSessionInformation loads them, so AddUsersInfo and AddComputersInfo only work after
    	/// that load.
    	/// </summary>
    	private List<UsageReportingUser> _users;
    	private List<UsageReportingComputer> _computers;

        public UsageReportingRepository(UsageReportingContext context, ILoggerFactory loggerFactory)
        {
	        _context = context;
	        _logger = loggerFactory.CreateLogger(nameof(IUsageReportingRepository));
        }

        public IEnumerable<UsageReportingSessionWithDateTime> GetAllSessions(List<string> environmentIds, DateTime dateFrom, DateTime dateTo)
        {
	        _logger.LogInformation("Getting all the session records between " + dateFrom + " and " + dateTo);
	        // A session is kept when it overlaps [dateFrom, dateTo], compared in ticks, including
	        // one that started before dateFrom. The filter runs in the database, and the
	        // conversion to the DateTime wrapper happens in memory after ToList.
	        return _context.Sessions.Include(p => p.User).Include(p => p.Computer)
		        .Where(s=> s.LogonTimestamp <= dateTo.Ticks && dateFrom.Ticks <= s.LogoffTimestamp && environmentIds.Contains(s.Computer.EnvironmentId)).ToList()
		        .Select(session => new UsageReportingSessionWithDateTime(session));
        }

        public IEnumerable<UsageReportingUser> GetAllUsers()
        {
	        _logger.LogInformation("Getting all the user records");
	        return _context.Users.ToList();
        }

        public IEnumerable<UsageReportingComputer> GetAllComputers()
        {
	        _logger.LogInformation("Getting all the computer records");
	        return _context.Computers.ToList();
        }

        public IEnumerable<ReportItem> GetMaxConcurrentUsersReport(List<UsageReportingSessionWithDateTime> allSessions, List<string> environmentIds, DateTime dateFrom, DateTime dateTo, string timeFrame)
        {
	        _logger.LogInformation($"Getting concurrent logons report {timeFrame} from {dateFrom} to {dateTo}");

	        // With no sessions the result is empty, not a list of zero counts.
	        if (!allSessions.Any())
	        {
		        return new List<ReportItem>();
	        }

	        var records = ReportMaxConcurrentUsersPerDay(dateFrom, dateTo, allSessions).ToList();

            // Any timeFrame other than "perday" gives the monthly rollup. A monthly key such as
            // "yyyy-MM" parses to the first of that month, so sorting still works.
            return timeFrame == Perday ? records.OrderBy(r => DateTime.Parse(r.Date).Date) : ReportMaxConcurrentUsersPerMonth(records).OrderBy(r => DateTime.Parse(r.Date).Date);
        }

        private List<ReportItem> ReportMaxConcurrentUsersPerDay(DateTime dateFrom, DateTime dateTo, List<UsageReportingSessionWithDateTime> allSessions)
        {
	        var returnValue = new List<ReportItem>();
	        // Both ends are inclusive, and each day keeps dateFrom's time of day. A range starting
	        // at 09:00 therefore gives windows from 09:00 to 09:00 the next day.
	        for (var day = dateFrom; day <= dateTo; day = day.AddDays(1))
	        {
		        var dayIncrement = day;

		        var nextDay = dayIncrement.AddDays(1);
		        // Keeps the sessions that overlap the half-open window [day, nextDay). These are
		        // passed on so the per-minute scan looks at fewer sessions.
		        var daySessions = allSessions.Where(l => l.LogonDate < nextDay && l.LogoffDate >= dayIncrement).ToList();
		        var maxPerDay = GetHighestPerMinuteActivityInADay(day, daySessions);

				returnValue.Add(new ReportItem
		        {
			        Date = day.ToShortDateString(),
			        Count = maxPerDay
		        });
	        }

	        return returnValue;
        }

        public int GetHighestPerMinuteActivityInADay(DateTime dayIncrement, List<UsageReportingSessionWithDateTime> currentDaySessions)
        {
	        var maxPerMinute = 0;
	        var nextDay = dayIncrement.AddDays(1);
	        // Samples once a minute from the start of the day up to and including the start of the
	        // next day. That is 1441 samples, so a session that is active exactly at the next
	        // midnight counts toward this day too.
	        for (var currentMinute = dayIncrement; currentMinute <= nextDay; currentMinute = currentMinute.AddMinutes(PerMinutes))
	        {
		        var count = GetAllSessionsForMinute(currentDaySessions, currentMinute);
		        // Because of the <=, ties also replace the maximum. The result is the same, and it
		        // stays 0 when no sample has any sessions.
		        if (maxPerMinute <= count)
		        {
			        maxPerMinute = count;
		        }
	        }

	        return maxPerMinute;
        }

        public int GetAllSessionsForMinute(List<UsageReportingSessionWithDateTime> currentDaySessions, DateTime minutePrecision)
        {
	        // A session counts when the minute lies inside it, both ends included. Several
	        // sessions by the same SID count once, so two parallel logons by one user give 1.
	        return currentDaySessions.Where(l=>l.LogonDate <= minutePrecision && minutePrecision <= l.LogoffDate).DistinctBy(u=>u.User.SID).Count();
        }

        public List<ReportItem> ReportMaxConcurrentUsersPerMonth(List<ReportItem> report)
        {
	        // Groups daily items by year and month and keeps the highest daily peak. For example,
	        // days with peaks 3, 7 and 5 in one month give a single item with a count of 7.
	        return report.GroupBy(r => DateTime.Parse(r.Date).ToString(YearMonthString)).Select(group => new ReportItem()
	        {
		        Date = group.Key, Count = group.Max(a => a.Count)
	        }).ToList();
        }

        
        public IEnumerable<UniqueUserReportItem> GetUniqueUsersReport(List<UsageReportingSessionWithDateTime> allSessions,  List<string> environmentIds, DateTime dateFrom, DateTime dateTo)
        {
	        _logger.LogInformation($"Getting unique logons report {Perday} from {dateFrom} to {dateTo}");

	        if (!allSessions.Any())
	        {
		        return new List<UniqueUserReportItem>();
	        }

	        var records = ReportUniqueUsersPerDay(dateFrom, dateTo, allSessions);

			return records.OrderBy(r => DateTime.Parse(r.Date).Date);
        }

        private List<UniqueUserReportItem> ReportUniqueUsersPerDay(DateTime dateFrom, DateTime dateTo, List<UsageReportingSessionWithDateTime> allSessions)
        {
	        var returnValue = new List<UniqueUserReportItem>();
	        for (var day = dateFrom; day <= dateTo; day = day.AddDays(1))
	        {
		        var dayIncrement = day;

		        var nextDay = dayIncrement.AddDays(1);
		        var daySessions = allSessions.Where(l => l.LogonDate < nextDay && l.LogoffDate >= dayIncrement).ToList();
		        // Counts each SID once per day, however many sessions it has. The SIDs are
		        // returned as well, so callers can see who was counted.
		        var uniqueUsers = daySessions.DistinctBy(i => i.User.SID).Select(s => s.User.SID).ToList();
		        var maxPerDay = uniqueUsers.Count();

		        returnValue.Add(new UniqueUserReportItem
		        {
			        Date = day.ToShortDateString(),
			        Count = maxPerDay,
			        UniqueUserIds = uniqueUsers
		        });
	        }

	        return returnValue;
        }

        public DateTime GetReportMinDate()
        {
	        // The Any check avoids Min on an empty table. A minimum of 0 ticks is also treated as
	        // having no usable start date.
	        if (!_context.Sessions.Any())
	        {
		        return DateTime.MinValue;
	        }

	        var minLogonTimestamp = _context.Sessions.Min(s => s.LogonTimestamp);

	        if (minLogonTimestamp != 0)
	        {
		        // Drops the time of day, so the earliest date covers the whole first day.
		        return new DateTime(minLogonTimestamp).Date;
	        }

	        return DateTime.MinValue;
        }

        public bool PostSessionInformation(List<UsageReportingSessionInformation> sessionInformation)
        {
	        var sw = new Stopwatch();
	        sw.Start();

	        // Reloads both tables on every call, so the duplicate checks below see rows saved by
	        // earlier calls.
	        _computers = _context.Computers.FromSqlRaw("SELECT * FROM UsageReportingComputer").ToList();
	        _users = _context.Users.FromSqlRaw("SELECT * FROM UsageReportingUser").ToList();

	        // Skips automatic change scanning on each EF operation. Only newly added entities are
	        // saved here.
	        _context.ChangeTracker.AutoDetectChangesEnabled = false;
	        // Users and computers are saved before any session rows are inserted.
	        AddUsersInfo(sessionInformation);
	        AddComputersInfo(sessionInformation);
	        foreach (var chunk in sessionInformation.Chunk(500)) // SQLite takes at most 500 terms in a compound SELECT
	        {
		        AddSessionsInfo(chunk.ToList());
	        }
	        sw.Stop();
	        return true;
        }

        private void AddSessionsInfo(List<UsageReportingSessionInformation> sessionInformation)
        {
	        if (sessionInformation.Count == 0)
	        {
		        return;
	        }

	        var strSql = "insert into UsageReportingSession (ComputerId, LogoffTimestamp, LogonTimestamp, UserSID)";
	        var first = true;
	        var sqliteParms = new List<object>();
	        var parmCount = 0;
	        foreach (var session in sessionInformation)
	        {
		        // Parameter names carry the row index, so each name is unique within one
		        // statement. Four parameters are used per row.
		        var parmParts = $"@ComputerID_{parmCount}, @LogoffTimeStamp_{parmCount}, @LogonTimeStamp_{parmCount}, @UserSID_{parmCount}";
		        // A row is only inserted when a session with the same computer, user and both
		        // timestamps does not already exist, so posting the same sessions again adds no
		        // duplicates.
		        var parmSubQuery = $@"WHERE NOT EXISTS(SELECT 1 FROM UsageReportingSession 
                                      WHERE ComputerId = @ComputerID_{parmCount} AND 
                                      LogoffTimestamp = @LogoffTimeStamp_{parmCount} AND 
                                      LogonTimestamp = @LogonTimeStamp_{parmCount} AND 
                                      UserSID = @UserSID_{parmCount})";
		        if (first)
		        {
			        strSql = $"{strSql}SELECT {parmParts} {parmSubQuery} {Environment.NewLine}";
			        first = false;
		        }
		        else
		        {
			        // All rows in the chunk go into one INSERT … SELECT … UNION ALL SELECT …
			        // statement, which means one database round trip per chunk.
			        strSql = $"{strSql}UNION ALL SELECT {parmParts} {parmSubQuery} {Environment.NewLine}";
		        }

		        sqliteParms.Add(new Microsoft.Data.Sqlite.SqliteParameter($"@ComputerID_{parmCount}", session.ComputerID));
		        sqliteParms.Add(new Microsoft.Data.Sqlite.SqliteParameter($"@LogoffTimeStamp_{parmCount}", session.LogoffTimeStamp));
		        sqliteParms.Add(new Microsoft.Data.Sqlite.SqliteParameter($"@LogonTimeStamp_{parmCount}", session.LogonTimeStamp));
		        sqliteParms.Add(new Microsoft.Data.Sqlite.SqliteParameter($"@UserSID_{parmCount}", session.UserSID));
		        parmCount++;
	        }
	        _context.Database.ExecuteSqlRaw(strSql, sqliteParms);
        }

        private void AddComputersInfo(List<UsageReportingSessionInformation> sessionInformation)
        {
	        // Keeps the first entry for each ComputerID as it stands. That entry's name,
	        // collection and environment are what get stored.
	        var distinctCompById = sessionInformation.DistinctBy(s => s.ComputerID).ToList();
	        
	        // Matching against stored computers ignores case, so an ID that differs only in case
	        // from a stored one is not added again.
	        var compsToAdd = distinctCompById.Where(c => !_computers.Any(cci=>string.Equals(cci.ComputerId, c.ComputerID,StringComparison.OrdinalIgnoreCase))).ToList();
	        if (compsToAdd.Any())
	        {
		        var computers = compsToAdd.Select(info => new UsageReportingComputer()
		        {
			        ComputerId = info.ComputerID,
			        ComputerName = info.ComputerName,
			        CollectionId = info.CollectionID,
			        EnvironmentId = info.EnvironmentID
		        }).ToList();
		        // Adding to the cache keeps it in step with the table for the rest of this call.
		        _computers.AddRange(computers);
		        _context.Computers.AddRange(computers);
		        _context.SaveChanges();
	        }


        }

        private void AddUsersInfo(List<UsageReportingSessionInformation> sessionInformation)
        {
	        var distinctUserBySID = sessionInformation.DistinctBy(s => s.UserSID).ToList();

	        var userInfoList = new List<UsageReportingSessionInformation>();
	        foreach (var userInfo in distinctUserBySID)
	        {
		        // SIDs are compared with ordinal, case-sensitive string equality. The name of an
		        // existing user is never updated.
		        var isNewUser = _users.All(u=>u.SID != userInfo.UserSID);
		        if (isNewUser)
		        {
			        userInfoList.Add(userInfo);
		        }
	        }
	        
	        if (userInfoList.Any())
	        {
		        // A new user takes the UserName of the first entry seen for that SID.
		        var users = userInfoList.Select(info => new UsageReportingUser()
		        {
			        SID = info.UserSID,
			        UserName = info.UserName
		        }).ToList();
		        _users.AddRange(users);
		        _context.Users.AddRange(users);
		        _context.SaveChanges();
	        }
        }

        public void Dispose()
        {
	        _context.Dispose();
        }
	}
}
