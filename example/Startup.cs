/*
 * Prepares the example service: ConfigureServices points |DataDirectory| at the work folder, binds
 * DataOptions from configuration, creates the actor database with a short-lived context, then
 * registers one console logger factory as a singleton.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NORSAREL.Foundation.Data;
using NORSAREL.Foundation.SF;
using NORSAREL.Foundation.SF.Actors;

namespace Example
{
    public class Startup
    {
        public void Configure(IConfigurationBuilder builder)
        {
        }

        /// <summary>
        /// Takes the connection string from configuration (|DataDirectory| is the service's work
        /// folder), provisions the database and logs to the console, leaving out Entity Framework's
        /// own messages.
        /// </summary>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostingEnvironment environment)
        {
            // Set before the context below connects, so a connection string containing
            // |DataDirectory| resolves to the work folder.
            AppDomain.CurrentDomain.SetData("DataDirectory", environment.WorkRootPath);
            var dataOptions = new DataOptions { ConnectionString = configuration["Data:ConnectionString"] };
            services.Configure<DataOptions>(options => options.ConnectionString = dataOptions.ConnectionString);
            using (var db = new BrilatroActorDbContext<CounterState>(null, Options.Create(dataOptions), NullLoggerFactory.Instance))
            {
                // EnsureCreated builds the schema only when the database is missing; an existing
                // database is left unchanged.
                db.Database.EnsureCreated();
            }

            // Categories starting with "Microsoft" log only Warning and above.
            services.AddSingleton(LoggerFactory.Create(logging => logging.AddFilter("Microsoft", LogLevel.Warning).AddSimpleConsole(console => console.SingleLine = true)));
        }
    }
}
