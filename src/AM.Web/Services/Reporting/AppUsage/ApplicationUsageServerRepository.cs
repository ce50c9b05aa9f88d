/*
 * Stores application usage reports in a database file kept on the server-side data path, and reads
 * them back as AppUsageModel lists. Add writes one report. It finds or creates the dtap and
 * environment rows, then the user and process rows, and inserts one application row per usage.
 * Each step saves before the next step looks rows up. The GetUsages overloads each open a
 * short-lived context. They drop usages whose process path is on the dtap's exclusion list, read
 * from the central DTAP folder, and project the joined rows into models. The long-lived _context
 * serves Add, its helpers, GetDtap and GetEnvironment, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Reporting.AppUsage.Server.Types;
using AM.Reporting.AppUsage.Types.Common;
using AM.Reporting.AppUsage.Types.Common.Server;
using AM.Reporting.AppUsage.Types.Common.Settings;
using AM.Web.Models.Data;
using AM.Web.Services.Data;
using AutomationMachine.Data;
using Microsoft.EntityFrameworkCore;

namespace AM.Web.Services.Reporting.AppUsage;

public class ApplicationUsageServerRepository : IApplicationUsageServerRepository
{
    public const string DbFileName = "ApplicationUsage.db";
    private readonly string _dbPath;
    /// <summary>
    /// Shared by Add, GetUsers, GetProcesses, GetDtap and GetEnvironment for the repository's
    /// lifetime. The read queries build their own contexts on _dbPath instead.
    /// </summary>
    private readonly ApplicationUsageServerDbContext _context;
    private readonly IEnvironmentsService              _environmentService;

    public ApplicationUsageServerRepository(IEnvironmentsService environmentService)
    {
        _environmentService = environmentService;
        _dbPath = DataFilePath.GetServersidePathToDb(DbFileName);
        _context = new ApplicationUsageServerDbContext(_dbPath);
        // Creates the database and its schema when they do not exist yet, so the first Add or
        // query works against a new file.
        _context.Database.EnsureCreated();
    }

    public void Add(AppUsageServersideModel serverSideModel)
    {
        // GetDtap loads Environments eagerly, so the environment search below runs over the loaded
        // list rather than the database.
        var dtap = GetDtap(serverSideModel.DtapChainId);
        if (dtap is null)
        {
            dtap = new DtapDbModel
            {
                Id = serverSideModel.DtapChainId,
                Environments = new List<EnvironmentDbModel>()
            };
            _context.Add(dtap);
            // The new dtap is saved at once, before any environment is attached to it.
            _context.SaveChanges();
        }
        // Environment ids are only matched within this dtap's environments. An id already stored
        // under another dtap is not found here, and a new row with that id is created.
        var environment = dtap.Environments.FirstOrDefault(e => e.Id == serverSideModel.EnvironmentId);
        if (environment is null)
        {
            environment = new EnvironmentDbModel
            {
                Id = serverSideModel.EnvironmentId,
                Users = new List<UserDbModel>(),
                Dtap = dtap
            };
            _context.Add(environment);
            _context.SaveChanges();
        }
        
        // GetUsers and GetProcesses each save the rows they create. After these calls, every user
        // name and process name in the report has a row for the lookups below to match.
        var users = GetUsers(serverSideModel.ApplicationUsages, environment);

        var processes = GetProcesses(serverSideModel.ApplicationUsages).ToList();
        var applications = new List<ApplicationDbModel>(serverSideModel.ApplicationUsages.Count);

        // Builds one application row per usage. The First calls cannot miss, because users and
        // processes were built from these same usages. For example, three usages by two users of
        // one process give two users, one process and three application rows.
        applications.AddRange(serverSideModel.ApplicationUsages.Select(usage => new ApplicationDbModel
        {
            User = users.First(u => u.UserName == usage.UserName && u.Environment.Id == environment.Id),
            Process = processes.First(p => p.ProcessName == usage.ProcessName),
            Command = usage.Command,
            CommandArgument = usage.CommandArgument,
            PId = usage.ProcessId,
            ProcessPath = usage.ProcessPath,
            StartTime = usage.StartTime,
            Vendor = usage.Vendor,
            Version = usage.Version
        }));

        // All application rows of the report are saved in one batch.
        _context.AddRange(applications);
        _context.SaveChanges();

    }

    public DtapDbModel GetDtap(string dtapId) 
        => _context.Dtaps
            .Include(d => d.Environments)
            .FirstOrDefault(d => d.Id == dtapId);

    public EnvironmentDbModel GetEnvironment(string environmentId)
        => _context.Environments
            .Include(e => e.Users)
            .FirstOrDefault(e => e.Id == environmentId);

    public List<AppUsageModel> GetUsages(string dtapId, DateTime fromDate, DateTime toDate)
    {
        return GetUsagesByDtapAndTimeFrame(dtapId, fromDate, toDate);
    }

    public List<AppUsageModel> GetUsages(List<string> environmentIds, DateTime fromDate, DateTime toDate)
    {
        return GetUsagesByEnvironmentsAndTimeFrame(environmentIds, fromDate, toDate);
    }

    public List<AppUsageModel> GetUsages(string dtapId)
    {
        return GetUsagesByDtapAndTimeFrame(dtapId);
    }

    private List<AppUsageModel> GetUsagesByDtapAndTimeFrame(string dtapId, DateTime? fromDate = null, DateTime? toDate = null)
    {
        // Lower-cased so the Contains checks below, which compare against ProcessPath.ToLower(),
        // ignore case.
        var applicationExclusionList = AppUsageSettingsReader.ReadApplicationExclusionList(
            System.IO.Path.Combine(DataFilePath.GetCentralPath(), "DTAP", $"{dtapId}_AppReport.xml"))
            .Select(e => e.ToLower())
            .ToList();

        // A time frame applies only when both bounds are given; if either is null, usages from all
        // dates are returned. The range is half-open: a start equal to fromDate is kept, and one
        // equal to toDate is left out. Rows with a null ProcessPath are never excluded.
        var hasTimeFrame = fromDate is not null && toDate is not null;
        var result = new List<AppUsageModel>();
        // The query is deferred, so result.AddRange has to enumerate it before this context is
        // disposed.
        using (var context = new ApplicationUsageServerDbContext(_dbPath))
        {
            var dbModel = hasTimeFrame
                ? context.Applications.Where(a => a.StartTime != null && a.StartTime >= fromDate
                                                                      && a.StartTime < toDate
                                                                      && (a.ProcessPath == null || !applicationExclusionList.Contains(a.ProcessPath.ToLower())))
                : context.Applications.Where(a => a.ProcessPath == null || !applicationExclusionList.Contains(a.ProcessPath.ToLower()));

            // Keeps only usages whose user belongs to an environment of the requested dtap,
            // reached through the User to Environment to Dtap navigation chain.
            var applications = dbModel
                .Include(au => au.User)
                .ThenInclude(u => u.Environment)
                .ThenInclude(e => e.Dtap)
                .Where(au => au.User.Environment.Dtap.Id == dtapId)
                .Include(au => au.Process);

            var usages = applications
                .Select(au => new AppUsageModel
                {
                    Command = au.Command, 
                    CommandArgument = au.CommandArgument, 
                    ProcessId = au.PId,
                    StartTime = au.StartTime,
                    ProcessPath = au.ProcessPath,
                    Vendor = au.Vendor,
                    Version = au.Version,
                    Name = au.Process.ProductName, 
                    ProcessName = au.Process.ProcessName,
                    UserName = au.User.UserName,
                    UserId = au.User.EntryId,
                    EnvironmentId = au.User.Environment.Id,
                });

            result.AddRange(usages);
        }

        return result;
    }

    /// <summary>
    /// Unlike the dtap query, each environment may belong to a different dtap, so each is filtered
    /// with its own dtap's exclusion list.
    /// </summary>
    private List<AppUsageModel> GetUsagesByEnvironmentsAndTimeFrame(List<string> environmentIds, DateTime? fromDate = null, DateTime? toDate = null)
    {
        // get tenantid's from environments to get the applicationExclusionList
        var environments = environmentIds
            .Select(id => _environmentService.GetEnvironment(new Guid(id)))
            .ToList();

        // Distinct dtap ids, so each exclusion file is read only once, even when several requested
        // environments share a dtap.
        var tenantIds = environments
            .Where(e => environmentIds.Any(id => e.Id == id))
            .Select(e => e.DtapId)
            .Distinct();

        var tenantExclusionList = tenantIds.ToDictionary(
            tenantId => tenantId,
            tenantId => AppUsageSettingsReader.ReadApplicationExclusionList(
                System.IO.Path.Combine(DataFilePath.GetCentralPath(), "DTAP", $"{tenantId}_AppReport.xml"))
            .Select(e => e.ToLower())
            .ToList());

        var result = new List<AppUsageModel>();
        using (var context = new ApplicationUsageServerDbContext(_dbPath))
        {
            foreach (var environmentId in environmentIds)
            {
                // Picks the exclusion list that belongs to the dtap of the environment being
                // queried.
                var applicationExclusionList = 
                    tenantExclusionList[environments.First(e => environmentId == e.Id).DtapId];
                // Runs one query per environment. AddRange enumerates each returned query while
                // the shared context is still open.
                var applicationUsageByEnvironments = GetEnvironmentApplicationUsages(context, environmentId, applicationExclusionList, fromDate, toDate);

                result.AddRange(applicationUsageByEnvironments);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a deferred query bound to the caller's context. The caller must enumerate it before
    /// disposing that context. Filtering follows the same time-frame and exclusion rules as the
    /// dtap query, but by environment id.
    /// </summary>
    private IQueryable<AppUsageModel> GetEnvironmentApplicationUsages(ApplicationUsageServerDbContext context, string environmentId, List<string> applicationExclusionList, DateTime? fromDate, 
        DateTime? toDate)
    {
        var hasTimeFrame = fromDate is not null && toDate is not null;

        var dbModel = hasTimeFrame
            ? context.Applications.Where(a => a.StartTime != null && a.StartTime >= fromDate
                                                                  && a.StartTime < toDate
                                                                  && (a.ProcessPath == null ||
                                                                      !applicationExclusionList.Contains(
                                                                          a.ProcessPath.ToLower())))
            : context.Applications.Where(a =>
                a.ProcessPath == null || !applicationExclusionList.Contains(a.ProcessPath.ToLower()));

        var applications = dbModel
            .Include(au => au.User)
            .ThenInclude(u => u.Environment)
            .ThenInclude(e => e.Dtap)
            .Where(au => au.User.Environment.Id == environmentId)
            .Include(au => au.Process);

        var usages = applications
            .Select(au => new AppUsageModel
            {
                Command = au.Command,
                CommandArgument = au.CommandArgument,
                ProcessId = au.PId,
                StartTime = au.StartTime,
                ProcessPath = au.ProcessPath,
                Vendor = au.Vendor,
                Version = au.Version,
                Name = au.Process.ProductName,
                ProcessName = au.Process.ProcessName,
                UserName = au.User.UserName,
                UserId = au.User.EntryId,
                EnvironmentId = au.User.Environment.Id,
            });

        return usages;
    }

    /// <summary>
    /// Returns one user per distinct user name in the report, scoped to the given environment. The
    /// same name in two environments gives two separate users.
    /// </summary>
    private List<UserDbModel> GetUsers(List<AppUsageModel> appUsageModels, EnvironmentDbModel environmentDbModel)
    {
        var usernames = appUsageModels.Select(u => u.UserName).Distinct().ToList();
        var users = new List<UserDbModel>(usernames.Count);
        var usersToAdd = new List<UserDbModel>();

        foreach (var username in usernames)
        {
            // Runs one database query per distinct name. Users created earlier in this call are
            // not in the database yet, but Distinct above means each name is looked up only once.
            var user = _context.Users.FirstOrDefault(u => u.UserName == username && u.Environment.Id == environmentDbModel.Id);
            if (user is null)
            {
                user = new UserDbModel()
                {
                    Applications = new List<ApplicationDbModel>(),
                    Environment = environmentDbModel,
                    UserName = username
                };
                usersToAdd.Add(user);
            }
            users.Add(user);
        }
        // New users are saved in one batch. Existing users are reused unchanged.
        _context.AddRange(usersToAdd);
        _context.SaveChanges();

        return users;
    }

    /// <summary>
    /// Process rows are keyed by process name alone and are shared across all environments and
    /// dtaps.
    /// </summary>
    private List<ProcessDbModel> GetProcesses(List<AppUsageModel> applicationUsages)
    {
        var processNames = applicationUsages.Select(app => app.ProcessName).Distinct().ToList();
        var processes = new List<ProcessDbModel>(processNames.Count);

        var processesToAdd = new List<ProcessDbModel>();

        foreach (var processName in processNames)
        {
            var process = _context.Processes.FirstOrDefault(u => u.ProcessName == processName);
            if (process is null)
            {
                process = new ProcessDbModel()
                {
                    Applications = new List<ApplicationDbModel>(),
                    ProcessName = processName,
                    ProductName = applicationUsages.First(au => au.ProcessName == processName).Name,
                };
                processesToAdd.Add(process);
            }
            processes.Add(process);
        }
        // Saves all newly created processes together.
        _context.AddRange(processesToAdd);
        _context.SaveChanges();

        return processes;
    }

    /// <summary>
    /// Returns the calendar date of the earliest recorded start time. If there are no rows, or all
    /// start times are null, Min yields null. GetValueOrDefault then turns this into the date part
    /// of DateTime.MinValue.
    /// </summary>
    public DateTime GetFirstUsageDate()
    {
        using var context = new ApplicationUsageServerDbContext(_dbPath);
        return context.Applications.Min(x => x.StartTime).GetValueOrDefault().Date;
    }

    /// <summary>
    /// Releases only the shared context. The read queries dispose their own contexts through their
    /// using blocks.
    /// </summary>
    public void Dispose() 
        => _context.Dispose();
}
