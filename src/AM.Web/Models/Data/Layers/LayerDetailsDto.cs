/*
 * Transfer object for a layer's identity, owning environment and package list.
 */
using System;
using AM.Web.Models.Imaging;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models.Data.Layers
{
    public class LayerDetailsDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PackageListDetails PackageList { get; set; }
        public Guid EnvironmentId { get; set; }

        /// <summary>
        /// Copies only the id, name and environment id, leaving PackageList null;
        /// layer.EnvironmentInfo must not be null.
        /// </summary>
        public static LayerDetailsDto FromAmLayer(AmLayer layer)
        {
            return new LayerDetailsDto
            {
                Id = layer.Id,
                Name = layer.Name,
                EnvironmentId = layer.EnvironmentInfo.Id
            };
        }
    }
}
