/*
 * Collects configuration and service-registration delegates and turns them into a single Service
 * Fabric ActorService. The constructor builds a bootstrap configuration from environment
 * variables, plus a small internal provider holding the context, actor type, hosting environment
 * and that configuration; queued delegates receive this provider. Each build method first runs
 * InternalBuild, which may run only once per builder. InternalBuild layers the final
 * configuration, registers framework services and runs the delegates in the order they were added.
 * The build method then creates the application provider, resolves the database storage settings,
 * and passes the actor factory, any state manager factory and any state provider to ActorService.
 */
using System;
using System.Collections.Generic;
using System.Fabric;
using System.IO;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.ObjectPool;
using Microsoft.Extensions.Options;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;
using NORSAREL.Foundation.Configuration;
using NORSAREL.Foundation.Data;
using NORSAREL.Foundation.Sys.Collections.Generic;

namespace NORSAREL.Foundation.SF.Actors
{
    /// <summary>
    /// Callers queue delegates, then call exactly one build method; a second build call on the same
    /// instance throws.
    /// </summary>
    public class ActorServiceBuilder : IActorServiceBuilder
    {
        /// <summary>
        /// Runs in InternalBuild after the framework registrations, in the order added, so a plain
        /// AddSingleton here adds a later registration that wins when one instance is resolved.
        /// </summary>
        private readonly List<Action<IServiceCollection, IServiceProvider, IConfiguration>> _configureServicesDelegates = new List<Action<IServiceCollection, IServiceProvider, IConfiguration>>();
        /// <summary>
        /// Runs against the configuration builder after every built-in source, so any source a
        /// delegate adds overrides keys from the earlier ones.
        /// </summary>
        private readonly List<Action<IConfigurationBuilder, IServiceProvider>> _configureAppConfigurationBuilderDelegates = new List<Action<IConfigurationBuilder, IServiceProvider>>();
        /// <summary>
        /// The application service collection; it is built into a provider only after
        /// InternalBuild, and that provider is the one every actor receives.
        /// </summary>
        private readonly IServiceCollection _services;

        /// <summary>
        /// Set before any configuration is built, so a build that throws part-way still blocks a
        /// retry on the same builder.
        /// </summary>
        private bool _actorServiceBuilt;

        public ActorServiceBuilder(StatefulServiceContext serviceContext, ActorTypeInformation actorType)
        {
            ServiceContext = serviceContext ?? throw new ArgumentNullException(nameof(serviceContext));
            ActorType = actorType ?? throw new ArgumentNullException(nameof(actorType));

            // All three prefixes are read, and the provider strips the prefix from each key. When
            // two variables map to the same key, the later source wins, so "BRILATROSF_" overrides
            // the two Fabric forms.
            Configuration = new ConfigurationBuilder()
                .AddEnvironmentVariables("Fabric_")
                .AddEnvironmentVariables("FABRIC_")
                .AddEnvironmentVariables("BRILATROSF_")
                .Build();

            // Receives the bootstrap configuration; its Environment value later selects the
            // appsettings.{Environment}.json file and is passed to AddConfigurations.
            HostingEnvironment = new HostingEnvironment(Configuration, ServiceContext);

            _services = new ServiceCollection();

            // Kept separate from _services so the internal provider exists before any delegate
            // runs and holds only these registrations.
            var serviceProviderServices = new ServiceCollection();
            serviceProviderServices.AddSingleton(ServiceContext);
            // The context is registered as both StatefulServiceContext and its base
            // ServiceContext, so either type can be resolved.
            serviceProviderServices.AddSingleton<ServiceContext>(ServiceContext);
            serviceProviderServices.AddSingleton(ActorType);
            serviceProviderServices.AddSingleton(HostingEnvironment);
            serviceProviderServices.AddSingleton(Configuration);

            // Built once, so its IConfiguration singleton stays the bootstrap instance even after
            // InternalBuild replaces the Configuration property.
            InternalServiceProvider = serviceProviderServices.BuildServiceProvider();
        }

