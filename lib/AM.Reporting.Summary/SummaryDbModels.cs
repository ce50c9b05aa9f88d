/*
 * Rows of the summary database: daily application use counts, the last sync date of each tenant,
 * and daily user counts per environment. Dates are kept as strings and read back through unmapped
 * properties that parse them with the invariant culture.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;

namespace AM.Reporting.Summary
{
    public class ApplicationUsageSummaryDbModel
    {
        public long Id { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationPath { get; set; }
        public string Date { get; set; }
        public string EnvironmentId { get; set; }
        public int NumberOfUses { get; set; }
        public string TenantId { get; set; }
        public string UserIds { get; set; }

        /// <summary>
        /// This value is not stored; parsing throws when Date is null or does not hold a date that
        /// the invariant culture reads.
        /// </summary>
        [NotMapped]
        public DateTime DateTime => DateTime.Parse(Date, CultureInfo.InvariantCulture);
    }

    public class ApplicationUsageSyncTimeDbModel
    {
        /// <summary>
        /// The tenant id is the key, so a tenant has at most one sync row.
        /// </summary>
        [Key]
        public string TenantId { get; set; }
        public string SyncDate { get; set; }

        [NotMapped]
        public DateTime SyncDateTime => DateTime.Parse(SyncDate, CultureInfo.InvariantCulture);
    }

    public class UserUsageSummaryDbModel
    {
        public long Id { get; set; }
        public string EnvironmentId { get; set; }
        public string Date { get; set; }
        public int ConcurrentUserCount { get; set; }
        public int UniqueUserCount { get; set; }
        public string UniqueUserIds { get; set; }
    }
}
