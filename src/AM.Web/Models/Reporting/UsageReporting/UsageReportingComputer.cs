/*
 * Usage reporting computer entity keyed by ComputerId; the environment and collection ids are kept
 * as strings.
 */
using System.ComponentModel.DataAnnotations;
using AutomationMachine.Data.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace AM.Web.Models.Reporting.UsageReporting
{
    public class UsageReportingComputer 
    {
        [Key]
        public string ComputerId { get; set; } 
        public string ComputerName { get; set; }
        public string EnvironmentId { get; set; }
        public string CollectionId { get; set; }
    }
}
