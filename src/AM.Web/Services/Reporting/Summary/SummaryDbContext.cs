/*
 * Entity Framework Core context over a SQLite file that holds the application-usage summaries,
 * their sync times and the user-usage summaries. The path given to the constructor becomes the
 * connection's data source each time the context is configured; the parameterless constructor
 * leaves that path null.
 */
using AM.Reporting.Summary;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace AM.Web.Services.Reporting.Summary
{
	public class SummaryDbContext : DbContext
	{
		private readonly string _pathToDatabase;

		public DbSet<ApplicationUsageSummaryDbModel> ApplicationUsageSummary { get; set; }
		public DbSet<ApplicationUsageSyncTimeDbModel> ApplicationUsageSyncTimes { get; set; }
		public DbSet<UserUsageSummaryDbModel> UserUsageSummary { get; set; }


		public SummaryDbContext() : base()
		{
		}

		public SummaryDbContext(string pathToDatabase) : base()
		{
			_pathToDatabase = pathToDatabase;
		}

		protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
		{
			var connectionStringBuilder = new SqliteConnectionStringBuilder { DataSource = _pathToDatabase };
			var connectionString = connectionStringBuilder.ToString();

			// The connection is built here and passed to UseSqlite, so each context instance gets
			// its own connection to the file at _pathToDatabase.
			var connection = new SqliteConnection(connectionString);
			optionsBuilder.UseSqlite(connection);
		}
	}
}
