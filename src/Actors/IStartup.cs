/*
 * Two-step startup contract: the first method adds configuration sources, and the second registers
 * services using the resulting configuration.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NORSAREL.Foundation.SF.Actors
{
    public interface IStartup
    {
        void ConfigureAppConfiguration(IConfigurationBuilder builder, IServiceProvider servicesProvider);

        void ConfigureServices(IServiceCollection services, IServiceProvider servicesProvider, IConfiguration config);
    }
}
