/*
 * Turns a services method found by reflection into a delegate that registers services. Each
 * parameter is filled by type from a fixed set: the service collection, configuration, hosting
 * environment, stateful service context and actor type information.
 */
using System;
using System.Fabric;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ServiceFabric.Actors.Runtime;

namespace NORSAREL.Foundation.SF.Actors.Internal
{
    internal class ConfigureServicesBuilder
    {
        public ConfigureServicesBuilder(MethodInfo configureServices)
        {
            MethodInfo = configureServices;
        }

        public MethodInfo MethodInfo { get; }

        /// <summary>
        /// The closure captures instance, which is null for a static method. It resolves the
        /// environment, service context and actor type from the provider passed at call time, not
        /// at Build time; GetService yields null for any of these that is not registered, and that
        /// null is passed on to the method.
        /// </summary>
        public Action<IServiceCollection, IServiceProvider, IConfiguration> Build(object instance)
        {
            return (IServiceCollection serviceCollection, IServiceProvider services, IConfiguration config) =>
            {
                var environment = services.GetService<IHostingEnvironment>();
                var statefulServiceContext = services.GetService<StatefulServiceContext>();
                var actorTypeInformation = services.GetService<ActorTypeInformation>();
                Invoke(instance, serviceCollection, config, environment, statefulServiceContext, actorTypeInformation);
                return;
            };
        }

        private void Invoke(object instance,
            IServiceCollection serviceCollection,
            IConfiguration config,
            IHostingEnvironment environment,
            StatefulServiceContext serviceContext,
            ActorTypeInformation actorType)
        {
            // A null MethodInfo means the startup type has no usable services method, so the
            // delegate does nothing.
            if (MethodInfo == null)
            {
                return;
            }

            var parameterInfos = MethodInfo.GetParameters();
            var parameters = new object[parameterInfos.Length];
            // Parameters match by exact type only. For example, a parameter declared as
            // IServiceProvider reaches the else branch and throws.
            for (int index = 0; index < parameterInfos.Length; index++)
            {
                var parameterInfo = parameterInfos[index];
                if (parameterInfo.ParameterType == typeof(IServiceCollection))
                {
                    parameters[index] = serviceCollection;
                }
                else if (parameterInfo.ParameterType == typeof(IConfiguration))
                {
                    parameters[index] = config;
                }
                else if (parameterInfo.ParameterType == typeof(IHostingEnvironment))
                {
                    parameters[index] = environment;
                }
                else if (parameterInfo.ParameterType == typeof(StatefulServiceContext))
                {
                    parameters[index] = serviceContext;
                }
                else if (parameterInfo.ParameterType == typeof(ActorTypeInformation))
                {
                    parameters[index] = actorType;
                }
                else
                {
                    throw new BrilatroException(EventCode.CanNotResolveServiceInActorServiceBuilder,
                        $"Could not resolve a service of type '{parameterInfo.ParameterType.FullName}' " +
                        $"for the parameter '{parameterInfo.Name}' of method '{MethodInfo.Name}' on type " +
                        $"'{MethodInfo.DeclaringType?.FullName}'.");
                }
            }

            // Exceptions thrown inside the method arrive wrapped in TargetInvocationException;
            // ConventionBasedStartup unwraps them.
            MethodInfo.Invoke(instance, parameters);
        }
    }
}
