/*
 * Storage contract for actor reminders: loads the stored reminders as one collection, saves or
 * deletes single reminders by actor id and name, and deletes batches grouped by actor.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;

namespace NORSAREL.Foundation.SF.Actors
{
    public interface IInternalActorReminderProvider
    {
        Task<IActorReminderCollection> LoadRemindersAsync(CancellationToken cancellationToken);

        Task SaveReminderAsync(ActorId actorId, IActorReminder reminder, CancellationToken cancellationToken);

        Task DeleteReminderAsync(ActorId actorId, string reminderName, CancellationToken cancellationToken);

        Task DeleteRemindersAsync(IReadOnlyDictionary<ActorId, IReadOnlyCollection<string>> reminderNames, CancellationToken cancellationToken);

        /// <summary>
        /// Called with the actor id and reminder once that reminder's callback has run.
        /// </summary>
        Task ReminderCallbackCompletedAsync(ActorId actorId, IActorReminder reminder, CancellationToken cancellationToken);
    }
}
