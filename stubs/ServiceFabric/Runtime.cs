// Stand-in for Service Fabric's actor runtime (no registry serves Service Fabric, and a cluster
// cannot run here): ActorRuntime, ActorService and Actor play the cluster in-process. Actors are
// made on their first call and take one call at a time; timers and reminders run as turns of the
// actor, with the methods' aspects applied by the PostSharp stand-in. Not rebuilt: remoting,
// partitions, replication, garbage collection of idle actors.
using System;
using System.Collections.Concurrent;
using System.Fabric;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors.Generator;
using PostSharp.Aspects.Internals;

namespace Microsoft.ServiceFabric.Actors.Runtime
{
    public static class ActorRuntime
    {
        private static readonly ConcurrentDictionary<Uri, ActorService> s_services = new ConcurrentDictionary<Uri, ActorService>();

        /// <summary>
        /// Lays out the application folder (Fabric_Folder_Application, else the program's folder),
        /// builds the service through the factory, registers it under its name, replacing and closing
        /// an earlier one, and opens it.
        /// </summary>
        public static async Task RegisterActorAsync<TActor>(Func<StatefulServiceContext, ActorTypeInformation, ActorService> actorServiceFactory) where TActor : Actor
        {
            var actorType = typeof(TActor);
            var serviceName = new Uri($"{ActorNameFormat.GetApplicationName(actorType)}/{actorType.Name}Service");
            var packageName = Environment.GetEnvironmentVariable("Fabric_ServicePackageName") ?? actorType.Name + "Pkg";
            var applicationFolder = Environment.GetEnvironmentVariable("Fabric_Folder_Application") ?? AppContext.BaseDirectory;
            // The node, partition and replica ids are made up here (a new Guid and the current
            // ticks). In Service Fabric, the cluster assigns them.
            var context = new StatefulServiceContext(new NodeContext(Environment.MachineName, "localhost"),
                new CodePackageActivationContext(applicationFolder, packageName), serviceName, Guid.NewGuid(), DateTime.UtcNow.Ticks);

            var service = actorServiceFactory(context, ActorTypeInformation.Get(actorType));
            s_services.AddOrUpdate(serviceName, service, (_, old) =>
            {
                old.Close();
                return service;
            });
            await service.OpenAsync();
        }

        internal static ActorService GetService(Uri serviceUri)
        {
            return s_services.TryGetValue(serviceUri, out var service) ? service : throw new InvalidOperationException($"No actor service is registered at {serviceUri}.");
        }
    }

    public class ActorService
    {
        private readonly Func<ActorService, ActorId, Actor> _actorFactory;
        private readonly Func<Actor, IActorStateProvider, IActorStateManager> _stateManagerFactory;
        private readonly IActorStateProvider _stateProvider;
        private readonly ConcurrentDictionary<ActorId, ActorEntry> _actors = new ConcurrentDictionary<ActorId, ActorEntry>();
        private readonly ConcurrentDictionary<(ActorId, string), Reminder> _reminders = new ConcurrentDictionary<(ActorId, string), Reminder>();
        private readonly CancellationTokenSource _closed = new CancellationTokenSource();

        /// <summary>
        /// This stub ignores actorTypeInfo and settings. A null stateManagerFactory or
        /// stateProvider leaves actors with no state manager or no persistence, where Service
        /// Fabric supplies default ones.
        /// </summary>
        public ActorService(StatefulServiceContext context, ActorTypeInformation actorTypeInfo, Func<ActorService, ActorId, Actor> actorFactory,
            Func<Actor, IActorStateProvider, IActorStateManager> stateManagerFactory = null, IActorStateProvider stateProvider = null, ActorServiceSettings settings = null)
        {
            Context = context;
            _actorFactory = actorFactory;
            _stateManagerFactory = stateManagerFactory;
            _stateProvider = stateProvider;
        }

        public StatefulServiceContext Context { get; }

        internal async Task OpenAsync()
        {
            if (_stateProvider == null)
            {
                return;
            }

            foreach (var actorReminders in await _stateProvider.LoadRemindersAsync(_closed.Token))
            {
                foreach (var reminder in actorReminders.Value)
                {
                    Schedule(actorReminders.Key, new Reminder(reminder, _closed.Token), reminder.RemainingDueTime);
                }
            }
        }

