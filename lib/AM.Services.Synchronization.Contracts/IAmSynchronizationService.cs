/*
 * Contract through which other AM servers push tenant environment placements and ask for a tenant
 * reload.
 */
using System.Collections.Generic;
using AM.Services.Synchronization.Models;

namespace AM.Services.Synchronization.Contracts
{
    public interface IAmSynchronizationService
    {
        void ReceiveUpdate(List<Update> updates);

        void RefreshDtap();
    }
}
