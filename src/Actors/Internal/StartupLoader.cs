/*
 * Finds a startup type's Configure and services methods by naming convention, preferring names
 * that contain the environment name, and wraps them as StartupMethods. One shared startup instance
 * is created only when a found method is an instance method. A missing Configure is an error,
 * while a missing services method yields a delegate that does nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace NORSAREL.Foundation.SF.Actors.Internal
{
    internal static class StartupLoader
    {
        internal static StartupMethods LoadMethods(IServiceProvider hostingServiceProvider, Type startupType, string environmentName)
        {
            var configureMethod = FindConfigureDelegate(startupType, environmentName);
            var servicesMethod = FindConfigureServicesDelegate(startupType, environmentName);

            object instance = null;
            // Configure is required, so its MethodInfo is never null here. The instance stays null
            // only when both found methods are static; otherwise it is taken from the provider or
            // constructed.
            if (!configureMethod.MethodInfo.IsStatic || (servicesMethod.MethodInfo != null && !servicesMethod.MethodInfo.IsStatic))
            {
                instance = ActivatorUtilities.GetServiceOrCreateInstance(hostingServiceProvider, startupType);
            }

            var configure = configureMethod.Build(instance);
            var configureServices = servicesMethod.Build(instance);

            return new StartupMethods(configure, configureServices);
        }

        private static ConfigureBuilder FindConfigureDelegate(Type startupType, string environmentName)
        {
            // With environmentName "Test" this looks for ConfigureTest, then falls back to
            // Configure; the method found must return void, or this throws.
            var configureMethod = FindMethod(startupType, "Configure{0}", environmentName, typeof(void), required: true);
            return new ConfigureBuilder(configureMethod);
        }

        private static ConfigureServicesBuilder FindConfigureServicesDelegate(Type startupType, string environmentName)
        {
            // A services method returning IServiceProvider is tried first, then one returning
            // void. If neither matches, the builder gets null and its delegate becomes a no-op.
            var servicesMethod =
                FindMethod(startupType, "Configure{0}Services", environmentName, typeof(IServiceProvider), required: false)
                ?? FindMethod(startupType, "Configure{0}Services", environmentName, typeof(void), required: false);

            return new ConfigureServicesBuilder(servicesMethod);
        }

        private static MethodInfo FindMethod(
            Type startupType,
            string methodName,
            string environmentName,
            Type returnType = null,
            bool required = true)
        {
            // For "Configure{0}Services" and environment "Dev", these give "ConfigureDevServices"
            // and "ConfigureServices". A null or empty environmentName makes both names equal.
            var methodNameWithEnv = string.Format(CultureInfo.InvariantCulture, methodName, environmentName);
            var methodNameWithNoEnv = string.Format(CultureInfo.InvariantCulture, methodName, "");

            // Attempt to locate either a environment-specific, or an env-sensitive version.
            var methods = startupType
                .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .ToList();

            // Select the first 'Configure' method that matches the environment we're looking for.
            var biasedMethods = methods
                .Where(method => method.Name.Equals(methodNameWithEnv))
                .ToList();
            // Overloads are rejected because the method is chosen by name alone, compared
            // ordinally and case-sensitively.
            if (biasedMethods.Count > 1)
            {
                throw new InvalidOperationException(
                    $"Having multiple overloads of method '{methodNameWithEnv}' is not supported.");
            }

            // If we didn't find an environment-specific method, fallback to a non-environment specific version
            if (biasedMethods.Count == 0)
            {
                biasedMethods = methods
                    .Where(method => method.Name.Equals(methodNameWithNoEnv))
                    .ToList();
                if (biasedMethods.Count > 1)
                {
                    throw new InvalidOperationException(
                        $"Having multiple overloads of method '{methodNameWithNoEnv}' is not supported.");
                }
            }

            var biasedStartupMethod = biasedMethods.FirstOrDefault();
            if (biasedStartupMethod == null)
            {
                if (required)
                {
                    throw new InvalidOperationException(
                        $"A public method named '{methodNameWithEnv}' or '{methodNameWithNoEnv}' could not be found in the '{startupType.FullName}' type.");
                }

                return null;
            }

            // The return type is checked only after a method is selected. An environment-specific
            // method with the wrong return type therefore returns null, or throws when required,
            // instead of falling back to the plain-named method.
            if (returnType != null)
            {
                if (biasedStartupMethod.ReturnType != returnType)
                {
                    if (required)
                    {
                        throw new InvalidOperationException(
                            $"The '{biasedStartupMethod.Name}' method in the type '{startupType.FullName}' must have a return type of '{returnType.Name}'.");
                    }

                    return null;
                }
            }

            return biasedStartupMethod;
        }
    }
}
