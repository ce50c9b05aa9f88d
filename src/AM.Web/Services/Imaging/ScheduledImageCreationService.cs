/*
 * A hosted background service that checks, about once a minute, whether any scheduled golden-image
 * build is due and starts the builds that are. StartAsync waits until the next full local minute,
 * runs a first check and only then starts the periodic timer, so _periodicChecks is set later than
 * _firstCheck. Each tick takes one UTC timestamp and passes it through RunBuilds to ShouldRun, so
 * every recipe in a pass is judged against the same instant. Schedules come from collection-scoped
 * imaging plugin variables, and StopAsync disposes whichever timers exist.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using AM.Data.Manager.Images.Scheduling;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using Environment = AutomationMachine.Data.Environment;
using WellKnown = AM.Data.WellKnown;

namespace AM.Web.Services.Imaging
{
    public class ScheduledImageCreationService : IHostedService
    {
        private const string DisplayName = "Scheduled Image Creation Service";
        
        private readonly ILogger<ScheduledImageCreationService> _logger;
        private readonly IServiceProvider _services;
     
        /// <summary>
        /// One minute matches the minute-aligned first check, so later checks stay close to minute
        /// boundaries.
        /// </summary>
        private readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(1);

        private IDisposable _firstCheck;

        /// <summary>
        /// Set only inside the first check's callback, so it is still null if the service stops
        /// before that callback runs.
        /// </summary>
        private IDisposable _periodicChecks;

        public ScheduledImageCreationService(ILogger<ScheduledImageCreationService> logger, IServiceProvider services)
        {
            _logger = logger;
            _services = services;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Starting {DisplayName}");
            
            // The delay is 60 minus the current local second; for example, at 10:15:42 the first
            // check runs 18 seconds later, at 10:16:00. At second 0 it waits a full minute.
            _firstCheck = Scheduler.Schedule(Scheduler.Default, TimeSpan.FromSeconds(60 - DateTime.Now.Second), () =>
            {
                DoWork();
                // DoWork returns at its first await, so the periodic timer starts without waiting
                // for the first pass to finish.
                _periodicChecks = Scheduler.SchedulePeriodic(Scheduler.Default, _checkInterval, DoWork);
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// Async void lets this serve as a scheduler callback; an exception escaping it could not
        /// be observed by any caller, so the catch below logs everything, including failures to
        /// list environments.
        /// </summary>
        private async void DoWork()
        {
            var now = DateTime.UtcNow;
            
            try
            {
                await RunBuilds(now);
            }
            catch (Exception e)
            {
                _logger.LogError($"{DisplayName}'s task failed. " + e.Message);
            }
        }

        private async Task RunBuilds(DateTime now)
        {
            var dtapRepository = AmRepository.GetDtapRepository();
            var environmentGuids = dtapRepository.GetAllEnvironments(false).Select(e =>
                e.Id);
            
            foreach (var environmentGuid in environmentGuids)
            {
                var amRepository = AmRepository.GetDataManagerRepository(environmentGuid);
                var environment = amRepository.GetEnvironment();
                
                // Only collections mapped to the golden image event map are treated as recipes.
                var recipes = environment.Collections.Where(c => c.EventMapId == WellKnown.WellKnown.EventMaps.GoldenImageEventMap.Id);
                foreach (var recipe in recipes)
                {
                    try
                    {
                        // Reading variables and building the trigger run on the thread pool, and
                        // any exception there, such as a bad date or regularity, is caught per
                        // recipe.
                        var shouldRun = await Task.Run(() => ShouldRun(now, environment, recipe));

                        if (shouldRun)
                        {
                            _logger.LogInformation($"Queuing image build for recipe \"{recipe.Name}\" (environment \"{environment.Name}\"");
                            // Builds are awaited one after another, so each CreateImage task
                            // finishes before the next recipe is checked.
                            await RunBuild(environment, recipe);
                        }
                    }
                    catch (Exception e)
                    {
                        // One recipe that fails leaves the others to be checked
                        _logger.LogError($"{DisplayName}'s task failed for recipe \"{recipe.Name}\". " + e.Message);
                    }
                }
            }
        }
        
        private Task RunBuild(Environment environment, Collection recipe)
        {
            // The image creation service is resolved from the root provider on each build, and
            // every build gets a fresh Guid.
            return _services.GetRequiredService<IImageCreationService>().CreateImage(environment.Id, recipe.Id, null, Guid.NewGuid());
        }

        /// <summary>
        /// Returns true only when the enable flag is true, the start time is non-empty, the
        /// regularity has a value and the trigger fires for now; a missing or false flag skips
        /// everything else.
        /// </summary>
        private bool ShouldRun(DateTime now, Environment environment, Collection recipe)
        {
            bool shouldRun = false;
            
            if ((bool?)environment.GetVariable(WellKnown.WellKnown.Plugins.Imaging.EnableScheduledImageBuildVariable.Id,
                    WellKnown.WellKnown.Plugins.Imaging.Id, Scope.Collection, recipe.Id)?.Value == true)
            {
                var startTimeText = environment.GetVariable(
                    AM.Data.WellKnown.WellKnown.Plugins.Imaging.ImageBuildStartTimeVariable.Id,
                    AM.Data.WellKnown.WellKnown.Plugins.Imaging.Id,
                    Scope.Collection,
                    recipe.Id
                )?.Value as string;
                var regularity =
                    environment.GetVariable(
                            AM.Data.WellKnown.WellKnown.Plugins.Imaging.ImageBuildRegularityVariable.Id,
                            AM.Data.WellKnown.WellKnown.Plugins.Imaging.Id, Scope.Collection,
                            recipe.Id)
                        ?.Value as AutomationMachine.Data.Types.List;
                var recurrenceText = environment.GetVariable(
                        AM.Data.WellKnown.WellKnown.Plugins.Imaging.ImageBuildRecurrenceVariable.Id,
                        AM.Data.WellKnown.WellKnown.Plugins.Imaging.Id, Scope.Collection,
                        recipe.Id)
                    ?.Value as string;
                var weekDaysText = environment.GetVariable(
                        AM.Data.WellKnown.WellKnown.Plugins.Imaging.ImageBuildWeekDaysVariable.Id,
                        AM.Data.WellKnown.WellKnown.Plugins.Imaging.Id, Scope.Collection,
                        recipe.Id)
                    ?.Value as string;
                var weekDays = WeekDaysConverter.ConvertFromString(weekDaysText);

                if (!string.IsNullOrEmpty(startTimeText))
                {
                    if (!string.IsNullOrEmpty(regularity?.Value))
                    {
                        // DateTime.Parse and Enum.Parse throw on text they cannot read, which
                        // fails only this recipe in RunBuilds.
                        var startTime = DateTime.Parse(startTimeText);
                        var taskRegularity = Enum.Parse<TaskRegularity>(regularity.Value);
                        // An unparsable or missing recurrence leaves recurrence at 0 and is passed
                        // on as is.
                        Int16.TryParse(recurrenceText, out var recurrence);

                        var factory = new ImageCreationTriggerFactory
                        {
                            StartTime = startTime,
                            Regularity = taskRegularity,
                            Recurrence = recurrence,
                            WeekDays = weekDays,
                        };

                        var trigger = factory.NewInstance();
                        // The trigger gets the UTC time captured at the start of the pass, not the
                        // local time used to align the first check.
                        shouldRun = trigger.ShouldRun(now);
                    }
                }
            }
            return shouldRun;
        }

        /// <inheritdoc />
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation($"Stopping {DisplayName}");
            // Disposing both handles stops whichever of the one-shot check and the periodic timer
            // has been created.
            _firstCheck?.Dispose();
            _periodicChecks?.Dispose();

            return Task.CompletedTask;
        }
    }
}
