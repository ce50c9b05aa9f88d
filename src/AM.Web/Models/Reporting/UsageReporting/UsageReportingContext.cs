/*
 * EF Core context for the usage reporting store, exposing user, computer and session tables.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace AM.Web.Models.Reporting.UsageReporting
{
    public class UsageReportingContext : DbContext
    {
        public UsageReportingContext(DbContextOptions<UsageReportingContext> options) : base(options)
        {}
        public DbSet<UsageReportingUser> Users { get; set; }
        public DbSet<UsageReportingComputer> Computers { get; set; }
        public DbSet<UsageReportingSession> Sessions { get; set; }

        protected override void OnModelCreating(ModelBuilder builder) {
            // Every entity maps to a table named after its CLR class, so Sessions is stored in a
            // table named UsageReportingSession rather than Sessions.
            foreach (var entity in builder.Model.GetEntityTypes()) {
                builder.Entity(entity.ClrType).ToTable(entity.ClrType.Name);
            }

            // Keys are declared again in fluent form even though User and Computer also carry
            // [Key]; sessions get a composite index on LogonTimestamp then LogoffTimestamp.
            builder.Entity<UsageReportingUser>().HasKey(m => m.SID);
            builder.Entity<UsageReportingComputer>().HasKey(m => m.ComputerId);
            builder.Entity<UsageReportingSession>().HasKey(m => m.Id);
            builder.Entity<UsageReportingSession>().HasIndex(s => new {s.LogonTimestamp, s.LogoffTimestamp});
            
            base.OnModelCreating(builder);
        }
    }
}
