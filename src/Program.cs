using System;
using System.Collections.Generic;
using System.Linq;
using AM.Data.Manager.Images;
using AM.Data.Services.Configuration;
using AM.Reporting.AppUsage.Server;
using AM.Reporting.AppUsage.Server.DataProcessing;
using AM.Reporting.AppUsage.Server.Interfaces;
using AM.Reporting.AppUsage.Server.Types;
using AM.Reporting.Summary;
using AM.Services.Synchronization.Contracts;
using AM.Services.Synchronization.Service;
using AM.Web.Hubs;
using AM.Web.Models.DataPortal;
using AM.Web.Imaging.Progress;
using AM.Web.Models;
using AM.Web.Models.Reporting.UsageReporting;
using AM.Web.Services;
using AM.Web.Services.Account;
using AM.Web.Services.Actions;
using AM.Web.Services.Configuration;
using AM.Web.Services.Data;
using AM.Web.Services.Data.ChangeManagement;
using AM.Web.Services.Data.Collections;
using AM.Web.Services.Data.EnvironmentCompare;
using AM.Web.Services.Data.EnvironmentCompare.EntityRelocation;
using AM.Web.Services.Data.Layers;
using AM.Web.Services.Data.TenantReport;
using AM.Web.Services.File;
using AM.Web.Services.Imaging;
using AM.Web.Services.Packaging;
using AM.Web.Services.Sccm;
using AM.Web.Services.Wizard;
using AM.Web.Services.DataHouseKeeping;
using AM.Web.Services.File.LogFile;
using AM.Web.Services.Jwt;
using AM.Web.Services.ProgressReporting;
using AM.Web.Services.Reporting;
using AM.Web.Services.Reporting.AppUsage;
using AM.Web.Services.Reporting.Summary;
using AM.Web.Services.Servers;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data.Api;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.XmlPersistor.Dtap;
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;
using AutomationMachine.Licensing.AMLicenseReader;
using AutomationMachine.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

var builder = WebApplication.CreateBuilder(args);
AM.Stubs.StandInSettings.Configuration = builder.Configuration;
AuthorizationConstants.TokenSecret = builder.Configuration["TokenSecret"];
StartupUtilities.SetupNewtonsoftJsonSerializerDefaultSettings();

builder.Host.UseSerilog((context, configuration) => configuration.ReadFrom.Configuration(context.Configuration).WriteTo.Console());
builder.Services.AddControllersWithViews().AddNewtonsoftJson();
builder.Services.AddDbContext<AmDbContext>();
builder.Services.AddDbContext<UsageReportingContext>(options => options.UseSqlite(ConfigurationUtilities.GetReportingDatabasePath()),
    optionsLifetime: ServiceLifetime.Singleton); // singleton options: the raw user data clean-up (a singleton) takes them
builder.Services.AddIdentity<User, Role>(options =>
    {
        options.Password.RequireDigit = false;
        options.Password.RequireUppercase = false;
        options.User.AllowedUserNameCharacters += "\\";
    })
    .AddEntityFrameworkStores<AmDbContext>()
    .AddDefaultTokenProviders();
builder.Services.ConfigureAmAuthentication();
builder.Services.AddAuthorization(options =>
    options.AddPolicy(AuthorizationConstants.AuthenticatedPolicyName, policy => policy.RequireAuthenticatedUser()));
builder.Services.AddHttpContextAccessor();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();
builder.Services.AddSignalR();

