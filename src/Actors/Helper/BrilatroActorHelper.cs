using System;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Client;
using Microsoft.ServiceFabric.Actors.Generator;

namespace NORSAREL.Foundation.SF.Actors.Helper
{
    /// <summary>
    /// Addresses actors by interface type. When the application or service name is null, it is
    /// derived by ActorNameFormat.
    /// </summary>
    public static class BrilatroActorHelper
    {
        /// <summary>
        /// 获取指定 actor 接口对应 actor 服务的 Uri
        /// </summary>
        /// <typeparam name="TActorInterface">Actor 接口类型</typeparam>
        /// <param name="applicationName">应用名，可选参数，为空时使用默认规则获取应用名，这里用于解决使用 actor 类库的情况。
        /// 默认规则：Service Fabric 的应用和服务都是单独部署单独升级，所以我们认为一个服务只属于一个应用，
        /// 进而认为使用 actor 的服务的名称包含所属应用名称。例如：当 actor 定义在 TestApp.Services.TestService 程序集时，
        /// 我们认为它的调用者属于 TestApp 应用</param>
        /// <param name="serviceName">actor 服务名，可选参数，优先使用。为空时使用默认规则获取 actor 服务名</param>
        /// <returns>actor 服务的 Uri</returns>
        public static Uri GetFabricServiceUri<TActorInterface>(string applicationName = null, string serviceName = null)
        {
            return GetFabricServiceUri(typeof(TActorInterface), applicationName, serviceName);
        }

        /// <summary>
        /// 获取指定 actor 接口对应 actor 服务的 Uri
        /// </summary>
        /// <param name="actorInterfaceType">Actor 接口类型</param>
        /// <param name="applicationName">应用名，可选参数，为空时使用默认规则获取应用名，这里用于解决使用 actor 类库的情况。
        /// 默认规则：Service Fabric 的应用和服务都是单独部署单独升级，所以我们认为一个服务只属于一个应用，
        /// 进而认为使用 actor 的服务的名称包含所属应用名称。例如：当 actor 定义在 TestApp.Services.TestService 程序集时，
        /// 我们认为它的调用者属于 TestApp 应用</param>
        /// <param name="serviceName">actor 服务名，可选参数，优先使用。为空时使用默认规则获取 actor 服务名</param>
        /// <returns>actor 服务的 Uri</returns>
        public static Uri GetFabricServiceUri(Type actorInterfaceType, string applicationName = null, string serviceName = null)
        {
            // The result is turned into a string and parsed again, so it must form a valid
            // absolute URI, or the Uri constructor throws.
            var uriString = ActorNameFormat.GetFabricServiceUri(actorInterfaceType, applicationName, serviceName).ToString();
            return new Uri(uriString);
        }

        /// <summary>
        /// 使用 String id，获取 actor
        /// </summary>
        /// <typeparam name="TActorInterface">Actor 接口类型</typeparam>
        /// <param name="actorId">字符串类型的 actor id</param>
        /// <param name="applicationName">应用名，可选参数，为空时使用默认规则获取应用名，这里用于解决使用 actor 类库的情况。
        /// 默认规则：Service Fabric 的应用和服务都是单独部署单独升级，所以我们认为一个服务只属于一个应用，
        /// 进而认为使用 actor 的服务的名称包含所属应用名称。例如：当 actor 定义在 TestApp.Services.TestService 程序集时，
        /// 我们认为它的调用者属于 TestApp 应用</param>
        /// <param name="serviceName">actor 服务名，可选参数，优先使用。为空时使用默认规则获取 actor 服务名</param>
        /// <returns>指定接口、应用、id 的 actor 实例</returns>
        public static TActorInterface GetActor<TActorInterface>(string actorId, string applicationName = null, string serviceName = null)
            where TActorInterface : IActor
        {
            // A string id and a Guid id with the same text are different actor ids, because
            // ActorId keeps the kind of the id.
            return GetActor<TActorInterface>(new ActorId(actorId), applicationName, serviceName);
        }

        /// <summary>
        /// 使用 Guid id，获取 actor
        /// </summary>
        /// <typeparam name="TActorInterface">Actor 接口类型</typeparam>
        /// <param name="actorId">Guid 类型的 actor id</param>
        /// <param name="applicationName">应用名，可选参数，为空时使用默认规则获取应用名，这里用于解决使用 actor 类库的情况。
        /// 默认规则：Service Fabric 的应用和服务都是单独部署单独升级，所以我们认为一个服务只属于一个应用，
        /// 进而认为使用 actor 的服务的名称包含所属应用名称。例如：当 actor 定义在 TestApp.Services.TestService 程序集时，
        /// 我们认为它的调用者属于 TestApp 应用</param>
        /// <param name="serviceName">actor 服务名，可选参数，优先使用。为空时使用默认规则获取 actor 服务名</param>
        /// <returns>指定接口、应用、id 的 actor 实例</returns>
        public static TActorInterface GetActor<TActorInterface>(Guid actorId, string applicationName = null, string serviceName = null)
            where TActorInterface : IActor
        {
            return GetActor<TActorInterface>(new ActorId(actorId), applicationName, serviceName);
        }

        /// <summary>
        /// 使用 ActorId，获取 actor
        /// </summary>
        /// <typeparam name="TActorInterface">Actor 接口类型</typeparam>
        /// <param name="actorId">ActorId 类型的 actor id</param>
        /// <param name="applicationName">应用名，可选参数，为空时使用默认规则获取应用名，这里用于解决使用 actor 类库的情况。
        /// 默认规则：Service Fabric 的应用和服务都是单独部署单独升级，所以我们认为一个服务只属于一个应用，
        /// 进而认为使用 actor 的服务的名称包含所属应用名称。例如：当 actor 定义在 TestApp.Services.TestService 程序集时，
        /// 我们认为它的调用者属于 TestApp 应用</param>
        /// <param name="serviceName">actor 服务名，可选参数，优先使用。为空时使用默认规则获取 actor 服务名</param>
        /// <returns>指定接口、应用、id 的 actor 实例</returns>
        public static TActorInterface GetActor<TActorInterface>(ActorId actorId, string applicationName = null, string serviceName = null)
            where TActorInterface : IActor
        {
            // The service address is computed on every call; nothing is cached here.
            var serviceUri = GetFabricServiceUri<TActorInterface>(applicationName, serviceName);

            // ActorProxy.Create only builds a proxy and does not contact the actor. A wrong
            // address therefore surfaces on the first method call.
            return ActorProxy.Create<TActorInterface>(actorId, serviceUri);
        }
    }
}
