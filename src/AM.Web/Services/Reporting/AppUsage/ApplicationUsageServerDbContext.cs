/*
 * Entity Framework Core context over a SQLite file whose path is given at construction, exposing
 * sets of users, applications, processes, Dtaps and environments; OnConfiguring builds the SQLite
 * connection from that path whenever the context is configured.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using AM.Reporting.AppUsage.Server.Types;

namespace AM.Web.Services.Reporting.AppUsage;

public class ApplicationUsageServerDbContext: DbContext
{
    private readonly string _pathToDb;
    public DbSet<UserDbModel> Users { get; set; }
    public DbSet<ApplicationDbModel> Applications { get; set; }
    public DbSet<ProcessDbModel> Processes { get; set; }
    public DbSet<DtapDbModel> Dtaps { get; set; }
    public DbSet<EnvironmentDbModel> Environments { get; set; }
    
    public ApplicationUsageServerDbContext(string pathToDb)
    {
        _pathToDb = pathToDb;
    }
    
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // The builder turns the raw file path into a well-formed connection string, quoting it
        // where needed.
        var connectionStringBuilder = new SqliteConnectionStringBuilder { DataSource = _pathToDb };
        var connectionString = connectionStringBuilder.ToString();
        var connection = new SqliteConnection(connectionString);
        optionsBuilder.UseSqlite(connection);
    }
}