builder.Services.AddTransient<IUserService, UserService>();
builder.Services.AddTransient<ITokenIssuer, TokenIssuer>();
builder.Services.AddTransient<IAmAuthenticationService, AmAuthenticationService>();
builder.Services.AddSingleton<ILicenseManager, LicenseManager>();
builder.Services.AddTransient<IDataPortalEnvironmentService, DataPortalEnvironmentService>();
builder.Services.AddTransient<IDtoService, DtoService>();
builder.Services.AddTransient<IEnvironmentsService, EnvironmentsService>();
builder.Services.AddTransient<ITenantsService, TenantsService>();
builder.Services.AddSingleton<IProgressTaskManager, ProgressTaskManager>();
builder.Services.AddTransient<IAmServerConfigurationService, AmServerConfigurationService>();
builder.Services.AddTransient<IAmServerService, AmServerService>();
builder.Services.AddTransient<IEntityImportService, EntityImportService>();
builder.Services.AddTransient<IPartialObjectService, PartialObjectService>();
builder.Services.AddTransient<IPackageManagementService, PackageManagementService>();
builder.Services.AddTransient<IAmObjectTransferService, AmObjectTransferService>();
builder.Services.AddTransient<IAmFileService, FileService>();
builder.Services.AddTransient<IFileVariableService, FileVariableService>();
builder.Services.AddTransient<ILayerManagementService, LayerManagementService>();
builder.Services.AddTransient<ISccmConversionService, SccmConversionService>();
builder.Services.AddTransient<IValidationService, ValidationService>();
// vCenter stand-in (issue 9, hypervisor part): the VMware services of the DI file
builder.Services.AddTransient<AM.Web.Services.Hypervisors.IHypervisorService, AM.Web.Services.Hypervisors.VmWareVimService>();
builder.Services.AddTransient<AM.Web.Services.Hypervisors.IVmWareFileService, AM.Web.Services.Hypervisors.VmWareFileService>();
builder.Services.AddTransient<IEnvironmentCompareService, EnvironmentCompareService>();
builder.Services.AddTransient<IEnvironmentComparePairFactory, EnvironmentComparePairFactory>();
builder.Services.AddTransient<ITenantReportService, TenantReportService>();
builder.Services.AddTransient<IItemStatusManager, ItemStatusManager>();
builder.Services.AddTransient<IChangeDetailsService, ChangeDetailsService>();
builder.Services.AddTransient<IVariableProviderService, VariableProviderService>();
builder.Services.AddTransient<ICollectionsManagementService, CollectionManagementService>();
builder.Services.AddTransient<IEntityArrangeService, EntityArrangeService>();
builder.Services.AddTransient<IEntityMoveFacadeService, EntityMoveFacadeService>();
builder.Services.AddTransient<IEntityMoveLocalService, EntityMoveLocalService>();
builder.Services.AddTransient<IEntityMoveOutboundService, EntityMoveOutboundService>();
builder.Services.AddTransient<IEntityMoveInboundService, EntityMoveInboundService>();
builder.Services.AddTransient<IFileClientService, FileClientService>();
builder.Services.AddSingleton<IAmSynchronizationService, AmSynchronizationService>();
builder.Services.AddSingleton<IDataPortalService, DataPortalRepository>();
// Remote actions, maintenance, errors, remote desktop and tracking data (issue 7)
builder.Services.AddTransient<AM.Web.Services.Actions.IRemoteActionService, AM.Web.Services.Actions.RemoteActionService>();
builder.Services.AddTransient<AM.Web.Services.Actions.IMaintenanceActionService, AM.Web.Services.Actions.MaintenanceActionService>();
builder.Services.AddTransient<AM.Web.Services.Actions.IRemoteDesktopActionService, AM.Web.Services.Actions.RemoteDesktopActionService>();
builder.Services.AddTransient<AM.Web.Services.Actions.IComputerErrorService, AM.Web.Services.Actions.ComputerErrorService>();
builder.Services.AddTransient<AM.Web.Services.Actions.ITrackingDataService, AM.Web.Services.Actions.TrackingDataService>();
EnvironmentsInfoUtilities.RegisterEnvironments();
ApplicationContext.Current.RegisterContext<IAmDtapRepository>(new DtapXmlRepository());
builder.Services.AddAmDataServices();

