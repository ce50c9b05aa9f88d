/*
 * Describes Entity Framework Core's current model for SummaryDbContext, with three entities mapped
 * to the ApplicationUsageSyncTimes, ApplicationUsageSummary and UserUsageSummary tables. When the
 * next migration is added, EF compares this snapshot with the live model to work out the schema
 * changes. It is identical to the target model of the UserUsageSummary migration, so the two must
 * be changed together.
 */
using AM.Web.Services.Reporting.Summary;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AM.Web.Migrations
{
    [DbContext(typeof(SummaryDbContext))]
    class SummaryDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.0.1");

            // Keyed on TenantId alone, so the table holds at most one sync row per tenant.
            modelBuilder.Entity("AM.Reporting.Summary.ApplicationUsageSyncTimeDbModel", b =>
                {
                    b.Property<string>("TenantId");

                    b.Property<string>("SyncDate");

                    b.HasKey("TenantId");

                    b.ToTable("ApplicationUsageSyncTimes");
                });

            modelBuilder.Entity("AM.Reporting.Summary.ApplicationUsageSummaryDbModel", b =>
                {
                    // The database generates Id when a row is inserted; callers leave it unset.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApplicationName");

                    b.Property<string>("ApplicationPath");

                    // Dates are kept as strings here, not as DateTime values.
                    b.Property<string>("Date");

                    b.Property<string>("EnvironmentId");

                    b.Property<int>("NumberOfUses");

                    b.Property<string>("TenantId");

                    b.Property<string>("UserIds");

                    b.HasKey("Id");

                    b.ToTable("ApplicationUsageSummary");
                });

            modelBuilder.Entity("AM.Reporting.Summary.UserUsageSummaryDbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<int>("ConcurrentUserCount");

                    b.Property<string>("Date");

                    b.Property<string>("EnvironmentId");

                    b.Property<int>("UniqueUserCount");

                    b.Property<string>("UniqueUserIds");

                    b.HasKey("Id");

                    b.ToTable("UserUsageSummary");
                });
        }
    }
}
