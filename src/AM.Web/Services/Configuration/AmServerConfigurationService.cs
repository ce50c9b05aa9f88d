/*
 * Thin facade over the environments repository for the list of AM servers. Each call resolves the
 * repository from the application-wide data manager container and forwards to it. GetAmServer
 * loads the full list and searches it in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Web.Services.Configuration
{
    public class AmServerConfigurationService : IAmServerConfigurationService
    {
        public List<AmServer> GetAmServers()
        {
            return ApplicationContext.Current
                                     .GetContext<IDataManagerContainer>()
                                     .GetEnvironmentsRepository()
                                     .GetAmServers();
        }

        public AmServer GetAmServer(Guid id)
        {
            // Returns null when no server has the id. If ids repeat, the first one in repository
            // order wins.
            return GetAmServers().FirstOrDefault(s => s.Id == id);
        }

        /// <summary>
        /// No checks are made here, so the server object goes to the repository as given.
        /// </summary>
        public void AddAmServer(AmServer server)
        {
            ApplicationContext.Current
                              .GetContext<IDataManagerContainer>()
                              .GetEnvironmentsRepository()
                              .AddAmServer(server);
        }

        public void EditAmServer(AmServer server)
        {
            ApplicationContext.Current
                              .GetContext<IDataManagerContainer>()
                              .GetEnvironmentsRepository()
                              .EditAmServer(server);
        }

        public void DeleteAmServer(Guid id)
        {
            ApplicationContext.Current
                              .GetContext<IDataManagerContainer>()
                              .GetEnvironmentsRepository()
                              .DeleteAmServer(id);
        }
    }
}