        public StatefulServiceContext ServiceContext { get; }

        public ActorTypeInformation ActorType { get; }

        public IHostingEnvironment HostingEnvironment { get; }

        /// <summary>
        /// Holds the bootstrap configuration until InternalBuild replaces it with the layered one.
        /// </summary>
        public IConfiguration Configuration { get; set; }

        public IServiceProvider InternalServiceProvider { get; }

        public IActorServiceBuilder ConfigureAppConfiguration(Action<IConfigurationBuilder, IServiceProvider> configureDelegate)
        {
            if (configureDelegate == null)
            {
                throw new ArgumentNullException(nameof(configureDelegate));
            }

            _configureAppConfigurationBuilderDelegates.Add(configureDelegate);
            return this;
        }

        /// <summary>
        /// Adapts a delegate that needs only the collection by wrapping it in the three-argument
        /// form, which ignores the provider and configuration.
        /// </summary>
        public IActorServiceBuilder ConfigureServices(Action<IServiceCollection> configureServices)
        {
            if (configureServices == null)
            {
                throw new ArgumentNullException(nameof(configureServices));
            }

            return ConfigureServices((services, _, __) => configureServices(services));
        }

        public IActorServiceBuilder ConfigureServices(Action<IServiceCollection, IServiceProvider, IConfiguration> configureServices)
        {
            if (configureServices == null)
            {
                throw new ArgumentNullException(nameof(configureServices));
            }

            _configureServicesDelegates.Add(configureServices);
            return this;
        }

        /// <summary>
        /// Before a build this reads the bootstrap configuration, and after a build the layered
        /// one; a missing key gives null.
        /// </summary>
        public string GetSetting(string key)
        {
            return Configuration[key];
        }

        /// <summary>
        /// A value set before the build is copied into the lowest-precedence in-memory source. A
        /// Service Fabric or JSON setting with the same key therefore replaces it.
        /// </summary>
        public IActorServiceBuilder UseSetting(string key, string value)
        {
            Configuration[key] = value;
            return this;
        }

        /// <summary>
        /// ActorType.IsRemindable picks the variant; for example, a remindable actor goes to
        /// BuildStatelessActorWithReminder, which supplies a DatabaseActorStateProvider.
        /// </summary>
        public ActorService Build<TBrilatroActor>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory, BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null, ActorServiceSettings actorServiceSettings = null) where TBrilatroActor : BrilatroActorBase
        {
            return ActorType.IsRemindable ? BuildStatelessActorWithReminder(actorFactory, actorDatabaseStorageProviderSettings, actorServiceSettings) : BuildStatelessActor(actorFactory, actorDatabaseStorageProviderSettings, actorServiceSettings);
        }

