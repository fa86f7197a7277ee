namespace NORSAREL.Foundation.SF
{
    public static class EventCode
    {
        /// <summary>
        /// Service Fabric Actor 框架
        /// </summary>
        public const int ServiceFabricActorBase = 121000000;

        /// <summary>
        /// Actor 操作开始
        /// </summary>
        public const int ActorActionBegan = 121000001;

        /// <summary>
        /// Actor 操作结束
        /// </summary>
        public const int ActorActionEnded = 121000002;

        /// <summary>
        /// Actor 已处于 Frozen 状态
        /// </summary>
        public const int ActorIsFrozen = 121000003;

        /// <summary>
        /// Actor 已经初始化过了
        /// </summary>
        public const int ActorHasAlreadyInitialized = 121070004;

        /// <summary>
        /// Actor 尚未初始化
        /// </summary>
        public const int ActorHasNotBeenInitialized = 121070005;

        /// <summary>
        /// Actor Timer 回调开始
        /// </summary>
        public const int ActorTimerCallbackBegan = 121000006;

        /// <summary>
        /// Actor Timer 回调结束
        /// </summary>
        public const int ActorTimerCallbackEnded = 121000007;

        /// <summary>
        /// Actor Reminder 回调开始
        /// </summary>
        public const int ActorReminderCallbackBegan = 121000008;

        /// <summary>
        /// Actor Reminder 回调结束
        /// </summary>
        public const int ActorReminderCallbackEnded = 121000009;

        /// <summary>
        /// Service Fabric Actor 状态相关
        /// </summary>
        public const int ServiceFabricActorStateBase = 121001000;

        /// <summary>
        /// Actor 状态数据格式错误。
        /// </summary>
        public const int ActorStateInvalid = 121071001;

        /// <summary>
        /// 从 StateManager 加载 Actor 状态失败
        /// </summary>
        public const int ActorStateLoadFailed = 121071002;

        /// <summary>
        /// 从 StateManager 移除 Actor 状态失败
        /// </summary>
        public const int ActorStateRemoveFailed = 121071003;

        /// <summary>
        /// 持久化 Actor 状态到 StateManager 失败
        /// </summary>
        public const int ActorStateSaveFailed = 121071004;

        /// <summary>
        /// Completion codes in the state group keep a 0 in the fifth digit (121001xxx). Failure
        /// codes in the same group use 7 (121071xxx).
        /// </summary>
        public const int ActorReminderLoadCompleted = 121001005;

        public const int ActorReminderSaveCompleted = 121001006;

        public const int ActorReminderDeleteCompleted = 121001007;

        public const int ActorReminderCallbackCompleted = 121001008;

        /// <summary>
        /// 找不到当前 actor 状态数据
        /// </summary>
        public const int ActorStateProviderCanNotFindActorState = 121071009;

        public const int ActorStateLoadCompleted = 121001010;

        public const int ActorStateSaveCompleted = 121001011;

        public const int ActorStateRemoveCompleted = 121001012;

        /// <summary>
        /// Follows the 121001xxx pattern even though the name reports a null value.
        /// </summary>
        public const int ActorDBContextConnectionStringIsNull = 121001013;

        /// <summary>
        /// Service Fabric Actor 启动相关
        /// </summary>
        public const int ServiceFabricActorStartupBase = 121002000;

        /// <summary>
        /// Actor 不是 BrilatroActor 类型
        /// </summary>
        public const int ActorIsNotBrilatroActor = 121072001;

        /// <summary>
        /// 不能解析 Actor 依赖注入服务
        /// </summary>
        public const int CanNotResolveServiceInActorServiceBuilder = 121072002;

        /// <summary>
        /// Startup-group failures use 121072xxx, following the base 121002000 with the 7 marker,
        /// for example 121072003.
        /// </summary>
        public const int ActorReminderDatabaseTableNameIsNull = 121072003;

        public const int CanNotGetEnvironmentConfiguration = 121072004;

        /// <summary>
        /// Service Fabric Actor 子模块：attribute
        /// </summary>
        public const int ServiceFabricActorAttributesBase = 121003000;

        /// <summary>
        /// Actor 不是 IBrilatroActor 类型
        /// </summary>
        public const int ActorIsNotIBrilatroActor = 121073001;

        /// <summary>
        /// 没有服务调用上下文参数
        /// </summary>
        public const int NoServiceCallContextArg = 121073002;
    }
}
