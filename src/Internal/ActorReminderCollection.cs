/*
 * Thread-safe, read-only view of actor reminders grouped by ActorId, implementing Service Fabric's
 * IActorReminderCollection. Add is the only writer: it creates a per-actor bag on first use and
 * appends to it, so concurrent adds need no locks. The dictionary members are explicit interface
 * implementations that forward to the inner ConcurrentDictionary, so callers reach them only
 * through the interface.
 */
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;

using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace NORSAREL.Foundation.SF.Internal
{
	internal class ActorReminderCollection :
		IActorReminderCollection
	{
		/// <summary>
		/// Every value is a ConcurrentCollection created by Add, which is why Add can cast it back.
		/// </summary>
		private readonly ConcurrentDictionary<ActorId, IReadOnlyCollection<IActorReminderState>> _reminderCollectionsByActorId;

		public ActorReminderCollection()
		{
			_reminderCollectionsByActorId = new ConcurrentDictionary<ActorId, IReadOnlyCollection<IActorReminderState>>();
		}

		bool IReadOnlyDictionary<ActorId,
			IReadOnlyCollection<IActorReminderState>>.ContainsKey(ActorId key)
		{
			return _reminderCollectionsByActorId.ContainsKey(key);
		}

		IEnumerable<ActorId> IReadOnlyDictionary<ActorId, IReadOnlyCollection<IActorReminderState>>.Keys
		{
			get { return _reminderCollectionsByActorId.Keys; }
		}

		bool IReadOnlyDictionary<ActorId,
			IReadOnlyCollection<IActorReminderState>>.TryGetValue(ActorId key,
			out IReadOnlyCollection<IActorReminderState> value)
		{
			return _reminderCollectionsByActorId.TryGetValue(key, out value);
		}

		IEnumerable<IReadOnlyCollection<IActorReminderState>> IReadOnlyDictionary<ActorId, IReadOnlyCollection<IActorReminderState>>.Values
		{
			get { return _reminderCollectionsByActorId.Values; }
		}

		IReadOnlyCollection<IActorReminderState> IReadOnlyDictionary<ActorId, IReadOnlyCollection<IActorReminderState>>.this[ActorId key]
		{
			// The indexer throws KeyNotFoundException for an actor with no reminders; TryGetValue
			// avoids that.
			get { return _reminderCollectionsByActorId[key]; }
		}

		int IReadOnlyCollection<KeyValuePair<ActorId, IReadOnlyCollection<IActorReminderState>>>.Count
		{
			get { return _reminderCollectionsByActorId.Count; }
		}

		IEnumerator<KeyValuePair<ActorId, IReadOnlyCollection<IActorReminderState>>> IEnumerable<KeyValuePair<ActorId, IReadOnlyCollection<IActorReminderState>>>.GetEnumerator()
		{
			// ConcurrentDictionary's enumerator can run during concurrent adds and may or may not
			// include entries added while it runs.
			return _reminderCollectionsByActorId.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _reminderCollectionsByActorId.GetEnumerator();
		}

		public void Add(ActorId actorId, IActorReminderState reminderState)
		{
			// Under contention GetOrAdd may call the factory more than once, but only one bag is
			// stored and returned, so every reminder lands in the stored bag.
			var collection = _reminderCollectionsByActorId.GetOrAdd(actorId, k => new ConcurrentCollection<IActorReminderState>());

			((ConcurrentCollection<IActorReminderState>)collection).Add(reminderState);
		}

		/// <summary>
		/// ConcurrentBag is unordered, so an actor's reminders come back in no fixed order, and
		/// duplicates are kept.
		/// </summary>
		private sealed class ConcurrentCollection<T> : IReadOnlyCollection<T>
		{
			private readonly ConcurrentBag<T> _concurrentBag;

			public ConcurrentCollection()
			{
				_concurrentBag = new ConcurrentBag<T>();
			}

			int IReadOnlyCollection<T>.Count
			{
				get
				{
					return _concurrentBag.Count;
				}
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return _concurrentBag.GetEnumerator();
			}

			IEnumerator<T> IEnumerable<T>.GetEnumerator()
			{
				// ConcurrentBag enumerates a snapshot taken at this call, so reminders added later
				// are not seen.
				return _concurrentBag.GetEnumerator();
			}

			public void Add(T item)
			{
				_concurrentBag.Add(item);
			}
		}
	}
}
