/*
 * Registers the web application's services with the dependency-injection container and performs
 * two eager setup steps along the way. Each call maps an interface to an implementation with a
 * lifetime: transient gives a new instance per resolution, scoped gives one per request scope, and
 * singleton gives one for the application's life. Environments are registered and a DTAP
 * repository is handed to ApplicationContext during the call itself, so these side effects happen
 * at startup and not on first use. The method ends by delegating to AddAmDataServices and returns
 * the same collection so calls can be chained.
 */
using System;
using System.Net.Http;
using AM.Data.Services.Configuration;
using AM.Reporting.AppUsage.Server;
using AM.Reporting.AppUsage.Server.DataProcessing;
using AM.Reporting.AppUsage.Server.Interfaces;
using AM.Reporting.AppUsage.Server.Types;
using AM.Reporting.Summary;
using AM.Services.Synchronization.Contracts;
using AM.Services.Synchronization.Service;
using AM.Web.Models;
using AM.Web.Models.DataPortal;
using AM.Web.Services;
using AM.Web.Services.Account;
using AM.Web.Services.Actions;
using AM.Web.Services.Certificates;
using AM.Web.Services.Configuration;
using AM.Web.Services.Data;
using AM.Web.Services.Data.ChangeManagement;
using AM.Web.Services.Data.Collections;
using AM.Web.Services.Data.EnvironmentCompare;
using AM.Web.Services.Data.EnvironmentCompare.EntityRelocation;
using AM.Web.Services.Data.Layers;
using AM.Web.Services.Data.TenantReport;
using AM.Web.Services.DataHouseKeeping;
using AM.Web.Services.File;
using AM.Web.Services.File.LogFile;
using AM.Web.Services.Hypervisors;
using AM.Web.Services.Imaging;
using AM.Web.Services.Jwt;
using AM.Web.Services.Packaging;
using AM.Web.Services.ProgressReporting;
using AM.Web.Services.Reporting;
using AM.Web.Services.Reporting.AppUsage;
using AM.Web.Services.Reporting.Summary;
using AM.Web.Services.Sccm;
using AM.Web.Services.Servers;
using AM.Web.Services.Wizard;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.XmlPersistor.Dtap;
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;
using AutomationMachine.Licensing.AMLicenseReader;
using AutomationMachine.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace AM.Web.Utilities.Startup {
    public static class ServiceCollectionDependencyInjectionExtensions {
        /// <summary>
        /// Call this once while the container is being built: registering an interface a second
        /// time makes the later registration win when a single instance is resolved, and
        /// RegisterEnvironments and the DTAP repository setup would run again.
        /// </summary>
        public static IServiceCollection ConfigureAmDependencyInjection(this IServiceCollection services) {
            // User Services
            services.AddTransient<IUserService, UserService>();

            // Lightweight service
            services.AddTransient<ILightweightService, LightweightService>();

            // Data services
            services.AddTransient<IDataPortalEnvironmentService, DataPortalEnvironmentService>();

            // Validation services
            services.AddTransient<IValidationService, ValidationService>();

            // SCCM Import services
            services.AddTransient<ISccmConversionService, SccmConversionService>();

            // Configuration services
            services.AddTransient<IDtoService, DtoService>();

            // Environment services
            services.AddTransient<IEnvironmentsService, EnvironmentsService>();

            // Tenants services
            services.AddTransient<ITenantsService, TenantsService>();

            // Collections
            services.AddTransient<ICollectionsManagementService, CollectionManagementService>();

            // Initialize environments to have all environments ready for services to access
            EnvironmentsInfoUtilities.RegisterEnvironments();

            // Register Dataportal Server to when communicating with Dataportal Server bundled with the application
            services.AddSingleton<IAmSynchronizationService, AmSynchronizationService>();

            // This shares the singleton lifetime of the synchronization service above, so one
            // DataPortalRepository instance serves every consumer and any state it holds is shared
            // by all requests.
            services.AddSingleton<IDataPortalService, DataPortalRepository>();

            // Register Progress Tasks Manager that keeps track of multiple asynchronous tasks
            // that report their progress
            services.AddSingleton<IProgressTaskManager, ProgressTaskManager>();

            // Register DTAP Repository to be used
            DtapXmlRepository amDtapRepository = new DtapXmlRepository();
            // The repository is passed to ApplicationContext.Current.RegisterContext under
            // IAmDtapRepository and is not added to the service collection, so the container
            // cannot inject it; code that needs it must go through ApplicationContext.
            ApplicationContext.Current.RegisterContext<IAmDtapRepository>(amDtapRepository);

            // Register Image Creation Queue service
            services.AddSingleton<IImageCreationQueueService, ImageCreationQueueService>();

            // Register VmWare Services
            services.AddTransient<IHypervisorService, VmWareVimService>();
            // These image services are transient, so each consumer gets its own instance, unlike
            // the image creation queue registered above, which is a single instance for the whole
            // application.
            services.AddTransient<IVmWareFileService, VmWareFileService>();
            services.AddTransient<IImageManagementService, ImageManagementService>();
            services.AddTransient<IVirtualDiskManagementService, VirtualDiskManagementService>();
            services.AddTransient<IImageCreationService, ImageCreationService>();
            services.AddTransient<IImageManagementConfigurationService, ImageManagementConfigurationService>();

            // Register Server Usage
            services.AddScoped<IUsageReportingRepository, UsageReportingRepository>();

            // Register Wizard Services
            services.AddTransient<IPartialObjectService, PartialObjectService>();

            // Register AppUsageServer
            services.AddScoped<IApplicationUsageServerRepository, ApplicationUsageServerRepository>();
            // These two are transient while the repository above is scoped; a transient that takes
            // that repository as a dependency receives the instance of the scope it is resolved
            // in.
            services.AddTransient<IAppUsageDataProcessor, AppUsageDataProcessor>();
            services.AddTransient<IAppUsageServer, AppUsageServer>();

            // Register License Manager
            services.AddSingleton<ILicenseManager, LicenseManager>();

            // Register File Services
            services.AddTransient<IAmFileService, FileService>();
            // The file client service is transient like the file service, so neither keeps state
            // between resolutions.
            services.AddTransient<IFileClientService, FileClientService>();

            // Register Data Services
            services.AddTransient<IEnvironmentCompareService, EnvironmentCompareService>();
            services.AddTransient<ITenantReportService, TenantReportService>();

            // Entity Move Services
            services.AddTransient<IEnvironmentComparePairFactory, EnvironmentComparePairFactory>();
            // All eight entity move registrations in this group are transient, so any state that
            // must outlive one resolution cannot live in these instances.
            services.AddTransient<IItemStatusManager, ItemStatusManager>();
            services.AddTransient<IChangeDetailsService, ChangeDetailsService>();
            services.AddTransient<IFileVariableService, FileVariableService>();
            services.AddTransient<IEntityArrangeService, EntityArrangeService>();
            services.AddTransient<IEntityMoveFacadeService, EntityMoveFacadeService>();
            services.AddTransient<IEntityMoveLocalService, EntityMoveLocalService>();
            services.AddTransient<IEntityMoveOutboundService, EntityMoveOutboundService>();
            services.AddTransient<IEntityMoveInboundService, EntityMoveInboundService>();

            // Also transient; a new transfer service is built for every injection point.
            services.AddTransient<IAmObjectTransferService, AmObjectTransferService>();

            // Register Log file services
            services.AddSingleton<ILogFileMaintenanceService, LogFileMaintenanceService>();

            // Register Credentials validation service
            services.AddTransient<ICredentialsValidationService, CredentialsValidationService>();

            services.AddTransient<IWizardUtilitiesService, WizardUtilitiesService>();

            // Register reporting services
            services.AddTransient<ISummaryReportService, SummaryReportService>();
            // The maintenance service is a singleton between two transient report services; a
            // singleton must not take a scoped dependency, which scope validation rejects, and a
            // transient it takes is kept for the application's life.
            services.AddSingleton<ISummaryReportMaintenanceService, SummaryReportMaintenanceService>();
            services.AddTransient<IUserUsageSummaryReportService, UserUsageSummaryReportService>();

            // Register AmServerConfigurationService
            services.AddTransient<IAmServerConfigurationService, AmServerConfigurationService>();

            // Variable providers
            services.AddTransient<IVariableProviderService, VariableProviderService>();

            // Both raw-data housekeeping services are singletons, so one instance of each lives
            // for the application, and the same rule on scoped dependencies applies to them.
            services.AddSingleton<IRawAppReportDataHouseKeepingService, AppUsageReportsMaintenanceService>();
            services.AddSingleton<IRawUserReportDataHouseKeepingService, UserUsageReportsMaintenanceService>();

            // The settings service is a singleton too, giving every consumer the same instance.
            services.AddSingleton<IDataHouseKeepingSettingsService, DataHouseKeepingSettingsService>();

            // The log file reader is transient while the log file maintenance service registered
            // earlier is a singleton.
            services.AddTransient<ILogFileReader, LogFileReader>();

            // Register Remote Services
            services.AddTransient<IRemoteActionService, RemoteActionService>();
            // Remote, maintenance, remote desktop, computer error and tracking data services are
            // all transient; each injection point gets a new instance.
            services.AddTransient<IMaintenanceActionService, MaintenanceActionService>();
            services.AddTransient<IRemoteDesktopActionService, RemoteDesktopActionService>();
            services.AddTransient<IComputerErrorService, ComputerErrorService>();
            services.AddTransient<ITrackingDataService, TrackingDataService>();

            services.AddTransient<IDeploymentProgressFileService, DeploymentProgressFileService>();

            // Register import service
            services.AddTransient<IEntityImportService, EntityImportService>();

            // Servers
            services.AddTransient<IAmServerService, AmServerService>();

            // Certificate validation service
            services.AddSingleton<ICertificateValidationService, CertificateValidationService>();

            // Vmware actions services
            services.AddTransient<IVmWareActionService, VmWareActionService>();

            // Layer Management service
            services.AddTransient<ILayerManagementService, LayerManagementService>();

            // Package Management Service
            services.AddTransient<IPackageManagementService, PackageManagementService>();

            // Action Items template service
            services.AddTransient<IActionItemTemplateService, ActionItemTemplateService>();

            // Scheduled Image Creation Service
            services.AddHostedService<ScheduledImageCreationService>();

            // Jwt token issuer
            services.AddTransient<ITokenIssuer, TokenIssuer>();

            // Add am authentication service
            services.AddTransient<IAmAuthenticationService, AmAuthenticationService>();

            // Register DataServices dependencies
            services.AddAmDataServices();

            // Returning the collection lets a caller chain further registrations after this one.
            return services;
        }
    }
}
