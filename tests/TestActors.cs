/*
 * Defines the actors the tests drive: CounterActor keeps a CounterState in the database and offers
 * actions, a timer and reminders; EchoActor is stateless; AttributedActor and SettingActor differ
 * only in how their state table is named. The attributes on the methods carry the event codes that
 * the tests look for in logs and telemetry.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;
using NORSAREL.Foundation.SF.Actors;
using NORSAREL.Foundation.SF.Extensions;

namespace NORSAREL.Foundation.SF.Tests
{
    public interface ICounterActor : IBrilatroStatefulActor
    {
        Task InitializeAsync();
        Task<int> AddAsync(int amount, ServiceCallContext context);
        Task<int> FailAsync(int errorCode, ServiceCallContext context);
        Task<ServiceCallContext> ChildContextAsync(ServiceCallContext context);
        Task StartTimerAsync();
        Task RemindAsync(string reminderName, int dueMilliseconds);
        Task ForgetAsync(string reminderName);
    }

    /// <summary>
    /// Count is saved with the base state fields and read back as the Count column.
    /// </summary>
    public class CounterState : BrilatroActorState
    {
        public int Count { get; set; }
    }

    public class CounterActor : BrilatroActorBase<CounterState>, ICounterActor, IRemindable, IService
    {
        /// <summary>
        /// Static, so it collects reminder firings from every CounterActor in every test; each
        /// entry starts with the actor id to keep them apart.
        /// </summary>
        public static readonly ConcurrentQueue<string> Reminded = new ConcurrentQueue<string>();

        public CounterActor(ActorService actorService, ActorId actorId, IServiceProvider serviceProvider) : base(actorService, actorId, serviceProvider)
        {
        }

        /// <summary>
        /// Saving the state is all this actor does to initialize; the tests then treat it as
        /// initialized.
        /// </summary>
        public Task InitializeAsync() => SaveStateAsync();

        /// <summary>
        /// 1001 is the code the success log carries, as ActorTests checks.
        /// </summary>
        [Action(1001, 1002)]
        [RequireInitialized]
        public async Task<int> AddAsync(int amount, ServiceCallContext context)
        {
            // The state is saved before the count is returned, so the stored value is the one the
            // caller sees.
            State.Count += amount;
            await SaveStateAsync();
            return State.Count;
        }

        /// <summary>
        /// Throws an application exception with the caller's code, and that code, not 1004, is what
        /// gets logged.
        /// </summary>
        [Action(1003, 1004)]
        public Task<int> FailAsync(int errorCode, ServiceCallContext context) => throw new BrilatroApplicationException(errorCode, "refused");

        /// <summary>
        /// Derives the onward call's context from the request being served.
        /// </summary>
        [Action(1005, 1006)]
        public Task<ServiceCallContext> ChildContextAsync(ServiceCallContext context) => Task.FromResult(CurrentRequestContext.BuildChildActorServiceCallContext(this));

        public Task StartTimerAsync()
        {
            // A period of -1 ms disables repeating, so the timer fires once, 1 ms after
            // registration.
            RegisterTimer(OnTimerAsync, "tick", TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(-1));
            return Task.CompletedTask;
        }

        [TimerCallback(2001, 2002)]
        public Task OnTimerAsync(object state) => Task.CompletedTask;

        /// <summary>
        /// Due once after dueMilliseconds; the anonymous object becomes the reminder's byte state.
        /// </summary>
        public Task RemindAsync(string reminderName, int dueMilliseconds) => RegisterReminderAsync(reminderName, new { Due = dueMilliseconds }, TimeSpan.FromMilliseconds(dueMilliseconds), TimeSpan.FromMilliseconds(-1));

        public Task ForgetAsync(string reminderName) => UnregisterReminderAsync(reminderName);

        [ReminderCallback(3001, 3002)]
        public Task ReceiveReminderAsync(string reminderName, byte[] state, TimeSpan dueTime, TimeSpan period)
        {
            // Decodes the state back to its JSON text, giving entries such as
            // reminded/soon:{"Due":1}.
            Reminded.Enqueue($"{Id}/{reminderName}:{Encoding.UTF8.GetString(state)}");
            return Task.CompletedTask;
        }
    }

    public interface IEchoActor : IBrilatroStatelessActor
    {
        Task InitializeAsync();
        Task<string> EchoAsync(string text, ServiceCallContext context);
        Task<ScopedProbe> ProbeAsync(ServiceCallContext context);
    }

    public sealed class ScopedProbe : IDisposable
    {
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    public class EchoActor : BrilatroActorBase, IEchoActor
    {
        public EchoActor(ActorService actorService, ActorId actorId, IServiceProvider serviceProvider) : base(actorService, actorId, serviceProvider)
        {
        }

        /// <summary>
        /// The user id here is the caller's AnonymousUserId when no authenticated id is given.
        /// </summary>
        [Action(4001, 4002)]
        public Task<string> EchoAsync(string text, ServiceCallContext context) => Task.FromResult($"{text} from {CurrentRequestContext.User.UserId}");

        /// <summary>
        /// Does nothing itself, yet the tests see the actor as initialized afterwards.
        /// </summary>
        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// Resolves ScopedProbe from the actor's ServiceProvider, which during a request yields
        /// that request's scoped instance.
        /// </summary>
        [Action(4003, 4004)]
        [RequireInitialized]
        public Task<ScopedProbe> ProbeAsync(ServiceCallContext context) => Task.FromResult(ServiceProvider.GetRequiredService<ScopedProbe>());
    }

    /// <summary>
    /// Names the state table when the builder is given no table name.
    /// </summary>
    [BrilatroActorStateDatabase("AttributedStates")]
    public class AttributedState : BrilatroActorState
    {
    }

    public class AttributedActor : BrilatroActorBase<AttributedState>
    {
        public AttributedActor(ActorService actorService, ActorId actorId, IServiceProvider serviceProvider) : base(actorService, actorId, serviceProvider)
        {
        }
    }

    /// <summary>
    /// Carries no attribute, so its table name has to come from the settings.
    /// </summary>
    public class SettingState : BrilatroActorState
    {
    }

    public class SettingActor : BrilatroActorBase<SettingState>
    {
        public SettingActor(ActorService actorService, ActorId actorId, IServiceProvider serviceProvider) : base(actorService, actorId, serviceProvider)
        {
        }
    }
}
