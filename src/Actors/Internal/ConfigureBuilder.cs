/*
 * Turns a startup configuration method, found by reflection, into a delegate accepted by
 * ConfigureAppConfiguration. On each call the delegate resolves the hosting environment, stateful
 * context and actor type from the given provider. Invoke then fills the method's parameters by
 * exact type and calls it. A null MethodInfo makes the delegate do nothing, and an unsupported
 * parameter type throws a BrilatroException.
 */
using System;
using System.Fabric;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ServiceFabric.Actors.Runtime;

namespace NORSAREL.Foundation.SF.Actors.Internal
{
    internal class ConfigureBuilder
    {
        public ConfigureBuilder(MethodInfo configure)
        {
            MethodInfo = configure;
        }

        public MethodInfo MethodInfo { get; }

        public Action<IConfigurationBuilder, IServiceProvider> Build(object instance)
        {
            return (configBuilder, services) =>
                {
                    // GetService returns null for a type the provider lacks; the builder's
                    // internal provider registers all three.
                    var environment = services.GetService<IHostingEnvironment>();
                    var serviceContext = services.GetService<StatefulServiceContext>();
                    var actorType = services.GetService<ActorTypeInformation>();

                    Invoke(instance, configBuilder, environment, serviceContext, actorType);
                };
        }

        private void Invoke(object instance, IConfigurationBuilder builder, IHostingEnvironment environment, StatefulServiceContext serviceContext, ActorTypeInformation actorType)
        {
            if (MethodInfo == null)
            {
                return;
            }

            var parameters = MethodInfo.GetParameters();
            var arguments = new object[parameters.Length];
            // Matching uses exact type equality, so a parameter declared as ServiceContext or
            // IConfigurationRoot throws, even though a compatible object exists.
            for (int index = 0; index < parameters.Length; ++index)
            {
                var parameter = parameters[index];
                if (parameter.ParameterType == typeof(IConfigurationBuilder))
                {
                    arguments[index] = builder;
                }
                else if (parameter.ParameterType == typeof(IHostingEnvironment))
                {
                    arguments[index] = environment;
                }
                else if (parameter.ParameterType == typeof(StatefulServiceContext))
                {
                    arguments[index] = serviceContext;
                }
                else if (parameter.ParameterType == typeof(ActorTypeInformation))
                {
                    arguments[index] = actorType;
                }
                else
                {
                    throw new BrilatroException(EventCode.CanNotResolveServiceInActorServiceBuilder, $"Could not resolve a service of type '{parameter.ParameterType.FullName}' " +
                                                          $"for the parameter '{parameter.Name}' of method '{MethodInfo.Name}' on type " +
                                                          $"'{MethodInfo.DeclaringType?.FullName}'.");
                }
            }

            // For a static method the instance argument is ignored; an exception thrown by the
            // method arrives wrapped in TargetInvocationException.
            MethodInfo.Invoke(instance, arguments);
        }
    }
}
