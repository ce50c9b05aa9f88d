/*
 * Pairs a collection id with the id of its environment.
 */
using System;

namespace AM.Web.Models.Utilities
{
    public class CollectionIdentifier
    {
        public Guid EnvironmentId { get; set; }
        public Guid CollectionId { get; set; }
    }
}
