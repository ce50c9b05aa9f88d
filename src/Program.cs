using AM.Web.Hubs;
using AM.Web.Imaging.Progress;
using AM.Web.Models;
using AM.Web.Models.Reporting.UsageReporting;
using AM.Web.Services.File.LogFile;
using AM.Web.Services.Reporting;
using AM.Web.Services.Reporting.Summary;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup;
using AM.Web.Utilities.Startup.Authorization;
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

builder.Services.ConfigureAmDependencyInjection();
// System.Text.Json skips public fields by default, so without this the SignalR hubs would send
// payload objects without their fields.
builder.Services.Configure<JsonHubProtocolOptions>(options => options.PayloadSerializerOptions.IncludeFields = true);
AM.Stubs.StandInAmRuntime.Install();
// The task is discarded, so startup goes on without waiting for it.
_ = DeploymentTaskFileUtilities.CheckEnvironmentsForAbandonedTasks();

var app = builder.Build();

// UserManager and the EF contexts are registered as scoped, so they are resolved from a scope that
// is disposed once seeding ends.
using (var scope = app.Services.CreateScope())
{
    await StartupUtilities.EnsureDatabaseCreated(scope.ServiceProvider);
    var userManager = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
    var administrator = await StartupUtilities.CreateUserIfDoesntExist(userManager,
        new User { UserName = builder.Configuration["Administrator"] ?? "admin" });
    await StartupUtilities.AddGroupToUserIfNotAddedYet(userManager, administrator, "Administrators");
}

// Reporting: the summaries and clean-ups run at the times that their services give.
app.Services.GetRequiredService<ISummaryReportMaintenanceService>().StartSummaryCreation();
app.Services.GetRequiredService<IRawAppReportDataHouseKeepingService>().StartCleanup();
app.Services.GetRequiredService<IRawUserReportDataHouseKeepingService>().StartCleanup();
app.Services.GetRequiredService<ILogFileMaintenanceService>().StartLogFileMaintenance();

app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
{
    // The client gets a 500 with a JSON body such as {"message":"..."}, and message is null when
    // no exception feature is present.
    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    await context.Response.WriteAsJsonAsync(new { message = context.Features.Get<IExceptionHandlerFeature>()?.Error.Message });
}));
app.UseStaticFiles();
// Order matters: authentication must run before authorization, or every request would look
// anonymous to the authenticated-user policy.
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
