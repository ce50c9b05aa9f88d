/*
 * Event map reference whose id is held as a string, not a Guid.
 */
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models.Packages
{
    public class EventMapDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
