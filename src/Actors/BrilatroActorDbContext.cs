/*
 * Entity Framework contexts that store actor reminders, and in the generic subclass actor state
 * records, in SQL Server. The constructor checks the connection string and falls back to empty
 * settings. OnConfiguring connects with retrying enabled, and OnModelCreating maps each entity to
 * the configured table. The generic context maps its state type first and then calls the base, so
 * one context covers both states and reminders.
 */
using System;
using NORSAREL.Foundation.Data;
using NORSAREL.Foundation.Sys;
using NORSAREL.Foundation.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace NORSAREL.Foundation.SF.Actors
{
    public class BrilatroActorDbContext : DbContext
    {
        protected readonly BrilatroActorDatabaseStorageProviderSettings _settings;
        private readonly IOptions<DataOptions> _options;
        private readonly ILoggerFactory _loggerFactory;

        public BrilatroActorDbContext(BrilatroActorDatabaseStorageProviderSettings settings, IOptions<DataOptions> options, ILoggerFactory loggerFactory)
        {
            // A null options object or a null connection string fails here, before any field is
            // set; an empty string is not rejected.
            if (options == null || options.Value?.ConnectionString == null)
            {
                throw new BrilatroException(EventCode.ActorDBContextConnectionStringIsNull, $"The connection string for {this.GetType().FullName} is null.");
            }
            // Null settings become an instance whose names are all null, so both OnModelCreating
            // methods fall through to Entity Framework's default table mapping.
            _settings = settings ?? new BrilatroActorDatabaseStorageProviderSettings();
            _options = options;
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public DbSet<BrilatroActorReminder> Reminders { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlServer(
                _options.Value.ConnectionString,
                options =>
                {
                    // Transient SQL Server failures are retried by the provider's execution
                    // strategy.
                    options.EnableRetryOnFailure();
                })
                .EnableSensitiveDataLogging(false)
                .UseLoggerFactory(_loggerFactory);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // A schema given without a table name is ignored; a name alone maps to that table in
            // the default schema.
            if (_settings.ActorReminderDatabaseTableName.IsNotNullOrEmpty() && _settings.ActorReminderDatabaseTableSchema.IsNotNullOrEmpty())
            {
                modelBuilder.Entity<BrilatroActorReminder>().ToTable(_settings.ActorReminderDatabaseTableName, _settings.ActorReminderDatabaseTableSchema);
            }
            else if (_settings.ActorReminderDatabaseTableName.IsNotNullOrEmpty())
            {
                modelBuilder.Entity<BrilatroActorReminder>().ToTable(_settings.ActorReminderDatabaseTableName);
            }
            base.OnModelCreating(modelBuilder);
        }
    }

    public class BrilatroActorDbContext<TBrilatroActorState> : BrilatroActorDbContext where TBrilatroActorState : BrilatroActorState, new()
    {
        public BrilatroActorDbContext(BrilatroActorDatabaseStorageProviderSettings settings, IOptions<DataOptions> options, ILoggerFactory loggerFactory) : base(settings, options, loggerFactory)
        {
        }

        public DbSet<TBrilatroActorState> States { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            if (_settings.ActorStateDatabaseTableName.IsNotNullOrEmpty() && _settings.ActorStateDatabaseTableSchema.IsNotNullOrEmpty())
            {
                modelBuilder.Entity<TBrilatroActorState>().ToTable(_settings.ActorStateDatabaseTableName, _settings.ActorStateDatabaseTableSchema);
            }
            else if (_settings.ActorStateDatabaseTableName.IsNotNullOrEmpty())
            {
                modelBuilder.Entity<TBrilatroActorState>().ToTable(_settings.ActorStateDatabaseTableName);
            }
            else
            {
                // With no table name configured, the state type is still registered and keeps its
                // conventional table name.
                modelBuilder.Entity<TBrilatroActorState>();
            }
            base.OnModelCreating(modelBuilder);
        }
    }
}
