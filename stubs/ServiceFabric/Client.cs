// Stand-in for Service Fabric's Microsoft.ServiceFabric.Actors.Client and .Generator (no registry
// serves Service Fabric): actor service names, and proxies that call the actor services that
// ActorRuntime registered in this process instead of going through remoting.
using System;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors.Runtime;

namespace Microsoft.ServiceFabric.Actors.Generator
{
    public static class ActorNameFormat
    {
        /// <summary>
        /// fabric:/{application}/{service}; the service defaults to the interface's name without its
        /// leading I plus "Service", the application to <see cref="GetApplicationName"/>.
        /// </summary>
        public static Uri GetFabricServiceUri(Type actorInterfaceType, string applicationName = null, string serviceName = null)
        {
            var interfaceName = actorInterfaceType.Name;
            serviceName = serviceName ?? (interfaceName.StartsWith("I") ? interfaceName.Substring(1) : interfaceName) + "Service";
            return new Uri($"{GetApplicationName(actorInterfaceType, applicationName)}/{serviceName}");
        }

        /// <summary>
        /// The given name, else Fabric_ApplicationName, else the first part of the type's assembly
        /// name (TestApp.Services.TestService gives fabric:/TestApp).
        /// </summary>
        internal static string GetApplicationName(Type type, string applicationName = null)
        {
            var name = applicationName ?? Environment.GetEnvironmentVariable("Fabric_ApplicationName") ?? type.Assembly.GetName().Name.Split('.')[0];
            return name.StartsWith("fabric:/") ? name : "fabric:/" + name;
        }
    }
}

namespace Microsoft.ServiceFabric.Actors.Client
{
    public static class ActorProxy
    {
        public static TActorInterface Create<TActorInterface>(ActorId actorId, Uri serviceUri) where TActorInterface : IActor
        {
            var proxy = DispatchProxy.Create<TActorInterface, ActorProxyDispatcher>();
            var dispatcher = (ActorProxyDispatcher)(object)proxy;
            dispatcher.ActorId = actorId;
            dispatcher.ServiceUri = serviceUri;
            return proxy;
        }
    }

    /// <summary>
    /// Routes each interface call to the registered service's actor; the service is looked up on
    /// each call, so an unknown service fails the call.
    /// </summary>
    internal class ActorProxyDispatcher : DispatchProxy
    {
        private static readonly MethodInfo s_castResult = typeof(ActorProxyDispatcher).GetMethod(nameof(CastResultAsync), BindingFlags.NonPublic | BindingFlags.Static);

        internal ActorId ActorId { get; set; }

        internal Uri ServiceUri { get; set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var call = CallAsync(targetMethod, args);
            return targetMethod.ReturnType == typeof(Task)
                ? call
                : s_castResult.MakeGenericMethod(targetMethod.ReturnType.GenericTypeArguments[0]).Invoke(null, new object[] { call });
        }

        private async Task<object> CallAsync(MethodInfo targetMethod, object[] args)
        {
            return await ActorRuntime.GetService(ServiceUri).InvokeAsync(ActorId, targetMethod, args);
        }

        private static async Task<T> CastResultAsync<T>(Task<object> call) => (T)await call;
    }
}
