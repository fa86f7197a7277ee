/*
 * Serves an actor's named states from a per-name cache that records a value and a pending change
 * kind. A read that misses the cache asks the state provider first whether the state exists and
 * then loads it. Set and remove only mark the cache. SaveStateAsync sends every marked entry to
 * the provider in one call and then marks them as stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors.Runtime;
using Microsoft.ServiceFabric.Data;

namespace NORSAREL.Foundation.SF.Actors
{
    /// <summary>
    /// The actor's named states over the service's state provider: read states are cached, changes
    /// wait in the cache until SaveStateAsync writes them, and ClearCacheAsync drops the cache.
    /// </summary>
    public class BrilatroActorStateManager<TBrilatroActorState> : IActorStateManager where TBrilatroActorState : BrilatroActorState, new()
    {
        private readonly BrilatroActorBase<TBrilatroActorState> _actor;
        private readonly IActorStateProvider _stateProvider;
        /// <summary>
        /// Kind None means the entry matches the store, Update means a pending write, and Remove
        /// means a pending delete whose value is null.
        /// </summary>
        private readonly Dictionary<string, (object Value, StateChangeKind Kind)> _cache = new Dictionary<string, (object Value, StateChangeKind Kind)>();

        public BrilatroActorStateManager(BrilatroActorBase<TBrilatroActorState> actor, IActorStateProvider stateProvider)
        {
            _actor = actor;
            _stateProvider = stateProvider;
        }

        public async Task<ConditionalValue<T>> TryGetStateAsync<T>(string stateName, CancellationToken cancellationToken = default)
        {
            if (!_cache.TryGetValue(stateName, out var entry))
            {
                // A state that does not exist is not cached, so each later read asks the provider
                // again.
                if (!await _stateProvider.ContainsStateAsync(_actor.Id, stateName, cancellationToken))
                {
                    return new ConditionalValue<T>(false, default);
                }

                entry = _cache[stateName] = (await _stateProvider.LoadStateAsync<T>(_actor.Id, stateName, cancellationToken), StateChangeKind.None);
            }

            // A pending remove reads as absent without asking the store, even though the record
            // still exists there.
            return entry.Kind == StateChangeKind.Remove ? new ConditionalValue<T>(false, default) : new ConditionalValue<T>(true, (T)entry.Value);
        }

        public Task SetStateAsync<T>(string stateName, T value, CancellationToken cancellationToken = default)
        {
            _cache[stateName] = (value, StateChangeKind.Update);
            return Task.CompletedTask;
        }

        public Task RemoveStateAsync(string stateName, CancellationToken cancellationToken = default)
        {
            // This marks a remove even for a name never loaded, so the provider is asked to delete
            // it on the next save.
            _cache[stateName] = (null, StateChangeKind.Remove);
            return Task.CompletedTask;
        }

        public async Task SaveStateAsync(CancellationToken cancellationToken = default)
        {
            // The runtime type is taken from the value and is null for removals.
            var changes = _cache.Where(entry => entry.Value.Kind != StateChangeKind.None)
                .Select(entry => new ActorStateChange(entry.Key, entry.Value.Value?.GetType(), entry.Value.Value, entry.Value.Kind)).ToList();
            if (changes.Count == 0)
            {
                return;
            }

            // If the provider throws, the marks stay in the cache, so the next save sends the same
            // changes again.
            await _stateProvider.SaveStateAsync(_actor.Id, changes, cancellationToken);
            foreach (var change in changes)
            {
                if (change.ChangeKind == StateChangeKind.Remove)
                {
                    // A removed name leaves the cache, so the next read goes back to the provider.
                    _cache.Remove(change.StateName);
                }
                else
                {
                    _cache[change.StateName] = (change.Value, StateChangeKind.None);
                }
            }
        }

        public Task ClearCacheAsync(CancellationToken cancellationToken = default)
        {
            // Pending changes that have not been saved are discarded along with the cached values.
            _cache.Clear();
            return Task.CompletedTask;
        }
    }
}
