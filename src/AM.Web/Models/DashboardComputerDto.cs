/*
 * Flat data shape for one computer row on a dashboard: identifiers, collection name, maintenance
 * and status text, and an error count.
 */
using System;
using AutomationMachine.Data.BusinessObjects;

namespace AM.Web.Models
{
    public class DashboardComputerDto
    {
        public Guid Id { get; set; }
        public Guid CollectionId  { get; set; }
        public string Collection { get; set; }
        public string MaintenanceStatus { get; set; }
        public string ComputerName { get; set; }
        public string Status { get; set; }
        public int Errors { get; set; }
    }
}
