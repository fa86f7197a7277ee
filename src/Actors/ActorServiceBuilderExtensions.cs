/*
 * Attaches a startup class to a builder. A type implementing IStartup is resolved or created from
 * the internal provider. Any other type is wrapped in a ConventionBasedStartup, built from the
 * methods StartupLoader finds for the current environment. The startup's two hooks are queued as
 * builder delegates, and the startup type is also registered as the IStartup singleton.
 */
using System;
using System.Reflection;
using NORSAREL.Foundation.SF.Actors.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NORSAREL.Foundation.SF.Actors
{
    public static class ActorServiceBuilderExtensions
    {
        public static IActorServiceBuilder UseStartup<TStartup>(this IActorServiceBuilder serviceBuilder) where TStartup : class
        {
            return serviceBuilder.UseStartup(typeof(TStartup));
        }

        public static IActorServiceBuilder UseStartup(this IActorServiceBuilder serviceBuilder, Type startupType)
        {
            IStartup startup;
            if (typeof(IStartup).GetTypeInfo().IsAssignableFrom(startupType.GetTypeInfo()))
            {
                // Constructor parameters can only be met from the internal provider's
                // registrations: the context, actor type, hosting environment and bootstrap
                // configuration.
                startup = (IStartup)ActivatorUtilities.GetServiceOrCreateInstance(serviceBuilder.InternalServiceProvider, startupType);
            }
            else
            {
                var hostingEnvironment = serviceBuilder.InternalServiceProvider.GetRequiredService<IHostingEnvironment>();
                startup = new ConventionBasedStartup(StartupLoader.LoadMethods(serviceBuilder.InternalServiceProvider, startupType, hostingEnvironment.Environment));
            }

            // The delegates capture this startup instance, so its configuration and service hooks
            // run on the same object during InternalBuild.
            serviceBuilder.ConfigureAppConfiguration((builder, provider) => startup.ConfigureAppConfiguration(builder, provider));
            serviceBuilder.ConfigureServices((services, provider, config) => startup.ConfigureServices(services, provider, config));

            // The application provider creates its own IStartup instance from this type, separate
            // from the one whose hooks were queued above.
            return serviceBuilder.ConfigureServices(services => services.AddSingleton(typeof(IStartup), startupType));
        }
    }
}
