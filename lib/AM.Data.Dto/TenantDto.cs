/*
 * Maps a DTAP chain to a tenant record that carries only its id and name.
 */
using System;
using AutomationMachine.Data.Domain.Models.Environment;

namespace AM.Data.Dto
{
    public class TenantDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public static TenantDto FromAmDtapChain(AmDtapChain dtapChain)
        {
            return new TenantDto { Id = dtapChain.Id, Name = dtapChain.Name };
        }
    }
}
