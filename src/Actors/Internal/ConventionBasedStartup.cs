/*
 * Adapts the two delegates from StartupMethods to IStartup. Each call is forwarded unchanged, and
 * exceptions wrapped by reflection are rethrown as their inner exception.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace NORSAREL.Foundation.SF.Actors.Internal
{
    internal class ConventionBasedStartup : IStartup
    {
        private readonly StartupMethods _methods;

        internal ConventionBasedStartup(StartupMethods methods)
        {
            _methods = methods;
        }

        public void ConfigureAppConfiguration(IConfigurationBuilder builder, IServiceProvider servicesProvider)
        {
            try
            {
                _methods.ConfigureDelegate(builder, servicesProvider);
            }
            catch (Exception ex)
            {
                // ExceptionDispatchInfo rethrows the inner exception with its original stack
                // trace, so the caller sees, for example, the BrilatroException from an
                // unresolvable parameter. Throw never returns, so the bare throw below only runs
                // for other exception types.
                if (ex is TargetInvocationException) // For convenience to the consumer, unwrap any TargetInvocationExceptions
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }

                throw;
            }
        }

        public void ConfigureServices(IServiceCollection services, IServiceProvider servicesProvider, IConfiguration config)
        {
            try
            {
                _methods.ConfigureServicesDelegate(services, servicesProvider, config);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException) // For convenience to the consumer, unwrap any TargetInvocationExceptions
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }

                throw;
            }
        }
    }
}
