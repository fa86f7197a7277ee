/*
 * Base class for Service Fabric actors that wraps each interface call, timer callback and reminder
 * callback in a RequestContext carrying its own dependency-injection scope, and reports it to
 * Application Insights when it ends. Derived actors call a Start method, then the matching log
 * methods, then RequestSucceeded or RequestFailed, which close the scope and clear the context for
 * the next call. A short list of recent return values keyed by sequence number lets repeated calls
 * be answered from memory. The pre- and post-method hooks enforce initialization order, using
 * process-wide caches of how each type's methods are classified.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Client;
using Microsoft.ServiceFabric.Actors.Runtime;

using NORSAREL.Foundation.AI;
using NORSAREL.Foundation.Logging;
using NORSAREL.Foundation.Sys;
using NORSAREL.Foundation.Sys.Collections.Generic;
using NORSAREL.Foundation.Utilities;

namespace NORSAREL.Foundation.SF.Actors
{
    public abstract class BrilatroActorBase :
           Actor
         , IBrilatroActor
    {
        /// <summary>
        /// Passing a null provider throws at once, because ServiceProvider falls back to it
        /// whenever no request is active.
        /// </summary>
        protected BrilatroActorBase(ActorService actorService, ActorId actorId, IServiceProvider serviceProvider) : base(actorService, actorId)
        {
            this.ApplicationServiceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        }
        public IServiceProvider ApplicationServiceProvider { get; }
        public RequestContext CurrentRequestContext { get; set; }
        /// <summary>
        /// Null outside a request, so ServiceProvider then falls back to the application-wide
        /// provider.
        /// </summary>
        public IServiceProvider CurrentServiceProvider => this.CurrentRequestContext?.Services;
        public IServiceProvider ServiceProvider => this.CurrentServiceProvider ?? this.ApplicationServiceProvider;


        public ILoggerFactory LoggerFactory => this.ServiceProvider.GetRequiredService<ILoggerFactory>();
        /// <summary>
        /// A new logger is created on each access, with the runtime type as its category, so
        /// derived classes log under their own name.
        /// </summary>
        public ILogger Logger => this.LoggerFactory.CreateLogger(this.GetType());

        /// <summary>
        /// Event code put on the exception thrown when an initializing method is called twice; a
        /// derived class may set its own.
        /// </summary>
        protected int ActorHasAlreadyInitialized { get; set; } = EventCode.ActorHasAlreadyInitialized;
        protected int ActorHasNotBeenInitialized { get; set; } = EventCode.ActorHasNotBeenInitialized;

        /// <summary>
        /// Set to true by OnPostActorMethodAsync after an initializing method; virtual, so a
        /// derived class may override it.
        /// </summary>
        protected virtual bool Initialized { get; set; }
        /// <summary>
        /// Newest entry first and capped at six entries by TrySetProcessedReturnValue; it is not
        /// persisted by this class.
        /// </summary>
        protected List<KeyValuePair<string, object>> Processed { get; set; } = new List<KeyValuePair<string, object>>();
        /// <summary>
        /// Written only by OnPreActorMethodAsync, for interface calls on actors that implement
        /// IBrilatroStatelessActor.
        /// </summary>
        protected DateTimeOffset LastActivingTime { get; set; }

        #region RequestContext
        /// <summary>
        /// A null serviceCallContext leaves any existing context as it is and only restarts it, if
        /// there is one.
        /// </summary>
        public void StartRequest(ServiceCallContext serviceCallContext)
        {
            if (serviceCallContext != null)
            {
                // An existing context is reused and its client and user fields are overwritten by
                // this call's values.
                this.CurrentRequestContext = this.CurrentRequestContext ?? new RequestContext("ASC", $"{this.ServiceUri}/{this.Id}");
                this.CurrentRequestContext.ParentId = serviceCallContext.SourceOperationId;
                this.CurrentRequestContext.Client.ClientId = serviceCallContext.ClientId;
                this.CurrentRequestContext.Client.ClientIp = serviceCallContext.ClientIp;
                this.CurrentRequestContext.Client.ClientLocation = serviceCallContext.ClientLocation;
                this.CurrentRequestContext.Client.ClientType = serviceCallContext.ClientType;
                this.CurrentRequestContext.Client.ClientModel = serviceCallContext.ClientModel;
                this.CurrentRequestContext.Client.ClientVersion = serviceCallContext.ClientVersion;
                // The authenticated id wins unless it is empty; for example an empty authenticated
                // id with anonymous id "a1" gives UserId "a1" and Authenticated false.
                this.CurrentRequestContext.User.UserId = (serviceCallContext.AuthenticatedUserId.ToNullIfEmpty() ?? serviceCallContext.AnonymousUserId);
                this.CurrentRequestContext.User.Authenticated = serviceCallContext.AuthenticatedUserId.IsNotNullOrEmpty();
                this.CurrentRequestContext.User.UserName = serviceCallContext.UserName;
                this.CurrentRequestContext.User.SessionId = serviceCallContext.SessionId;
                if (serviceCallContext.Data.IsNotNullOrEmpty())
                {
                    // Entries are copied one by one, so a key already in the context's Data is
                    // overwritten by the incoming value.
                    serviceCallContext.Data.ForEach(kv => this.CurrentRequestContext.Data[kv.Key] = kv.Value);
                }
                if (this.CurrentRequestContext.Services == null)
                {
                    // A fresh scope is made only when the context has none, so services resolved
                    // during this request come from that scope.
                    this.CurrentRequestContext.Services = this.ApplicationServiceProvider.CreateScope().ServiceProvider;
                }
            }
            this.CurrentRequestContext?.Start();
        }
        /// <summary>
        /// A Start method must have run first, since the context is used here without a null check.
        /// </summary>
        public void RequestSucceeded()
        {
            this.CurrentRequestContext.Succeeded(200);
            // When no TelemetryClient is registered in the container, a new default one is used so
            // the request is still tracked.
            var telemetryClient = this.ServiceProvider.GetService<TelemetryClient>() ?? new TelemetryClient();
            telemetryClient.TrackRequestContext(this.CurrentRequestContext);

            // Clearing the context is what lets the next StartRequest build a fresh context and
            // scope; the request's scope is disposed with it.
            (this.CurrentRequestContext.Services as IDisposable)?.Dispose();
            this.CurrentRequestContext = null;
        }
        /// <summary>
        /// Mirrors RequestSucceeded but records status 500; the context is cleared the same way so
        /// the next call starts fresh.
        /// </summary>
        public void RequestFailed()
        {
            this.CurrentRequestContext.Failed(500);
            var telemetryClient = this.ServiceProvider.GetService<TelemetryClient>() ?? new TelemetryClient();
            telemetryClient.TrackRequestContext(this.CurrentRequestContext);

            (this.CurrentRequestContext.Services as IDisposable)?.Dispose();
            this.CurrentRequestContext = null;
        }
        #endregion

        #region General Action
        public void LogActionBegan(string methodName, string sequenceNo)
        {
            this.Logger.Info(EventCode.ActorActionBegan,
                $"{this.GetType().Name}({this.Id}) {methodName}({sequenceNo}) began at {Time.Now.ToReadableString()}.");
        }
        /// <summary>
        /// A code of zero means the caller gave none, so the generic ActorActionEnded code is used
        /// instead.
        /// </summary>
        public void LogActionSucceeded(string methodName, string sequenceNo, int actionEventCode, object[] args)
        {
            if (actionEventCode == default(int))
            {
                actionEventCode = EventCode.ActorActionEnded;
            }
            this.Logger.Info(actionEventCode,
                $"{this.GetType().Name}({this.Id}) {methodName}({sequenceNo}) succeeded at {Time.Now.ToReadableString()}."
                + $"Args: {args.ToJson(JsonSettings.LogJsonSettings)}.");
        }
        public void LogActionFailed(string methodName, string sequenceNo, int exceptionEventCode, Exception exception, object[] args)
        {
            // A BrilatroApplicationException with a nonzero ErrorCode overrides the caller's event
            // code, so the log carries the application's own error code.
            if (exception is BrilatroApplicationException brilatroException && brilatroException.ErrorCode != default(int))
            {
                exceptionEventCode = brilatroException.ErrorCode;
            }
            // Action failures are logged as warnings, whereas timer and reminder failures below
            // are logged as errors.
            this.Logger.Warn(exceptionEventCode,
                $"{this.GetType().Name}({this.Id}) {methodName}({sequenceNo}) failed at {Time.Now.ToReadableString()}."
                + $"Args: {args.ToJson(JsonSettings.LogJsonSettings)}.", exception);
        }
        #endregion
        #region General Action: ProccessedServiceCalll (as class T: status, and T: {returnValue}.)
        /// <summary>
        /// Keys are compared ordinally; a null or empty sequence number never counts as processed.
        /// </summary>
        public bool IsProcessedServiceCall(string sequenceNumber)
        {
            return sequenceNumber.IsNotNullOrEmpty()
                && this.Processed.Any(p => p.Key.Equals(sequenceNumber, StringComparison.Ordinal));
        }
        public bool TryGetProcessedReturnValue(string sequenceNumber, out object returnValue)
        {
            if (sequenceNumber.IsNotNullOrEmpty() && this.IsProcessedServiceCall(sequenceNumber))
            {
                // Entries are inserted at the front, so if a sequence number was stored twice the
                // newest value is returned.
                var kv = this.Processed.FirstOrDefault((p) => p.Key.Equals(sequenceNumber));
                returnValue = kv.Value;
                return true;
            }
            returnValue = null;
            return false;
        }
        /// <summary>
        /// A null or empty sequence number is rejected and nothing is stored.
        /// </summary>
        public bool TrySetProcessedReturnValue(string sequenceNumber, object returnValue)
        {
            if (sequenceNumber.IsNotNullOrEmpty())
            {
                this.Processed.Insert(0, new KeyValuePair<string, object>(sequenceNumber, returnValue));
                // For example, after a seventh entry is inserted at index 0, GetRange keeps
                // indexes 0 to 5 and the oldest entry is dropped.
                if (this.Processed.Count > 6)
                {
                    this.Processed = this.Processed.GetRange(0, 6);
                }
                return true;
            }
            return false;
        }
        #endregion

        #region Timer Callback
        /// <summary>
        /// If a request context is already open it is reused, so the timer work is reported under
        /// that request rather than a new one.
        /// </summary>
        public void StartTimerCallback(string timerCallbackName)
        {
            // The operation name includes the callback name, so each timer is reported separately.
            this.CurrentRequestContext = this.CurrentRequestContext ?? new RequestContext("ATC", $"{this.ServiceUri}/{this.Id}/{timerCallbackName}");
            if (CurrentRequestContext.Services == null)
            {
                this.CurrentRequestContext.Services = this.ApplicationServiceProvider.CreateScope().ServiceProvider;
            }
            this.CurrentRequestContext?.Start();
        }
        public void LogTimerCallbackBegan(string methodName)
        {
            this.Logger.Info(EventCode.ActorTimerCallbackBegan,
                $"{this.GetType().Name}({this.Id}) TimerCallback({methodName}) began at {Time.Now.ToReadableString()}.");
        }
        /// <summary>
        /// A code of zero falls back to ActorTimerCallbackEnded, in the same way as for actions.
        /// </summary>
        public void LogTimerCallbackSucceeded(string methodName, int callbackEventCode, object[] args)
        {
            if (callbackEventCode == default(int))
            {
                callbackEventCode = EventCode.ActorTimerCallbackEnded;
            }
            this.Logger.Info(callbackEventCode,
                $"{this.GetType().Name}({this.Id}) TimerCallback({methodName}) succeeded at {Time.Now.ToReadableString()}."
                + $"Args: {args.ToJson(JsonSettings.LogJsonSettings)}.");
        }
        /// <summary>
        /// As with actions, a nonzero ErrorCode on a BrilatroApplicationException replaces the
        /// given event code.
        /// </summary>
        public void LogTimerCallbackFailed(string methodName, int exceptionEventCode, Exception exception, object[] args)
        {
            if (exception is BrilatroApplicationException brilatroException && brilatroException.ErrorCode != default(int))
            {
                exceptionEventCode = brilatroException.ErrorCode;
            }
            this.Logger.Error(exceptionEventCode,
                $"{this.GetType().Name}({this.Id}) TimerCallback({methodName}) failed at {Time.Now.ToReadableString()}."
                + $"Args: {args.ToJson(JsonSettings.LogJsonSettings)}.", exception);
        }
        #endregion
        #region Reminder Callback

        /// <summary>
        /// Same pattern as StartTimerCallback, with its own label and the reminder name in the
        /// operation name.
        /// </summary>
        public void StartReminderCallback(string reminderCallbackName)
        {
            this.CurrentRequestContext = this.CurrentRequestContext ?? new RequestContext("ARC", $"{this.ServiceUri}/{this.Id}/{reminderCallbackName}");
            if (CurrentRequestContext.Services == null)
            {
                this.CurrentRequestContext.Services = this.ApplicationServiceProvider.CreateScope().ServiceProvider;
            }
            this.CurrentRequestContext?.Start();
        }
        public void LogReminderCallbackBegan(string methodName)
        {
            this.Logger.Info(EventCode.ActorReminderCallbackBegan,
                $"{this.GetType().Name}({this.Id}) ReminderCallback({methodName}) began at {Time.Now.ToReadableString()}.");
        }
        /// <summary>
        /// A code of zero falls back to ActorReminderCallbackEnded.
        /// </summary>
        public void LogReminderCallbackSucceeded(string methodName, int callbackEventCode, object[] args)
        {
            if (callbackEventCode == default(int))
            {
                callbackEventCode = EventCode.ActorReminderCallbackEnded;
            }
            this.Logger.Info(callbackEventCode,
                $"{this.GetType().Name}({this.Id}) ReminderCallback({methodName}) succeeded at {Time.Now.ToReadableString()}."
                + $"Args: {args.ToJson(JsonSettings.LogJsonSettings)}.");
        }
        public void LogReminderCallbackFailed(string methodName, int exceptionEventCode, Exception exception, object[] args)
        {
            if (exception is BrilatroApplicationException brilatroException && brilatroException.ErrorCode != default(int))
            {
                exceptionEventCode = brilatroException.ErrorCode;
            }
            this.Logger.Error(exceptionEventCode,
                $"{this.GetType().Name}({this.Id}) ReminderCallback({methodName}) failed at {Time.Now.ToReadableString()}."
                + $"Args: {args.ToJson(JsonSettings.LogJsonSettings)}.", exception);
        }


        /// <summary>
        /// A reminder registered without data carries an empty string, so the string overload's
        /// null check passes.
        /// </summary>
        public async Task<IActorReminder> RegisterReminderAsync(string reminderName, TimeSpan dueTime, TimeSpan period)
        {
            if (reminderName.IsNullOrEmpty())
            {
                throw new ArgumentException(Resource.Argument_EmptyOrNullString.FormatWith(nameof(reminderName)), nameof(reminderName));
            }
            return await this.RegisterReminderAsync(reminderName, string.Empty, dueTime, period);
        }
        public async Task<IActorReminder> RegisterReminderAsync<T>(string reminderName, T data, TimeSpan dueTime, TimeSpan period)
        {
            if (reminderName.IsNullOrEmpty())
            {
                throw new ArgumentException(Resource.Argument_EmptyOrNullString.FormatWith(nameof(reminderName)), nameof(reminderName));
            }
            // The value is turned into JSON with the data settings, so the reminder callback has
            // to read it back from that JSON.
            return await this.RegisterReminderAsync(reminderName, data.ToJson(JsonSettings.DataJsonSettings), dueTime, period);
        }
        /// <summary>
        /// Every overload ends here; the payload is stored as UTF-8 bytes through the base Actor
        /// method.
        /// </summary>
        public async Task<IActorReminder> RegisterReminderAsync(string reminderName, string data, TimeSpan dueTime, TimeSpan period)
        {
            if (reminderName.IsNullOrEmpty())
            {
                throw new ArgumentException(Resource.Argument_EmptyOrNullString.FormatWith(nameof(reminderName)), nameof(reminderName));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            return await base.RegisterReminderAsync(reminderName, data.GetBytesOfUTF8(), dueTime, period);
        }
        /// <summary>
        /// GetReminder throws ReminderNotFoundException for an unknown name; catching it makes
        /// removing a missing reminder a no-op.
        /// </summary>
        public async Task UnregisterReminderAsync(string reminderName)
        {
            try
            {
                var reminder = GetReminder(reminderName);
                await base.UnregisterReminderAsync(reminder);
            }
            catch (ReminderNotFoundException)
            {
            }
        }
        #endregion

        #region Activated/Deactivate
        protected override async Task OnPreActorMethodAsync(ActorMethodContext actorMethodContext)
        {
            // Key is the full type name plus method name, for example "Ns.MyActor.DoAsync", so the
            // caches keep the types apart.
            string actionKey = this.GetType().FullName + "." + actorMethodContext.MethodName;

            // All activity of StatelessActor would update LastActivingTime
            if (this is IBrilatroStatelessActor && actorMethodContext.CallType == ActorCallType.ActorInterfaceMethod)
            {
                this.LastActivingTime = Time.Now;
            }

            // Checking Initializeing status of Actor.
            if (!s_ignoreInitializingActions.ContainsKey(actionKey) && actorMethodContext.CallType == ActorCallType.ActorInterfaceMethod)
            {
                // A hit in either cache skips reflection; an ignored method is already excluded by
                // the check above.
                bool isInitializingAction = s_isInitializingActions.ContainsKey(actionKey);
                bool requireInitializedAction = s_requireInitializedActions.ContainsKey(actionKey);
                if (!isInitializingAction && !requireInitializedAction)
                {
                    // Looked up by name on the runtime type, so attributes placed on the concrete
                    // actor's method are seen.
                    var mi = this.GetType().GetMethod(actorMethodContext.MethodName);
                    // A method named InitializeAsync, in any letter case, counts as initializing
                    // even without an attribute. Either the Brilatro-prefixed or the short
                    // attribute marks it, and inherited attributes count too.
                    isInitializingAction = actorMethodContext.MethodName.Equals("InitializeAsync", StringComparison.OrdinalIgnoreCase)
                        || mi.GetCustomAttributes<BrilatroActorActionIsInitializingAttribute>(true).Any()
                        || mi.GetCustomAttributes<IsInitializingAttribute>(true).Any();
                    // A method can be marked both initializing and requiring initialization; both
                    // checks then apply.
                    requireInitializedAction =
                          mi.GetCustomAttributes<BrilatroActorActionRequireInitializedAttribute>(true).Any()
                        || mi.GetCustomAttributes<RequireInitializedAttribute>(true).Any();
                }
                // Methods with neither role are cached so later calls skip reflection and all
                // initialization checks.
                if (!isInitializingAction && !requireInitializedAction)
                {
                    s_ignoreInitializingActions.TryAdd(actionKey, default(byte));
                }
                if (isInitializingAction)
                {
                    s_isInitializingActions.TryAdd(actionKey, default(byte));
                    // An initializing method can run only once per actor; a second call throws
                    // before the method body runs.
                    if (this.Initialized)
                    {
                        throw new BrilatroApplicationException(this.ActorHasAlreadyInitialized,
                                $"{this.GetType().Name}({this.Id.ToString().ToUpperInvariant()}) has already been initialized.");
                    }
                }
                if (requireInitializedAction)
                {
                    s_requireInitializedActions.TryAdd(actionKey, default(byte));
                    // Methods requiring initialization are refused until an initializing method
                    // has completed on this actor.
                    if (!this.Initialized)
                    {
                        throw new BrilatroApplicationException(this.ActorHasNotBeenInitialized,
                                $"{this.GetType().Name}({this.Id.ToString().ToUpperInvariant()}) has not been initialized.");
                    }
                }
            }
            // The base hook is called only after the checks pass, so a rejected call goes no
            // further.
            await base.OnPreActorMethodAsync(actorMethodContext);
        }
        protected override async Task OnPostActorMethodAsync(ActorMethodContext actorMethodContext)
        {
            // Only interface calls whose key is already in the initializing cache mark the actor,
            // and the pre-method hook always adds such keys first.
            string actionKey = this.GetType().FullName + "." + actorMethodContext.MethodName;
            if (actorMethodContext.CallType == ActorCallType.ActorInterfaceMethod
                && s_isInitializingActions.ContainsKey(actionKey))
            {
                this.Initialized = true;
            }
            await base.OnPostActorMethodAsync(actorMethodContext);
        }
        #endregion

        /// <summary>
        /// These caches are static, so they are shared by every actor type and instance in the
        /// process; concurrent dictionaries let actors add keys from several threads.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> s_ignoreInitializingActions = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Keys of methods found to initialize the actor; OnPostActorMethodAsync reads it to set
        /// Initialized.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> s_isInitializingActions = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Keys of methods that throw when the actor has not been initialized.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> s_requireInitializedActions = new ConcurrentDictionary<string, byte>();
    }
}
