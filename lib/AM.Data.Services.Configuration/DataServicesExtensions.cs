/*
 * Sets up the data layer for dependency injection. It registers the data manager and complex
 * validation containers in the global application context, then adds the data services as
 * transient registrations. ItemStatusStore and ImageDataRepository each back both their reader and
 * their writer interface, so every resolution gets a new instance; they have no fields, and their
 * data lives in files.
 */
using AM.Data.Auditing.Charts;
using AM.Data.Manager.Changes.Status;
using AM.Data.Manager.Export;
using AM.Data.Manager.Images;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.BusinessObjects.Validation;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.XmlPersistor;
using Microsoft.Extensions.DependencyInjection;

namespace AM.Data.Services.Configuration
{
    public static class DataServicesExtensions
    {
        /// <summary>
        /// Registers the data store: the environments' repositories in the application context and the data services.
        /// </summary>
        public static IServiceCollection AddAmDataServices(this IServiceCollection services)
        {
            // These contexts are set on ApplicationContext.Current as soon as this method runs,
            // before any service provider exists.
            ApplicationContext.Current.RegisterContext<IDataManagerContainer>(new DataManagerContainer());
            ApplicationContext.Current.RegisterContext<IComplexValidationContainer>(new ComplexValidationContainer());
            services.AddTransient<IEnvironmentExportService, EnvironmentExportService>();
            services.AddTransient<IItemStatusReader, ItemStatusStore>();
            services.AddTransient<IItemStatusWriter, ItemStatusStore>();
            services.AddTransient<IEnvironmentChangesChart, EnvironmentChangesChart>();
            services.AddTransient<IImageDataReader, ImageDataRepository>();
            services.AddTransient<IImageDataWriter, ImageDataRepository>();
            return services;
        }
    }
}
