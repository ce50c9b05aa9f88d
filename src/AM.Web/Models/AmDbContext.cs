using Microsoft.AspNetCore.Identity;
using AM.Web.Utilities;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace AM.Web.Models
{
    /// <summary>
    /// Identity store for users and roles, extended with a navigable Roles collection on User.
    /// </summary>
    public class AmDbContext : IdentityDbContext<User, Role, string>
    {
        /// <summary>
        /// With no options given, OnConfiguring still supplies the SQLite provider.
        /// </summary>
        public AmDbContext()
        {

        }

        public AmDbContext(Microsoft.EntityFrameworkCore.DbContextOptions<AmDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(Microsoft.EntityFrameworkCore.ModelBuilder builder)
        {
            // Must run first so the Identity mappings exist before the Roles relation is layered
            // on them.
            base.OnModelCreating(builder);

            // Customize the ASP.NET Identity model and override the defaults if needed.
            // For example, you can rename the ASP.NET Identity table names and more.
            // Add your customizations after calling base.OnModelCreating(builder);
            builder.Entity<User>().HasMany<IdentityUserRole<string>>(p => p.Roles).WithOne().HasForeignKey(p => p.UserId).IsRequired();
        }

        /// <summary>
        /// Runs for every instance, including those built with options, and always points at the
        /// users database file.
        /// </summary>
        protected override void OnConfiguring(Microsoft.EntityFrameworkCore.DbContextOptionsBuilder optionsBuilder)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = ConfigurationUtilities.GetUsersDatabasePath() };
            var connectionString = builder.ToString();
            var connection = new SqliteConnection(connectionString);
            // The context disposes this connection when it is disposed.
            optionsBuilder.UseSqlite(connection, contextOwnsConnection: true);
        }
    }
}
