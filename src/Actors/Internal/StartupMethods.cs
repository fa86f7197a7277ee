/*
 * Immutable holder for the two startup delegates that ConventionBasedStartup invokes. Both must be
 * non-null; a missing services method still gives a non-null delegate from
 * ConfigureServicesBuilder.Build.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NORSAREL.Foundation.SF.Actors.Internal
{
    internal class StartupMethods
    {
        internal StartupMethods(Action<IConfigurationBuilder, IServiceProvider> configure, Action<IServiceCollection, IServiceProvider, IConfiguration> configureServices)
        {
            ConfigureDelegate = configure ?? throw new ArgumentNullException(nameof(configure));
            ConfigureServicesDelegate = configureServices ?? throw new ArgumentNullException(nameof(configureServices));
        }

        internal Action<IServiceCollection, IServiceProvider, IConfiguration> ConfigureServicesDelegate { get; }

        internal Action<IConfigurationBuilder, IServiceProvider> ConfigureDelegate { get; }
    }
}
