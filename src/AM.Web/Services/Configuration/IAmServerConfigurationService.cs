/*
 * Synchronous create, read, update and delete contract for AmServer entries; single lookups and
 * deletes go by Guid, while add and edit take the whole entity.
 */
using AutomationMachine.Data.Configuration;
using System;
using System.Collections.Generic;

namespace AM.Web.Services.Configuration
{
    public interface IAmServerConfigurationService
    {
        List<AmServer> GetAmServers();

        void AddAmServer(AmServer server);

        void EditAmServer(AmServer server);

        void DeleteAmServer(Guid id);

        AmServer GetAmServer(Guid id);
    }
}
