/*
 * Entity classes for the application usage database. A tenant (DtapDbModel) holds environments,
 * each environment holds users, and each user holds application records; each record also points
 * to a shared process entry. Navigation properties run both ways, and every list starts empty
 * rather than null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace AM.Reporting.AppUsage.Server.Types
{
    /// <summary>
    /// A tenant in ApplicationUsage.db.
    /// </summary>
    public class DtapDbModel
    {
        public string Id { get; set; }

        public List<EnvironmentDbModel> Environments { get; set; } = new List<EnvironmentDbModel>();
    }

    public class EnvironmentDbModel
    {
        public string Id { get; set; }

        public DtapDbModel Dtap { get; set; }

        public List<UserDbModel> Users { get; set; } = new List<UserDbModel>();
    }

    public class UserDbModel
    {
        /// <summary>
        /// Marks EntryId as the key, since it is not named Id like the keys of the other classes.
        /// </summary>
        [Key]
        public long EntryId { get; set; }

        public string UserName { get; set; }

        public EnvironmentDbModel Environment { get; set; }

        public List<ApplicationDbModel> Applications { get; set; } = new List<ApplicationDbModel>();
    }

    public class ProcessDbModel
    {
        public long Id { get; set; }

        public string ProcessName { get; set; }

        public string ProductName { get; set; }

        public List<ApplicationDbModel> Applications { get; set; } = new List<ApplicationDbModel>();
    }

    public class ApplicationDbModel
    {
        public long Id { get; set; }

        public UserDbModel User { get; set; }

        public ProcessDbModel Process { get; set; }

        public string Command { get; set; }

        public string CommandArgument { get; set; }

        public int PId { get; set; }

        public string ProcessPath { get; set; }

        public DateTime? StartTime { get; set; }

        public string Vendor { get; set; }

        public string Version { get; set; }
    }
}
