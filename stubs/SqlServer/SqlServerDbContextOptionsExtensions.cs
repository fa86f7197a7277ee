// Stand-in for SQL Server (Microsoft.EntityFrameworkCore.SqlServer's UseSqlServer and
// EnableRetryOnFailure), as there is no SQL Server here: the context is handed on to SQLite
// (Microsoft.EntityFrameworkCore.Sqlite), and the connection string names a SQLite file.
using System;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null)
        {
            return optionsBuilder.UseSqlite(connectionString, sqlite => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(sqlite)));
        }
    }

    public class SqlServerDbContextOptionsBuilder
    {
        private readonly SqliteDbContextOptionsBuilder _sqlite;

        public SqlServerDbContextOptionsBuilder(SqliteDbContextOptionsBuilder sqlite) => _sqlite = sqlite;

        /// <summary>
        /// Retries an operation that failed because the database file was busy or locked.
        /// </summary>
        public SqlServerDbContextOptionsBuilder EnableRetryOnFailure()
        {
            _sqlite.ExecutionStrategy(dependencies => new SqliteRetryingExecutionStrategy(dependencies));
            return this;
        }

        private sealed class SqliteRetryingExecutionStrategy : ExecutionStrategy
        {
            private const int SqliteBusy = 5;
            private const int SqliteLocked = 6;

            public SqliteRetryingExecutionStrategy(ExecutionStrategyDependencies dependencies) : base(dependencies, DefaultMaxRetryCount, DefaultMaxDelay)
            {
            }

            protected override bool ShouldRetryOn(Exception exception)
            {
                return exception is SqliteException sqlite && (sqlite.SqliteErrorCode == SqliteBusy || sqlite.SqliteErrorCode == SqliteLocked);
            }
        }
    }
}