        /// <summary>
        /// Close only cancels the timer and reminder schedules. Actors are not deactivated, and
        /// Actor here has no OnDeactivateAsync.
        /// </summary>
        internal void Close() => _closed.Cancel();

        internal Task<object> InvokeAsync(ActorId actorId, MethodInfo interfaceMethod, object[] arguments)
        {
            return CallAsync(actorId, interfaceMethod.Name, ActorCallType.ActorInterfaceMethod,
                actor => AspectInvoker.InvokeAsync(actor, ImplementationOf(actor.GetType(), interfaceMethod), arguments));
        }

        /// <summary>
        /// One turn of the actor: made and activated on its first turn, then the pre-method hook,
        /// the call and the post-method hook, one turn at a time.
        /// </summary>
        private async Task<object> CallAsync(ActorId actorId, string methodName, ActorCallType callType, Func<Actor, Task<object>> call)
        {
            var entry = _actors.GetOrAdd(actorId, _ => new ActorEntry());
            // Turns here are never reentrant. A call chain that comes back to the same actor waits
            // on this semaphore like any other call, unlike Service Fabric's default reentrancy
            // for call chains.
            await entry.Turn.WaitAsync();
            try
            {
                if (entry.Actor == null)
                {
                    var actor = _actorFactory(this, actorId);
                    actor.StateManager = _stateManagerFactory?.Invoke(actor, _stateProvider);
                    await actor.OnActivateAsync();
                    entry.Actor = actor;
                }

                var methodContext = new ActorMethodContext(methodName, callType);
                await entry.Actor.OnPreActorMethodAsync(methodContext);
                var result = await call(entry.Actor);
                // Service Fabric saves the state manager's changes after each actor method, but
                // this turn saves nothing. State reaches the provider only when the actor's own
                // code calls SaveStateAsync.
                await entry.Actor.OnPostActorMethodAsync(methodContext);
                return result;
            }
            finally
            {
                entry.Turn.Release();
            }
        }

        internal IActorTimer RegisterTimer(Actor actor, Func<object, Task> asyncCallback, object state, TimeSpan dueTime, TimeSpan period)
        {
            _ = RunAsync(dueTime, period, _closed.Token, () => CallAsync(actor.Id, asyncCallback.Method.Name, ActorCallType.TimerMethod,
                _ => AspectInvoker.InvokeAsync(asyncCallback.Target, asyncCallback.Method, new[] { state })));
            // The handle is empty and Actor here has no UnregisterTimer, so a timer runs until the
            // service closes. Service Fabric lets an actor unregister a timer and stops it on
            // deactivation.
            return new ActorTimer();
        }

        internal async Task<IActorReminder> RegisterReminderAsync(ActorId actorId, string reminderName, byte[] state, TimeSpan dueTime, TimeSpan period)
        {
            var reminder = new Reminder(reminderName, dueTime, period, state, _closed.Token);
            if (_stateProvider != null)
            {
                await _stateProvider.SaveReminderAsync(actorId, reminder);
            }

            Schedule(actorId, reminder, dueTime);
            return reminder;
        }

        internal IActorReminder GetReminder(ActorId actorId, string reminderName)
        {
            return _reminders.TryGetValue((actorId, reminderName), out var reminder)
                ? reminder
                : throw new ReminderNotFoundException($"Reminder {reminderName} of actor {actorId} is not found.");
        }

        internal async Task UnregisterReminderAsync(ActorId actorId, IActorReminder reminder)
        {
            if (_stateProvider != null)
            {
                await _stateProvider.DeleteReminderAsync(actorId, reminder.Name);
            }

            if (_reminders.TryRemove((actorId, reminder.Name), out var scheduled))
            {
                scheduled.Cancellation.Cancel();
            }
        }

        private void Schedule(ActorId actorId, Reminder reminder, TimeSpan dueTime)
        {
            _reminders.AddOrUpdate((actorId, reminder.Name), reminder, (_, old) =>
            {
                old.Cancellation.Cancel();
                return reminder;
            });
            _ = RunAsync(dueTime, reminder.Period, reminder.Cancellation.Token, () => FireAsync(actorId, reminder));
        }

