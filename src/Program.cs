using AM.Data.Manager.Images;
using AM.Data.Services.Configuration;
using AM.Web.Hubs;
using AM.Web.Imaging.Progress;
using AM.Web.Models;
using AM.Web.Models.Reporting.UsageReporting;
using AM.Web.Services;
using AM.Web.Services.Account;
using AM.Web.Services.Actions;
using AM.Web.Services.Configuration;
using AM.Web.Services.Data;
using AM.Web.Services.Data.Layers;
using AM.Web.Services.File;
using AM.Web.Services.Imaging;
using AM.Web.Services.Packaging;
using AM.Web.Services.Sccm;
using AM.Web.Services.Wizard;
using AM.Web.Services.Jwt;
using AM.Web.Services.ProgressReporting;
using AM.Web.Services.Servers;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.XmlPersistor.Dtap;
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;
using AutomationMachine.Licensing.AMLicenseReader;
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
builder.Services.AddDbContext<UsageReportingContext>(options => options.UseSqlite(ConfigurationUtilities.GetReportingDatabasePath()));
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
// Remote actions, maintenance, errors, remote desktop and tracking data (issue 7)
builder.Services.AddTransient<AM.Web.Services.Actions.IRemoteActionService, AM.Web.Services.Actions.RemoteActionService>();
builder.Services.AddTransient<AM.Web.Services.Actions.IMaintenanceActionService, AM.Web.Services.Actions.MaintenanceActionService>();
builder.Services.AddTransient<AM.Web.Services.Actions.IRemoteDesktopActionService, AM.Web.Services.Actions.RemoteDesktopActionService>();
builder.Services.AddTransient<AM.Web.Services.Actions.IComputerErrorService, AM.Web.Services.Actions.ComputerErrorService>();
builder.Services.AddTransient<AM.Web.Services.Actions.ITrackingDataService, AM.Web.Services.Actions.TrackingDataService>();
EnvironmentsInfoUtilities.RegisterEnvironments();
ApplicationContext.Current.RegisterContext<IAmDtapRepository>(new DtapXmlRepository());
builder.Services.AddAmDataServices();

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
builder.Services.AddTransient<ILightweightService, LightweightService>();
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
