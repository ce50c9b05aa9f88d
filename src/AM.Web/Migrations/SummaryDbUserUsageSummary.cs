/*
 * Adds the UserUsageSummary table on top of the initial migration and records the full
 * three-entity model as its target. Up uses the CreateTable builder instead of raw SQL. Unlike the
 * initial migration, it makes no existence check, so the table must not already exist when it
 * runs. Down removes only this table and leaves the two earlier tables and their data in place.
 */
using Microsoft.EntityFrameworkCore;
using AM.Web.Services.Reporting.Summary;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AM.Web.Migrations
{
    [DbContext(typeof(SummaryDbContext))]
    [Migration("20170728145707_SummaryDbUserUsageSummary")]
    public class SummaryDbUserUsageSummary : Migration
    {
      protected override void Up(MigrationBuilder migrationBuilder) {
        // Both count columns are non-nullable, so they become NOT NULL. The string columns allow
        // null.
        migrationBuilder.CreateTable(
              name: "UserUsageSummary",
              columns: table => new {
                Id = table.Column<long>(nullable: false)
                    .Annotation("Autoincrement", true),
                ConcurrentUserCount = table.Column<int>(nullable: false),
                Date = table.Column<string>(nullable: true),
                EnvironmentId = table.Column<string>(nullable: true),
                UniqueUserCount = table.Column<int>(nullable: false),
                UniqueUserIds = table.Column<string>(nullable: true)
              },
              constraints: table => {
                // The constraint name follows the PK_<table> pattern used by the initial
                // migration's SQL.
                table.PrimaryKey("PK_UserUsageSummary", x => x.Id);
              });
      }


        /// <summary>
        /// Reverting this step drops only UserUsageSummary. ApplicationUsageSyncTimes and
        /// ApplicationUsageSummary stay untouched.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UserUsageSummary");
        }

        /// <summary>
        /// This model matches the context snapshot exactly, which is the state once this migration
        /// has been applied.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "1.0.1");

            modelBuilder.Entity("AM.Reporting.Summary.ApplicationUsageSyncTimeDbModel", b =>
                {
                    b.Property<string>("TenantId");

                    b.Property<string>("SyncDate");

                    b.HasKey("TenantId");

                    b.ToTable("ApplicationUsageSyncTimes");
                });

            modelBuilder.Entity("AM.Reporting.Summary.ApplicationUsageSummaryDbModel", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<string>("ApplicationName");

                    b.Property<string>("ApplicationPath");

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