// Reporting (issue 8): usage reporting, application usage, summaries, housekeeping, logs and metrics.
builder.Services.AddScoped<IUsageReportingRepository, UsageReportingRepository>();
builder.Services.AddScoped<IApplicationUsageServerRepository, ApplicationUsageServerRepository>();
builder.Services.AddTransient<IAppUsageDataProcessor, AppUsageDataProcessor>();
builder.Services.AddTransient<IAppUsageServer, AppUsageServer>();
builder.Services.AddTransient<ISummaryReportService, SummaryReportService>();
builder.Services.AddSingleton<ISummaryReportMaintenanceService, SummaryReportMaintenanceService>();
builder.Services.AddTransient<IUserUsageSummaryReportService, UserUsageSummaryReportService>();
builder.Services.AddSingleton<IRawAppReportDataHouseKeepingService, AppUsageReportsMaintenanceService>();
builder.Services.AddSingleton<IRawUserReportDataHouseKeepingService, UserUsageReportsMaintenanceService>();
builder.Services.AddSingleton<IDataHouseKeepingSettingsService, DataHouseKeepingSettingsService>();
builder.Services.AddSingleton<ILogFileMaintenanceService, LogFileMaintenanceService>();
builder.Services.AddTransient<ILightweightService, LightweightService>();
builder.Services.AddTransient<ILogFileReader, LogFileReader>();
// Image management and image builds (issues 9-10): vCenter, recipes, configuration and images (image records kept in the
// data store); builds with their queue, schedule and deployment tasks, whose hub updates carry DeploymentTask's fields;
// the stand-in of AM's runtime scripts on the share; deployment tasks that a stopped server left running end as failed.
builder.Services.AddTransient<IImageDataReader, ImageDataRepository>();
builder.Services.AddTransient<IImageDataWriter, ImageDataRepository>();
builder.Services.AddTransient<IImageManagementService, ImageManagementService>();
builder.Services.AddTransient<IImageManagementConfigurationService, ImageManagementConfigurationService>();
builder.Services.AddTransient<IWizardUtilitiesService, WizardUtilitiesService>();
builder.Services.AddTransient<IVirtualDiskManagementService, VirtualDiskManagementService>();
builder.Services.AddTransient<IVmWareActionService, VmWareActionService>();
builder.Services.AddSingleton<IImageCreationQueueService, ImageCreationQueueService>();
builder.Services.AddTransient<IImageCreationService, ImageCreationService>();
builder.Services.AddTransient<IDeploymentProgressFileService, DeploymentProgressFileService>();
builder.Services.AddHostedService<ScheduledImageCreationService>();
builder.Services.Configure<JsonHubProtocolOptions>(options => options.PayloadSerializerOptions.IncludeFields = true);
AM.Stubs.StandInAmRuntime.Install();
DeploymentTaskFileUtilities.CheckEnvironmentsForAbandonedTasks();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    await StartupUtilities.EnsureDatabaseCreated(scope.ServiceProvider);
    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
    var administrator = await StartupUtilities.CreateUserIfDoesntExist(userManager,
        new User { UserName = builder.Configuration["Administrator"] ?? "admin" });
    await StartupUtilities.AddGroupToUserIfNotAddedYet(userManager, administrator, "Administrators");
}

// Reporting (issue 8): the summaries and clean-ups run at the times that their services give.
app.Services.GetRequiredService<ISummaryReportMaintenanceService>().StartSummaryCreation();
app.Services.GetRequiredService<IRawAppReportDataHouseKeepingService>().StartCleanup();
app.Services.GetRequiredService<IRawUserReportDataHouseKeepingService>().StartCleanup();
app.Services.GetRequiredService<ILogFileMaintenanceService>().StartLogFileMaintenance();

app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
{
    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    await context.Response.WriteAsJsonAsync(new { message = context.Features.Get<IExceptionHandlerFeature>()?.Error.Message });
}));
app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.UseAuthentication();
app.UseAuthorization();
app.MapHub<ProgressHub>("/" + ProgressHub.SignalREndpointName);
app.MapHub<DataUpdateHub>("/dataUpdateHub");
app.MapHub<ImageManagementHub>("/imageManagementHub");
app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
app.Run();

public partial class Program
{
}