        /// <summary>
        /// The reminder's turn: the callback, then its completion recorded before the turn ends.
        /// </summary>
        private Task FireAsync(ActorId actorId, Reminder reminder)
        {
            var receiveReminder = typeof(IRemindable).GetMethod(nameof(IRemindable.ReceiveReminderAsync));
            return CallAsync(actorId, receiveReminder.Name, ActorCallType.ReminderMethod, async actor =>
            {
                try
                {
                    return await AspectInvoker.InvokeAsync(actor, ImplementationOf(actor.GetType(), receiveReminder), new object[] { reminder.Name, reminder.State, reminder.DueTime, reminder.Period });
                }
                finally
                {
                    if (_stateProvider != null)
                    {
                        await _stateProvider.ReminderCallbackCompletedAsync(actorId, reminder);
                    }
                }
            });
        }

        /// <summary>
        /// Fires after the due time, then every period; a negative due time never fires and a
        /// negative period fires once. A failed turn is reported and the schedule goes on.
        /// </summary>
        private static async Task RunAsync(TimeSpan dueTime, TimeSpan period, CancellationToken cancellationToken, Func<Task> fire)
        {
            try
            {
                if (dueTime < TimeSpan.Zero)
                {
                    return;
                }

                await Task.Delay(dueTime, cancellationToken);
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await fire();
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine($"Actor timer or reminder failed: {exception}");
                    }

                    if (period < TimeSpan.Zero)
                    {
                        return;
                    }

                    await Task.Delay(period, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static MethodInfo ImplementationOf(Type actorType, MethodInfo interfaceMethod)
        {
            var map = actorType.GetInterfaceMap(interfaceMethod.DeclaringType);
            return map.TargetMethods[Array.IndexOf(map.InterfaceMethods, interfaceMethod)];
        }

        private sealed class ActorEntry
        {
            public readonly SemaphoreSlim Turn = new SemaphoreSlim(1, 1);
            public Actor Actor;
        }

        private sealed class ActorTimer : IActorTimer
        {
        }

        private sealed class Reminder : IActorReminder
        {
            public Reminder(string name, TimeSpan dueTime, TimeSpan period, byte[] state, CancellationToken closed)
            {
                Name = name;
                DueTime = dueTime;
                Period = period;
                State = state;
                Cancellation = CancellationTokenSource.CreateLinkedTokenSource(closed);
            }

            public Reminder(IActorReminder reminder, CancellationToken closed) : this(reminder.Name, reminder.DueTime, reminder.Period, reminder.State, closed)
            {
            }

            public string Name { get; }
            public TimeSpan DueTime { get; }
            public TimeSpan Period { get; }
            public byte[] State { get; }
            public CancellationTokenSource Cancellation { get; }
        }
    }

    /// <summary>
    /// The base of every actor; the runtime calls its protected hooks around each turn.
    /// </summary>
    public abstract class Actor
    {
        protected Actor(ActorService actorService, ActorId actorId)
        {
            ActorService = actorService;
            Id = actorId;
        }

        public ActorId Id { get; }

        public ActorService ActorService { get; }

        public Uri ServiceUri => ActorService.Context.ServiceName;

        public IActorStateManager StateManager { get; internal set; }

        protected internal virtual Task OnActivateAsync() => Task.CompletedTask;

        protected internal virtual Task OnPreActorMethodAsync(ActorMethodContext actorMethodContext) => Task.CompletedTask;

        protected internal virtual Task OnPostActorMethodAsync(ActorMethodContext actorMethodContext) => Task.CompletedTask;

        protected IActorTimer RegisterTimer(Func<object, Task> asyncCallback, object state, TimeSpan dueTime, TimeSpan period)
        {
            return ActorService.RegisterTimer(this, asyncCallback, state, dueTime, period);
        }

        protected Task<IActorReminder> RegisterReminderAsync(string reminderName, byte[] state, TimeSpan dueTime, TimeSpan period)
        {
            return ActorService.RegisterReminderAsync(Id, reminderName, state, dueTime, period);
        }

        protected IActorReminder GetReminder(string reminderName) => ActorService.GetReminder(Id, reminderName);

        protected Task UnregisterReminderAsync(IActorReminder reminder) => ActorService.UnregisterReminderAsync(Id, reminder);
    }
}
