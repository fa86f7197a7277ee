// Stand-in for Service Fabric's Microsoft.ServiceFabric.Actors.Runtime contracts (no registry serves
// Service Fabric): the members that the project's state manager and provider and this runtime call.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Data;

namespace Microsoft.ServiceFabric.Actors.Runtime
{
    public enum ActorCallType
    {
        ActorInterfaceMethod,
        TimerMethod,
        ReminderMethod,
    }

    public readonly struct ActorMethodContext
    {
        public ActorMethodContext(string methodName, ActorCallType callType)
        {
            MethodName = methodName;
            CallType = callType;
        }

        public string MethodName { get; }
        public ActorCallType CallType { get; }
    }

    public sealed class ActorTypeInformation
    {
        private ActorTypeInformation(Type implementationType) => ImplementationType = implementationType;

        public Type ImplementationType { get; }

        public bool IsRemindable => typeof(IRemindable).IsAssignableFrom(ImplementationType);

        /// <summary>
        /// This wraps any type without the checks Service Fabric makes; Service Fabric throws for a
        /// type that is not a valid actor.
        /// </summary>
        public static ActorTypeInformation Get(Type actorType) => new ActorTypeInformation(actorType);
    }

    /// <summary>
    /// Empty here; ActorService ignores the settings it is given.
    /// </summary>
    public class ActorServiceSettings
    {
    }

    public interface IRemindable
    {
        Task ReceiveReminderAsync(string reminderName, byte[] state, TimeSpan dueTime, TimeSpan period);
    }

    public interface IActorReminder
    {
        string Name { get; }
        TimeSpan DueTime { get; }
        TimeSpan Period { get; }
        byte[] State { get; }
    }

    public interface IActorReminderState : IActorReminder
    {
        TimeSpan RemainingDueTime { get; }
    }

    public interface IActorReminderCollection : IReadOnlyDictionary<ActorId, IReadOnlyCollection<IActorReminderState>>
    {
    }

    public interface IActorTimer
    {
    }

    public enum StateChangeKind
    {
        None,
        Update,
        Remove,
    }

    public sealed class ActorStateChange
    {
        public ActorStateChange(string stateName, Type type, object value, StateChangeKind changeKind)
        {
            StateName = stateName;
            Type = type;
            Value = value;
            ChangeKind = changeKind;
        }

        public string StateName { get; }
        public Type Type { get; }
        public object Value { get; }
        public StateChangeKind ChangeKind { get; }
    }

    /// <summary>
    /// The actor's view of its named states: a cache that SaveStateAsync writes to the state provider.
    /// </summary>
    public interface IActorStateManager
    {
        /// <summary>
        /// Service Fabric's IActorStateManager has more members, such as GetStateAsync,
        /// AddStateAsync, AddOrUpdateStateAsync and GetStateNamesAsync. Only these five are
        /// imitated.
        /// </summary>
        Task<ConditionalValue<T>> TryGetStateAsync<T>(string stateName, CancellationToken cancellationToken = default);
        Task SetStateAsync<T>(string stateName, T value, CancellationToken cancellationToken = default);
        Task RemoveStateAsync(string stateName, CancellationToken cancellationToken = default);
        Task SaveStateAsync(CancellationToken cancellationToken = default);
        Task ClearCacheAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Where an actor service keeps its actors' states and reminders.
    /// </summary>
    public interface IActorStateProvider
    {
        Task<T> LoadStateAsync<T>(ActorId actorId, string stateName, CancellationToken cancellationToken = default);
        Task<bool> ContainsStateAsync(ActorId actorId, string stateName, CancellationToken cancellationToken = default);
        Task SaveStateAsync(ActorId actorId, IReadOnlyCollection<ActorStateChange> stateChanges, CancellationToken cancellationToken = default);
        Task<IActorReminderCollection> LoadRemindersAsync(CancellationToken cancellationToken = default);
        Task SaveReminderAsync(ActorId actorId, IActorReminder reminder, CancellationToken cancellationToken = default);
        Task DeleteReminderAsync(ActorId actorId, string reminderName, CancellationToken cancellationToken = default);
        Task ReminderCallbackCompletedAsync(ActorId actorId, IActorReminder reminder, CancellationToken cancellationToken = default);
    }
}
