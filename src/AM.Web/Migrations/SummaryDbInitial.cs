/*
 * Creates the first two summary tables in the database and records the two-entity model that
 * results. Up runs raw SQLite-style SQL with IF NOT EXISTS, so it does not fail when the tables
 * already exist. Down drops both tables. This migration's ID sorts before the UserUsageSummary
 * migration, so EF applies it first.
 */
using Microsoft.EntityFrameworkCore;
using AM.Web.Services.Reporting.Summary;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace AM.Web.Migrations
{
    [DbContext(typeof(SummaryDbContext))]
    [Migration("20170725062235_SummaryDbInitial")]
    public class SummaryDbInitial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder) {
          // The false argument keeps the statement inside the migration's transaction. TenantId is
          // the primary key, so it is NOT NULL.
          migrationBuilder.Sql(
            "CREATE TABLE IF NOT EXISTS ApplicationUsageSyncTimes (TenantId TEXT NOT NULL CONSTRAINT PK_ApplicationUsageSyncTimes PRIMARY KEY,SyncDate TEXT );",
            false);

          // In SQLite, AUTOINCREMENT stops the Id values of deleted rows from being reused.
          // NumberOfUses is NOT NULL to match the non-nullable int in the model.
          migrationBuilder.Sql(
            "CREATE TABLE IF NOT EXISTS ApplicationUsageSummary (Id INTEGER NOT NULL CONSTRAINT PK_ApplicationUsageSummary PRIMARY KEY AUTOINCREMENT, ApplicationName TEXT, ApplicationPath TEXT, Date TEXT, EnvironmentId TEXT, NumberOfUses INTEGER NOT NULL, TenantId TEXT, UserIds TEXT ); ",
            false);
        }

      /// <summary>
      /// Drops both tables along with all their rows. Neither table references the other, so the
      /// drop order does not matter.
      /// </summary>
      protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ApplicationUsageSyncTimes");

            migrationBuilder.DropTable(
                name: "ApplicationUsageSummary");
        }

        /// <summary>
        /// This target model has no UserUsageSummary entity yet, because the following migration
        /// adds it.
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
        }
    }
}
