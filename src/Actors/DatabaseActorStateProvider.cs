/*
 * Stores actor reminders as rows of a database table, one row per actor type, actor id and
 * reminder name. The base class refuses every state call with NotSupportedException. The generic
 * subclass keeps one state record per actor id and overrides CreateDbContext so that all calls,
 * reminders included, use a context that also has the States table. Each method opens its own
 * context, does its work and disposes it, so nothing is tracked between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;
using NORSAREL.Foundation.Data;
using NORSAREL.Foundation.Logging;
using NORSAREL.Foundation.SF.Internal;
using NORSAREL.Foundation.Sys;

namespace NORSAREL.Foundation.SF.Actors
{
    /// <summary>
    /// Keeps an actor service's reminders in BrilatroActorDbContext.Reminders, each under a key made
    /// of the actor type, the actor id and the reminder name. It keeps no actor state.
    /// </summary>
    public class DatabaseActorStateProvider : IActorStateProvider, IInternalActorReminderProvider
    {
        public DatabaseActorStateProvider(ActorTypeInformation actorTypeInformation, BrilatroActorDatabaseStorageProviderSettings settings, ILoggerFactory loggerFactory, IOptions<DataOptions> options)
        {
            ActorTypeInformation = actorTypeInformation;
            Settings = settings;
            LoggerFactory = loggerFactory;
            Options = options;
            Logger = loggerFactory.CreateLogger(GetType());
        }

        protected ActorTypeInformation ActorTypeInformation { get; }
        protected BrilatroActorDatabaseStorageProviderSettings Settings { get; }
        protected ILoggerFactory LoggerFactory { get; }
        protected IOptions<DataOptions> Options { get; }
        protected ILogger Logger { get; }

        /// <summary>
        /// For an actor class CounterActor this gives "CounterActor/". The key is the class's short
        /// name, without its namespace.
        /// </summary>
        private string ReminderKeyPrefix => ActorTypeInformation.ImplementationType.Name + "/";

        /// <summary>
        /// The method is virtual so that the generic subclass can return a context that also has
        /// the States set.
        /// </summary>
        protected virtual BrilatroActorDbContext CreateDbContext() => new BrilatroActorDbContext(Settings, Options, LoggerFactory);

        public virtual Task<T> LoadStateAsync<T>(ActorId actorId, string stateName, CancellationToken cancellationToken = default) => throw StateNotKept();

        public virtual Task<bool> ContainsStateAsync(ActorId actorId, string stateName, CancellationToken cancellationToken = default) => throw StateNotKept();

        public virtual Task SaveStateAsync(ActorId actorId, IReadOnlyCollection<ActorStateChange> stateChanges, CancellationToken cancellationToken = default) => throw StateNotKept();

        public async Task<IActorReminderCollection> LoadRemindersAsync(CancellationToken cancellationToken = default)
        {
            using var db = CreateDbContext();
            // The prefix filter loads the reminders of this actor type only, for every actor id.
            // AsNoTracking is used because the rows are only read.
            var reminders = await db.Reminders.AsNoTracking().Where(r => r.ReminderStorageKey.StartsWith(ReminderKeyPrefix)).ToListAsync(cancellationToken);
            var collection = new ActorReminderCollection();
            reminders.ForEach(reminder => collection.Add(new ActorId(reminder.ActorId), new ActorReminderState(reminder)));
            Logger.Info(EventCode.ActorReminderLoadCompleted, $"{reminders.Count} reminders of {ActorTypeInformation.ImplementationType.Name} loaded.");
            return collection;
        }

        /// <summary>
        /// Adds the reminder, or replaces the one of the same name, as not yet completed.
        /// </summary>
        public async Task SaveReminderAsync(ActorId actorId, IActorReminder reminder, CancellationToken cancellationToken = default)
        {
            using var db = CreateDbContext();
            var key = ReminderKey(actorId, reminder.Name);
            // The key is looked up as the primary key. A reminder saved again under the same name
            // finds its earlier row.
            var stored = await db.Reminders.FindAsync(new object[] { key }, cancellationToken);
            if (stored == null)
            {
                // The new entity starts with just its key, and the assignments below fill both new
                // and found rows alike.
                stored = db.Reminders.Add(new BrilatroActorReminder { ReminderStorageKey = key }).Entity;
            }

            stored.ActorId = actorId.ToString();
            stored.Name = reminder.Name;
            stored.DueTime = reminder.DueTime;
            stored.Period = reminder.Period;
            // The reminder's state bytes are kept as UTF-8 text, which ReceiveReminderAsync in the
            // example decodes back.
            stored.Data = Encoding.UTF8.GetString(reminder.State);
            // Saving resets the creation time and clears any earlier completion, so a replaced
            // reminder counts as new.
            stored.CreateTime = Time.Now;
            stored.HasCompleted = false;
            stored.LastCompletedTime = null;
            await db.SaveChangesAsync(cancellationToken);
            Logger.Info(EventCode.ActorReminderSaveCompleted, $"{ActorTypeInformation.ImplementationType.Name}({actorId}) reminder {reminder.Name} saved.");
        }

        public Task DeleteReminderAsync(ActorId actorId, string reminderName, CancellationToken cancellationToken = default)
        {
            return DeleteRemindersAsync(new[] { ReminderKey(actorId, reminderName) }, cancellationToken);
        }

        public Task DeleteRemindersAsync(IReadOnlyDictionary<ActorId, IReadOnlyCollection<string>> reminderNames, CancellationToken cancellationToken)
        {
            // The map is flattened into keys, so an actor "a" with names x and y gives the keys
            // prefix/a/x and prefix/a/y.
            return DeleteRemindersAsync(reminderNames.SelectMany(names => names.Value.Select(name => ReminderKey(names.Key, name))).ToList(), cancellationToken);
        }

        public async Task ReminderCallbackCompletedAsync(ActorId actorId, IActorReminder reminder, CancellationToken cancellationToken = default)
        {
            using var db = CreateDbContext();
            var stored = await db.Reminders.FindAsync(new object[] { ReminderKey(actorId, reminder.Name) }, cancellationToken);
            // A callback for a reminder with no row, for example one deleted meanwhile, is ignored
            // without logging.
            if (stored == null)
            {
                return;
            }

            stored.HasCompleted = true;
            stored.LastCompletedTime = Time.Now;
            await db.SaveChangesAsync(cancellationToken);
            Logger.Info(EventCode.ActorReminderCallbackCompleted, $"{ActorTypeInformation.ImplementationType.Name}({actorId}) reminder {reminder.Name} completed.");
        }

        private async Task DeleteRemindersAsync(ICollection<string> keys, CancellationToken cancellationToken)
        {
            using var db = CreateDbContext();
            // ExecuteDeleteAsync issues one DELETE in the database without loading rows and
            // returns the number of rows removed. That number is 0 when no key matches.
            var deleted = await db.Reminders.Where(r => keys.Contains(r.ReminderStorageKey)).ExecuteDeleteAsync(cancellationToken);
            Logger.Info(EventCode.ActorReminderDeleteCompleted, $"{deleted} reminders of {ActorTypeInformation.ImplementationType.Name} deleted.");
        }

        /// <summary>
        /// For actor id counter-1 and reminder "report" this gives "CounterActor/counter-1/report".
        /// </summary>
        private string ReminderKey(ActorId actorId, string reminderName) => $"{ReminderKeyPrefix}{actorId}/{reminderName}";

        private NotSupportedException StateNotKept() => new NotSupportedException($"{GetType().Name} keeps no actor state; build the service with a state type.");
    }

    /// <summary>
    /// Also keeps each actor's state record in BrilatroActorDbContext{TBrilatroActorState}.States
    /// under the actor's id.
    /// </summary>
    public class DatabaseActorStateProvider<TBrilatroActorState> : DatabaseActorStateProvider where TBrilatroActorState : BrilatroActorState, new()
    {
        public DatabaseActorStateProvider(ActorTypeInformation actorTypeInformation, BrilatroActorDatabaseStorageProviderSettings settings, ILoggerFactory loggerFactory, IOptions<DataOptions> options)
            : base(actorTypeInformation, settings, loggerFactory, options)
        {
        }

        /// <summary>
        /// This override makes every context of this provider a generic one, which
        /// CreateStateDbContext relies on when it casts.
        /// </summary>
        protected override BrilatroActorDbContext CreateDbContext() => new BrilatroActorDbContext<TBrilatroActorState>(Settings, Options, LoggerFactory);

        /// <summary>
        /// The state name is not used: every name maps to the single record stored under the actor
        /// id.
        /// </summary>
        public override async Task<T> LoadStateAsync<T>(ActorId actorId, string stateName, CancellationToken cancellationToken = default)
        {
            var key = actorId.ToString();
            TBrilatroActorState state;
            try
            {
                using var db = CreateStateDbContext();
                // FirstOrDefaultAsync returns null when no record has this id, and that case is
                // handled below.
                state = await db.States.AsNoTracking().FirstOrDefaultAsync(s => s.ActorId == key, cancellationToken);
            }
            catch (Exception exception)
            {
                // The error is logged with its own event code and then rethrown unchanged, so the
                // caller still sees the original exception.
                Logger.Error(EventCode.ActorStateLoadFailed, $"{ActorName(actorId)} state failed to load.", exception);
                throw;
            }

            if (state == null)
            {
                Logger.Warn(EventCode.ActorStateProviderCanNotFindActorState, $"{ActorName(actorId)} has no state.", null);
                // In the state manager's read path ContainsStateAsync runs first, so this
                // exception appears only when the record disappears between the two calls.
                throw new KeyNotFoundException($"{ActorName(actorId)} has no state.");
            }

            Logger.Info(EventCode.ActorStateLoadCompleted, $"{ActorName(actorId)} state loaded.");
            // The cast through object succeeds only when T is the state type or one of its base
            // types. Otherwise it throws InvalidCastException.
            return (T)(object)state;
        }

        public override async Task<bool> ContainsStateAsync(ActorId actorId, string stateName, CancellationToken cancellationToken = default)
        {
            var key = actorId.ToString();
            using var db = CreateStateDbContext();
            return await db.States.AnyAsync(s => s.ActorId == key, cancellationToken);
        }

        /// <summary>
        /// Adds or updates the state record, or removes it.
        /// </summary>
        public override async Task SaveStateAsync(ActorId actorId, IReadOnlyCollection<ActorStateChange> stateChanges, CancellationToken cancellationToken = default)
        {
            var key = actorId.ToString();
            using var db = CreateStateDbContext();
            // The changes are applied one after another in one context. If a later change fails,
            // the earlier ones stay committed.
            foreach (var change in stateChanges)
            {
                var removing = change.ChangeKind == StateChangeKind.Remove;
                try
                {
                    if (removing)
                    {
                        // The delete runs at once in the database and does not wait for
                        // SaveChangesAsync. The record is deleted however many state names the
                        // remove came from.
                        await db.States.Where(s => s.ActorId == key).ExecuteDeleteAsync(cancellationToken);
                    }
                    else
                    {
                        var state = (TBrilatroActorState)change.Value;
                        // The record's id is always overwritten with the actor id, whatever the
                        // value carried before.
                        state.ActorId = key;
                        // The existence check decides between an update and an insert. Update
                        // marks every property as modified, so the whole record is written.
                        if (await db.States.AnyAsync(s => s.ActorId == key, cancellationToken))
                        {
                            db.States.Update(state);
                        }
                        else
                        {
                            db.States.Add(state);
                        }

                        await db.SaveChangesAsync(cancellationToken);
                    }
                }
                catch (Exception exception)
                {
                    // The log message names the step that failed, remove or save, and the
                    // exception is rethrown so the state manager keeps its pending marks.
                    Logger.Error(removing ? EventCode.ActorStateRemoveFailed : EventCode.ActorStateSaveFailed, $"{ActorName(actorId)} state failed to {(removing ? "remove" : "save")}.", exception);
                    throw;
                }

                Logger.Info(removing ? EventCode.ActorStateRemoveCompleted : EventCode.ActorStateSaveCompleted, $"{ActorName(actorId)} state {(removing ? "removed" : "saved")}.");
            }
        }

        /// <summary>
        /// This cast holds because the override of CreateDbContext above always returns the generic
        /// context.
        /// </summary>
        private BrilatroActorDbContext<TBrilatroActorState> CreateStateDbContext() => (BrilatroActorDbContext<TBrilatroActorState>)CreateDbContext();

        private string ActorName(ActorId actorId) => $"{ActorTypeInformation.ImplementationType.Name}({actorId})";
    }
}
