/*
 * Stands up actor services the way a program would, against a throwaway application folder. Each
 * TestHost makes a new temporary folder, writes the given files into it, publishes it through a
 * process-wide environment variable and places a SQLite database file inside it. WithDatabase
 * creates the state tables, then RegisterAsync registers the actor with the Service Fabric
 * runtime, wiring that database, a telemetry client feeding TelemetryCapture, and LogCapture as a
 * logging provider into the builder. Tests then read rows with Query, inspect captured logs and
 * telemetry, and poll with EventuallyAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.ServiceFabric.Actors.Runtime;
using NORSAREL.Foundation.Data;
using NORSAREL.Foundation.SF.Actors;
using Xunit;

// The tests set process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORSAREL.Foundation.SF.Tests
{
    /// <summary>
    /// Registers actor services as a program does, each in a new application folder, with logs and
    /// telemetry captured.
    /// </summary>
    public sealed class TestHost
    {
        /// <summary>
        /// Every service built here watches its settings files: polling keeps that off inotify's small
        /// per-user limit.
        /// </summary>
        [ModuleInitializer]
        internal static void SetEnvironment()
        {
            Environment.SetEnvironmentVariable("BRILATROSF_ENVIRONMENT", "Test");
            Environment.SetEnvironmentVariable("DOTNET_USE_POLLING_FILE_WATCHER", "true");
        }

        public TestHost(params (string Path, string Content)[] files)
        {
            ApplicationFolder = Directory.CreateTempSubdirectory("brilatro-").FullName;
            // Because the folder goes through the environment, a later TestHost replaces it for
            // anything that reads the variable afterwards.
            Environment.SetEnvironmentVariable("Fabric_Folder_Application", ApplicationFolder);
            foreach (var (path, content) in files)
            {
                // Paths may name subfolders, so the parent is created first, letting a path such
                // as "Config/Settings.json" be written.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(ApplicationFolder, path)));
                File.WriteAllText(Path.Combine(ApplicationFolder, path), content);
            }

            ConnectionString = $"Data Source={Path.Combine(ApplicationFolder, "actors.db")}";
            // Channel is set by its property initializer before this body runs, so telemetry sent
            // through this client is queued in Channel.Items rather than transmitted.
            Telemetry = new TelemetryClient(new TelemetryConfiguration { TelemetryChannel = Channel, ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000001" });
        }

        public string ApplicationFolder { get; }
        public string ConnectionString { get; }
        /// <summary>
        /// Each read builds a new options instance carrying this host's connection string.
        /// </summary>
        public IOptions<DataOptions> DataOptions => Options.Create(new DataOptions { ConnectionString = ConnectionString });
        /// <summary>
        /// Assigned inside the registration factory, so it stays null until the runtime calls the
        /// factory given in RegisterAsync, and holds the builder from the latest call.
        /// </summary>
        public IActorServiceBuilder Builder { get; private set; }
        public LogCapture Logs { get; } = new LogCapture();
        public TelemetryCapture Channel { get; } = new TelemetryCapture();
        public TelemetryClient Telemetry { get; }

        /// <summary>
        /// Creates the tables of the state type's context in this host's database file.
        /// </summary>
        public TestHost WithDatabase<TState>(BrilatroActorDatabaseStorageProviderSettings settings = null) where TState : BrilatroActorState, new()
        {
            using var db = new BrilatroActorDbContext<TState>(settings, DataOptions, NullLoggerFactory.Instance);
            // EnsureCreated does nothing when the file already holds tables.
            db.Database.EnsureCreated();
            return this;
        }

        /// <summary>
        /// Registers TActor's service with the host's database, logs and telemetry; build configures
        /// the builder further and builds the service.
        /// </summary>
        public async Task<TestHost> RegisterAsync<TActor>(Func<IActorServiceBuilder, ActorService> build) where TActor : Actor
        {
            await ActorRuntime.RegisterActorAsync<TActor>((context, actorType) =>
            {
                Builder = new ActorServiceBuilder(context, actorType).ConfigureServices(services => services
                    .Configure<DataOptions>(options => options.ConnectionString = ConnectionString)
                    .AddSingleton(Telemetry)
                    .AddLogging(logging => logging.AddProvider(Logs)));
                // build receives the builder with the database, telemetry and logging
                // registrations already made.
                return build(Builder);
            });
            return this;
        }

        /// <summary>
        /// Creates the CounterState tables before registering, so the actor's storage finds them.
        /// </summary>
        public Task<TestHost> RegisterCounterAsync() => WithDatabase<CounterState>().RegisterAsync<CounterActor>(
            builder => builder.Build<CounterActor, CounterState>((service, id, provider) => new CounterActor(service, id, provider)));

        public List<T> Query<T>(string sql, Func<SqliteDataReader, T> read)
        {
            // Each query opens its own connection and disposes it after the last row.
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = new SqliteCommand(sql, connection);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                // read runs once per row while the reader sits on it, and must copy values out
                // because the reader is disposed before the list is returned.
                rows.Add(read(reader));
            }

            return rows;
        }

        public static async Task EventuallyAsync(Func<bool> condition)
        {
            // The condition is checked before any wait, so an already-true condition returns at
            // once.
            for (var waited = 0; !condition(); waited += 10)
            {
                // Time is counted in nominal 10 ms steps: after 500 delays, with waited at 5000, a
                // still-false condition fails the test, so real elapsed time can exceed 5 s.
                Assert.True(waited < 5000, "the condition did not come true within 5 s");
                await Task.Delay(10);
            }
        }
    }

    /// <summary>
    /// One instance is both provider and logger for every category, and categories are not
    /// recorded.
    /// </summary>
    public sealed class LogCapture : ILoggerProvider, ILogger
    {
        public ConcurrentQueue<(int EventId, LogLevel Level, string Message, Exception Exception)> Entries { get; } = new ConcurrentQueue<(int, LogLevel, string, Exception)>();

        /// <summary>
        /// The default empty text matches every message, so Has(id) checks only the event id.
        /// </summary>
        public bool Has(int eventId, string text = "") => Entries.Any(e => e.EventId == eventId && e.Message.Contains(text));

        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Dispose() { }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The formatter runs at once, storing the final message text.
            Entries.Enqueue((eventId.Id, logLevel, formatter(state, exception), exception));
        }
    }

    /// <summary>
    /// Keeps every item in memory, and Flush and Dispose do nothing.
    /// </summary>
    public sealed class TelemetryCapture : ITelemetryChannel
    {
        public ConcurrentQueue<ITelemetry> Items { get; } = new ConcurrentQueue<ITelemetry>();
        public bool? DeveloperMode { get; set; }
        public string EndpointAddress { get; set; }
        public void Send(ITelemetry item) => Items.Enqueue(item);
        public void Flush() { }
        public void Dispose() { }
    }
}
