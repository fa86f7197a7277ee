using System;
using System.Fabric;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;

namespace NORSAREL.Foundation.SF.Actors
{
    /// <summary>
    /// Actor Service 配置
    /// </summary>
    public interface IActorServiceBuilder
    {
        /// <summary>
        /// ConfigureServicesBuilder resolves this same type from the provider and passes it to any
        /// startup method that takes a StatefulServiceContext.
        /// </summary>
        StatefulServiceContext ServiceContext { get; }

        /// <summary>
        /// Also resolved by exact type and passed to startup methods that declare an
        /// ActorTypeInformation parameter.
        /// </summary>
        ActorTypeInformation ActorType { get; }

        /// <summary>
        /// Startup methods asking for IHostingEnvironment receive whatever the provider resolves,
        /// or null if nothing is registered.
        /// </summary>
        IHostingEnvironment HostingEnvironment { get; }

        IConfiguration Configuration { get; }

        IServiceProvider InternalServiceProvider { get; }

        /// <summary>
        /// 构建 ActorService
        /// </summary>
        /// <typeparam name="TBrilatroActor">Actor 类型</typeparam>
        /// <param name="actorFactory">Actor 构造方法</param>
        /// <param name="actorDatabaseStorageProviderSettings">Actor 配置</param>
        /// <param name="actorServiceSettings">Actor Service 配置</param>
        /// <returns>ActorService 实例</returns>
        ActorService Build<TBrilatroActor>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory,
            BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null,
            ActorServiceSettings actorServiceSettings = null) where TBrilatroActor : BrilatroActorBase;

        /// <summary>
        /// 构建 ActorService
        /// </summary>
        /// <typeparam name="TBrilatroActor">Actor 类型</typeparam>
        /// <typeparam name="TBrilatroActorState">Actor State 类型</typeparam>
        /// <param name="actorFactory">Actor 构造方法</param>
        /// <param name="actorDatabaseStorageProviderSettings">Actor 配置</param>
        /// <param name="actorServiceSettings">Actor Service 配置</param>
        /// <returns>ActorService 实例</returns>
        ActorService Build<TBrilatroActor, TBrilatroActorState>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory,
            BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null,
            ActorServiceSettings actorServiceSettings = null)
                where TBrilatroActor : BrilatroActorBase<TBrilatroActorState>
                where TBrilatroActorState : BrilatroActorState, new();

        /// <summary>
        /// 构建无状态 ActorService
        /// </summary>
        /// <typeparam name="TBrilatroActor">actor 类型</typeparam>
        /// <param name="actorFactory">ActorService 构造方法</param>
        /// <param name="actorDatabaseStorageProviderSettings">Actor 配置</param>
        /// <param name="settings">Actor Service 配置</param>
        /// <returns>ActorService 实例</returns>
        ActorService BuildStatelessActor<TBrilatroActor>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory,
            BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null,
            ActorServiceSettings settings = null)
                where TBrilatroActor : BrilatroActorBase;

        /// <summary>
        /// 构建有状态 ActorService
        /// </summary>
        /// <typeparam name="TBrilatroActor">actor 类型</typeparam>
        /// <typeparam name="TBrilatroActorState">actor 状态类型</typeparam>
        /// <param name="actorFactory">ActorService 构造方法</param>
        /// <param name="actorDatabaseStorageProviderSettings">Actor 配置</param>
        /// <param name="settings">Actor Service 配置</param>
        /// <returns>ActorService 实例</returns>
        ActorService BuildStatefulActor<TBrilatroActor, TBrilatroActorState>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory,
            BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null,
            ActorServiceSettings settings = null)
                where TBrilatroActor : BrilatroActorBase
                where TBrilatroActorState : BrilatroActorState, new();

        /// <summary>
        /// 构建带 Reminder 功能的无状态 ActorService
        /// </summary>
        /// <typeparam name="TBrilatroActor">actor 类型</typeparam>
        /// <param name="actorFactory">ActorService 构造方法</param>
        /// <param name="actorDatabaseStorageProviderSettings">Actor 配置</param>
        /// <param name="settings">Actor Service 配置</param>
        /// <returns>ActorService 实例</returns>
        ActorService BuildStatelessActorWithReminder<TBrilatroActor>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory,
            BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null,
            ActorServiceSettings settings = null)
                where TBrilatroActor : BrilatroActorBase;

        /// <summary>
        /// 构建带 Reminder 功能的有状态 ActorService
        /// </summary>
        /// <typeparam name="TBrilatroActor">actor 类型</typeparam>
        /// <typeparam name="TBrilatroActorState">actor 状态类型</typeparam>
        /// <param name="actorFactory">ActorService 构造方法</param>
        /// <param name="actorDatabaseStorageProviderSettings">Actor 配置</param>
        /// <param name="actorServiceSettings">Actor Service 配置</param>
        /// <returns>ActorService 实例</returns>
        ActorService BuildStatefulActorWithReminder<TBrilatroActor, TBrilatroActorState>(Func<ActorService, ActorId, IServiceProvider, TBrilatroActor> actorFactory,
            BrilatroActorDatabaseStorageProviderSettings actorDatabaseStorageProviderSettings = null,
            ActorServiceSettings actorServiceSettings = null)
                where TBrilatroActor : BrilatroActorBase<TBrilatroActorState>
                where TBrilatroActorState : BrilatroActorState, new();

        /// <summary>
        /// 配置 Configuration
        /// </summary>
        /// <param name="configureDelegate">用于配置的委托</param>
        /// <returns>Actor Service 构造器</returns>
        IActorServiceBuilder ConfigureAppConfiguration(Action<IConfigurationBuilder, IServiceProvider> configureDelegate);

        /// <summary>
        /// 配置 Services
        /// </summary>
        /// <param name="configureServices">用于配置的委托</param>
        /// <returns>Actor Service 构造器</returns>
        IActorServiceBuilder ConfigureServices(Action<IServiceCollection> configureServices);

        /// <summary>
        /// 配置 Services
        /// </summary>
        /// <param name="configureServices">用于配置的委托</param>
        /// <returns>Actor Service 构造器</returns>
        IActorServiceBuilder ConfigureServices(Action<IServiceCollection, IServiceProvider, IConfiguration> configureServices);

        /// <summary>
        /// 获取配置
        /// </summary>
        /// <param name="key">配置 key</param>
        /// <returns>配置值</returns>
        string GetSetting(string key);

        /// <summary>
        /// 使用配置
        /// </summary>
        /// <param name="key">配置 key</param>
        /// <param name="value">配置值</param>
        /// <returns>Actor Service 构造器</returns>
        IActorServiceBuilder UseSetting(string key, string value);
    }
}
