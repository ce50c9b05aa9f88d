/*
 * Usage reporting user keyed by SID, with the user name kept alongside.
 */
using System.ComponentModel.DataAnnotations;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models.Reporting.UsageReporting
{
    public class UsageReportingUser
    {
        public string UserName { get; set; }
        [Key]
        public string SID { get; set; }
    }
}