        /// <summary>
        /// Same choice as the stateless overload: a remindable actor goes to
        /// BuildStatefulActorWithReminder, any other actor to BuildStatefulActor.
        /// </summary>
        public ActorService Build<TBrilatroActor, TBrilatroActorState>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory, BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null, ActorServiceSettings actorServiceSettings = null)
            where TBrilatroActor : BrilatroActorBase<TBrilatroActorState>
            where TBrilatroActorState : BrilatroActorState, new()
        {
            return ActorType.IsRemindable ? BuildStatefulActorWithReminder<TBrilatroActor, TBrilatroActorState>(actorFactory, actorDatabaseStorageProviderSettings, actorServiceSettings) : BuildStatefulActor<TBrilatroActor, TBrilatroActorState>(actorFactory, actorDatabaseStorageProviderSettings, actorServiceSettings);
        }

        /// <summary>
        /// Passes no state manager factory and no state provider, leaving both choices to
        /// ActorService.
        /// </summary>
        public ActorService BuildStatelessActor<TBrilatroActor>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory, BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null, ActorServiceSettings settings = null)
            where TBrilatroActor : BrilatroActorBase
        {
            InternalBuild();

            // The provider is built only after InternalBuild, so it includes every delegate's
            // registrations; all actors from this service share it.
            var applicationServiceProvider = _services.BuildServiceProvider();
            BuildBrilatroActorDatabaseStorageProviderSettings(ref actorDatabaseStorageProviderSettings, serviceProvider: applicationServiceProvider, actorType: typeof(TBrilatroActor));

            return new ActorService(ServiceContext, ActorType, (service, id) => actorFactory(service, id, applicationServiceProvider), null, null, settings);
        }

        public ActorService BuildStatefulActor<TBrilatroActor, TBrilatroActorState>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory, BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null, ActorServiceSettings settings = null)
            where TBrilatroActor : BrilatroActorBase
            where TBrilatroActorState : BrilatroActorState, new()
        {
            InternalBuild();

            var applicationServiceProvider = _services.BuildServiceProvider();
            // The state type is passed as well, so its storage attributes apply when the actor
            // type has none.
            BuildBrilatroActorDatabaseStorageProviderSettings(ref actorDatabaseStorageProviderSettings, serviceProvider: applicationServiceProvider, actorType: typeof(TBrilatroActor), actorStateType: typeof(TBrilatroActorState));

            // The state manager factory wraps each actor in a BrilatroActorStateManager over the
            // generic database state provider built below.
            return new ActorService(ServiceContext, ActorType, (service, id) => actorFactory(service, id, applicationServiceProvider), (actor, stateProvider) =>
                {
                    if (actor is BrilatroActorBase)
                    {
                        // The cast to the generic base throws InvalidCastException when the actor
                        // derives only from the non-generic BrilatroActorBase.
                        return new BrilatroActorStateManager<TBrilatroActorState>((BrilatroActorBase<TBrilatroActorState>)actor, stateProvider);
                    }

                    // Thrown for an actor outside the BrilatroActorBase hierarchy.
                    throw new BrilatroException(EventCode.ActorIsNotBrilatroActor, $"{actor.GetType()} must be inherit from BrilatroActor");
                }, new DatabaseActorStateProvider<TBrilatroActorState>(ActorType,
                                                      actorDatabaseStorageProviderSettings,
                                                      applicationServiceProvider.GetService<ILoggerFactory>(),
                                                      applicationServiceProvider.GetService<IOptions<DataOptions>>()),
                                                  settings);
        }

        public ActorService BuildStatelessActorWithReminder<TBrilatroActor>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory, BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null, ActorServiceSettings settings = null)
            where TBrilatroActor : BrilatroActorBase
        {
            InternalBuild();

            var applicationServiceProvider = _services.BuildServiceProvider();
            BuildBrilatroActorDatabaseStorageProviderSettings(ref actorDatabaseStorageProviderSettings, serviceProvider: applicationServiceProvider, actorType: typeof(TBrilatroActor));

            // Passes the non-generic DatabaseActorStateProvider but no state manager factory, so
            // ActorService's own state manager runs over that provider.
            return new ActorService(ServiceContext, ActorType, (service, id) => actorFactory(service, id, applicationServiceProvider), null, new DatabaseActorStateProvider(ActorType, actorDatabaseStorageProviderSettings, applicationServiceProvider.GetService<ILoggerFactory>(), applicationServiceProvider.GetService<IOptions<DataOptions>>()), settings);
        }

        /// <summary>
        /// The constraint requires the generic base, so for actors of type TBrilatroActor the cast
        /// inside the state manager factory cannot fail.
        /// </summary>
        public ActorService BuildStatefulActorWithReminder<TBrilatroActor, TBrilatroActorState>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory, BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null, ActorServiceSettings actorServiceSettings = null)
            where TBrilatroActor : BrilatroActorBase<TBrilatroActorState>
            where TBrilatroActorState : BrilatroActorState, new()
        {
            InternalBuild();

            var applicationServiceProvider = _services.BuildServiceProvider();
            BuildBrilatroActorDatabaseStorageProviderSettings(ref actorDatabaseStorageProviderSettings, serviceProvider: applicationServiceProvider, actorType: typeof(TBrilatroActor), actorStateType: typeof(TBrilatroActorState));

            return new ActorService(ServiceContext, ActorType, (service, id) => actorFactory(service, id, applicationServiceProvider), (actor, stateProvider) =>
                    {
                        if (actor is BrilatroActorBase)
                        {
                            return new BrilatroActorStateManager<TBrilatroActorState>((BrilatroActorBase<TBrilatroActorState>)actor, stateProvider);
                        }

                        throw new BrilatroException(EventCode.ActorIsNotBrilatroActor, $"{actor.GetType()} must be inherit from BrilatroActor");
                    },
                    new DatabaseActorStateProvider<TBrilatroActorState>(ActorType,actorDatabaseStorageProviderSettings, applicationServiceProvider.GetService<ILoggerFactory>(), applicationServiceProvider.GetService<IOptions<DataOptions>>()),
                    actorServiceSettings);
        }

        /// <summary>
        /// Resolution order is the explicit argument, then a registration in the application
        /// provider, then a new default. Because of ref, the caller's variable then points at the
        /// chosen object, which may be a shared singleton that is mutated here.
        /// </summary>
        private static void BuildBrilatroActorDatabaseStorageProviderSettings(ref BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings, IServiceProvider serviceProvider, Type actorType = null, Type actorStateType = null)
        {
            actorDatabaseStorageProviderSettings = actorDatabaseStorageProviderSettings ?? serviceProvider?.GetService<BrilatroActorDatabaseStorageProviderSettings>() ?? new BrilatroActorDatabaseStorageProviderSettings();
            // An attribute on the actor type wins over one on the state type. With no attribute,
            // both name and schema become null; a schema that is already set is overwritten
            // whenever the table name is empty.
            if (actorDatabaseStorageProviderSettings.ActorStateDatabaseTableName.IsNullOrEmpty())
            {
                var databaseAttribute = actorType?.GetCustomAttribute<BrilatroActorStateDatabaseAttribute>() ?? actorStateType?.GetCustomAttribute<BrilatroActorStateDatabaseAttribute>();
                actorDatabaseStorageProviderSettings.ActorStateDatabaseTableName = databaseAttribute?.Table;
                actorDatabaseStorageProviderSettings.ActorStateDatabaseTableSchema = databaseAttribute?.Schema;
            }

            // Reminder tables follow the same rules as state tables, using the separate reminder
            // attribute.
            if (actorDatabaseStorageProviderSettings.ActorReminderDatabaseTableName.IsNullOrEmpty())
            {
                var databaseAttribute = actorType?.GetCustomAttribute<BrilatroActorReminderDatabaseAttribute>() ?? actorStateType?.GetCustomAttribute<BrilatroActorReminderDatabaseAttribute>();
                actorDatabaseStorageProviderSettings.ActorReminderDatabaseTableName = databaseAttribute?.Table;
                actorDatabaseStorageProviderSettings.ActorReminderDatabaseTableSchema = databaseAttribute?.Schema;
            }
        }

        private void InternalBuild()
        {
            if (_actorServiceBuilt)
            {
                throw new InvalidOperationException("ActorServiceBuilder allows creation only of a single instance of ActorService.");
            }

            _actorServiceBuilt = true;

            // Later sources override earlier ones: bootstrap values (environment variables and
            // UseSetting) lose to the Service Fabric Config package. That in turn loses to
            // appsettings.json, then to appsettings.{Environment}.json, then to what
            // AddConfigurations adds, then to delegate sources. The JSON files are optional and
            // are resolved against GetBasePath.
            IConfigurationBuilder configBuilder = new ConfigurationBuilder()
                .SetBasePath(GetBasePath())
                .AddInMemoryCollection(Configuration.AsEnumerable())
                .Add(new MemoryConfigurationSource { InitialData = ReadServiceFabricConfiguration() })
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile($"appsettings.{HostingEnvironment.Environment}.json", optional: true, reloadOnChange: true)
                .AddConfigurations(HostingEnvironment.Environment);

            foreach (var configureAppConfigurationBuilderDelegate in _configureAppConfigurationBuilderDelegates)
            {
                // Delegates get the internal provider, because the application provider does not
                // exist yet.
                configureAppConfigurationBuilderDelegate(configBuilder, InternalServiceProvider);
            }

            // From here on, GetSetting and the service delegates see the layered configuration.
            Configuration = configBuilder.Build();

            // The layered configuration is what the application provider resolves as
            // IConfiguration.
            _services.AddSingleton(Configuration);
            _services.AddSingleton(ServiceContext);
            _services.AddSingleton<ServiceContext>(ServiceContext);
            _services.AddSingleton(ActorType);
            _services.AddSingleton(HostingEnvironment);

            // The factory is registered here ahead of AddLogging, which then adds no ILoggerFactory
            // of its own. It is built by the provider, so it gets the logging providers and filters
            // that AddLogging and the delegates below register.
            _services.AddSingleton<ILoggerFactory, LoggerFactory>();

            _services.AddLogging();
            _services.AddOptions();

            _services.AddTransient<IServiceProviderFactory<IServiceCollection>, DefaultServiceProviderFactory>();

            _services.AddSingleton<ObjectPoolProvider, DefaultObjectPoolProvider>();
            _services.AddSingleton<IRequestContextAccessor, RequestContextAccessor>();
            // Scoped, so each scope from the application provider gets its own RequestContext.
            _services.TryAddScoped(_ => new RequestContext());

            foreach (Action<IServiceCollection, IServiceProvider, IConfiguration> configureServicesDelegate in _configureServicesDelegates)
            {
                // Receives the layered configuration built above, not the bootstrap one.
                configureServicesDelegate(_services, InternalServiceProvider, Configuration);
            }
        }

        /// <summary>
        /// Returns a folder beside the work directory named {app}.{code package name}.{code package
        /// version}. For example, with a ContextId of "a:b@c", splitting on ':' and '@' gives
        /// ["a","b","c"], so the app name is "b". A ContextId without either separator throws
        /// IndexOutOfRangeException.
        /// </summary>
        private string GetBasePath()
        {
            var packageFolder = ServiceContext.CodePackageActivationContext.WorkDirectory;
            var appName = ServiceContext.CodePackageActivationContext.ContextId.Split(':', '@')[1];
            var serviceManifestName = ServiceContext.CodePackageActivationContext.CodePackageName;
            var serviceManifestVersion = ServiceContext.CodePackageActivationContext.CodePackageVersion;

            return Path.Combine(packageFolder, "../", $"{appName}.{serviceManifestName}.{serviceManifestVersion}");
        }

        /// <summary>
        /// Flattens the "Config" package into "Section:Parameter" keys, with every underscore
        /// turned into a colon, in the section name too. For example, section "Data" with parameter
        /// "Options_Timeout" becomes "Data:Options:Timeout", which binds as a nested key.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> ReadServiceFabricConfiguration()
        {
            var result = new List<KeyValuePair<string, string>>();
            var settings = ServiceContext.CodePackageActivationContext.GetConfigurationPackageObject("Config").Settings;
            foreach (var sec in settings.Sections)
            {
                foreach (var param in sec.Parameters)
                {
                    var key = $"{sec.Name}:{param.Name}".Replace("_", ":");
                    result.Add(new KeyValuePair<string, string>(key, param.Value));
                }
            }

            return result;
        }
    }
}
