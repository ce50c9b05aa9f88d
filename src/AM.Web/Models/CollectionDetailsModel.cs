/*
 * Plain data holder for a collection's identifier, name, description and type identifier, with no
 * behavior.
 */
using System;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models
{
    public class CollectionDetailsModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid TypeId { get; set; }
    }
}
