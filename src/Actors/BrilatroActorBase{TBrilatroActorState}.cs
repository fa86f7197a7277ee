using System;
using System.Fabric;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using NORSAREL.Foundation.Sys;
using NORSAREL.Foundation.Utilities;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;

namespace NORSAREL.Foundation.SF.Actors
{
    /// <summary>
    /// Generic base for actors whose whole state is one record of type TBrilatroActorState, kept in
    /// the actor state manager under the key "__BrilatroActorState__".
    /// </summary>
    public abstract class BrilatroActorBase<TBrilatroActorState> : BrilatroActorBase, IBrilatroStatefulActor where TBrilatroActorState : BrilatroActorState, new()
    {
        /// <summary>
        /// Methods that still run while the actor is frozen and that do not refresh
        /// LastActivingTime, so admin calls never keep an idle actor from being dumped or reloaded.
        /// </summary>
        private static readonly string[] s_methodNames = { "FreezeAsync", "UnfreezeAsync", "ReloadStateAsync", "DumpStateAsync", "GetStateAsync", "SetStateAsync", "RemoveAsync", "GetInfoAsync" };

        protected BrilatroActorBase(ActorService actorService, ActorId actorId, IServiceProvider serviceProvider) : base(actorService, actorId, serviceProvider)
        {
        }

        protected override bool Initialized
        {
            get
            {
                // An actor counts as initialized if the base says so, if state was found in the
                // store on activation, or if the in-memory state has an ActorId and a CreateTime
                // set by a save.
                if (!base.Initialized && !this.HasDataPersisted)
                {
                    if (this.State != null && this.State.ActorId.IsNotNullOrEmpty())
                    {
                        return this.State.CreateTime > DateTimeOffset.MinValue;
                    }
                    return false;
                }
                return true;
            }
        }

        public virtual TBrilatroActorState State { get; set; }

        #region IBrilatroStatefulActor

        protected bool HasDataPersisted { get; set; }
        protected bool Frozen { get; set; }

        /// <summary>
        /// Gets or sets the value that specifies whether Auto Reload is enabled for the actor.
        /// </summary>
        protected bool AutoReload { get; set; } = true;
        /// <summary>
        /// Gets or sets the value that specifies whether Auto Dump is enabled for the actor.
        /// </summary>
        protected bool AutoDump { get; set; } = false;
        /// <summary>
        /// Gets or sets the Auto Reload due time, default is 10 mins delay.
        /// </summary>
        protected TimeSpan AutoReloadDueTime { get; set; } = 10.Minutes();
        /// <summary>
        /// Gets or sets the Auto Reload period time, default is 10 mins period.
        /// </summary>
        protected TimeSpan AutoReloadPeriod { get; set; } = 10.Minutes();
        /// <summary>
        /// Gets or sets the Auto Dump due time, default is 3 mins delay.
        /// </summary>
        protected TimeSpan AutoDumpDueTime { get; set; } = 3.Minutes();
        /// <summary>
        /// Gets or sets the Auto Dump period, default is 3 mins period.
        /// </summary>
        protected TimeSpan AutoDumpPeriod { get; set; } = 3.Minutes();

        /// <summary>
        /// Freeze the actor instance, the instance will be unavailable but still can get the basic actor information.
        /// </summary>
        public async Task FreezeAsync()
        {
            // Only sets the flag; OnPreActorMethodAsync rejects later calls to any method not in
            // s_methodNames.
            this.Frozen = true;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Unfreeze the actor instance.
        /// </summary>
        public async Task UnfreezeAsync()
        {
            this.Frozen = false;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Remove the actor instance
        /// </summary>
        public async Task RemoveAsync()
        {
            // Freezing first makes calls after removal fail fast instead of working on state that
            // is gone from the store.
            await this.FreezeAsync();
            await this.StateManager.RemoveStateAsync(Constants.BrilatroActorStateKey);
            await this.StateManager.SaveStateAsync();
            // Clearing the cache after the save keeps the removed entry from being served from
            // memory.
            await this.StateManager.ClearCacheAsync();
        }

        public Task<string> GetStateAsync()
        {
            return Task.FromResult(this.State.ToJson(JsonSettings.DataJsonSettings));
        }

        /// <summary>
        /// Save the actor instance state.
        /// </summary>
        public async Task SaveStateAsync()
        {
            // Order matters: OnPreSaveStateAsync stamps CreateTime and UpdateTime before the
            // record is written.
            await this.OnPreSaveStateAsync();
            await this.InternalSaveStateAsync();
            await this.OnPostSaveStateAsync();
        }

        public async Task SetStateAsync(string state)
        {
            // The whole state is replaced; keys missing from the JSON are lost. It is saved only
            // if ShouldSaveStateAsync allows it.
            this.State = state.FromJson<TBrilatroActorState>(JsonSettings.DataJsonSettings);
            await this.SaveStateAsync();
        }

        /// <summary>
        /// Reload the actor instance.
        /// </summary>
        public async Task ReloadStateAsync()
        {
            // The state manager cache is cleared first, so State is read again from the store.
            await this.StateManager.ClearCacheAsync();
            await this.InternalReloadStateAsync();
        }

        /// <summary>
        /// Dump the actor instance.
        /// </summary>
        public async Task DumpStateAsync()
        {
            await this.SaveStateAsync();
        }

        protected override async Task OnActivateAsync()
        {
            // Timers are registered before state is loaded, so a subclass must set AutoReload and
            // AutoDump and their times before OnActivateAsync runs.
            if (this.AutoReload == true)
            {
                this.RegisterTimer(
                    _ =>
                    {
                        return this.AutoReloadAsync();
                    }, null, this.AutoReloadDueTime, this.AutoReloadPeriod);
            }
            if (this.AutoDump == true)
            {
                this.RegisterTimer(
                    _ =>
                    {
                        return this.AutoDumpAsync();
                    }, null, this.AutoDumpDueTime, this.AutoDumpPeriod);
            }
            var persistedState = await this.StateManager.TryGetStateAsync<TBrilatroActorState>(Constants.BrilatroActorStateKey);
            // A missing entry gives a fresh record with only ActorId set and CreateTime at
            // MinValue, so Initialized stays false until the first save.
            this.State = persistedState.HasValue ? persistedState.Value : new TBrilatroActorState() { ActorId = Id.ToString() };
            this.HasDataPersisted = persistedState.HasValue;
            await this.InternalReloadAsync();

            await base.OnActivateAsync();
        }

        protected override async Task OnPreActorMethodAsync(ActorMethodContext actorMethodContext)
        {
            // Frozen actors throw for every call outside s_methodNames, including timer callbacks
            // that go through this hook.
            if (this.Frozen && !s_methodNames.Contains(actorMethodContext.MethodName))
            {
                throw new BrilatroException(EventCode.ActorIsFrozen, $"Servie is unavailable because the actor({this.GetType().Name}: {this.Id}) is frozen.");
            }
            // Only real interface calls count as activity; timer and reminder callbacks do not
            // refresh LastActivingTime.
            if (!s_methodNames.Contains(actorMethodContext.MethodName) && actorMethodContext.CallType == ActorCallType.ActorInterfaceMethod)
            {
                this.LastActivingTime = Time.Now;
            }
            await base.OnPreActorMethodAsync(actorMethodContext);
        }

        protected override Task OnPostActorMethodAsync(ActorMethodContext actorMethodContext)
        {
            return base.OnPostActorMethodAsync(actorMethodContext);
        }

        /// <summary>
        /// Reload the actor instance state.
        /// </summary>
        protected virtual Task InternalReloadAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Default gate for saving: state that was never persisted or stamped is not written.
        /// </summary>
        protected virtual bool ShouldSaveStateAsync()
        {
            return this.Initialized;
        }

        /// <summary>
        /// Gets executed before persist the actor instance state.
        /// </summary>
        protected virtual Task OnPreSaveStateAsync()
        {
            // CreateTime is set once, on the first save; UpdateTime changes on every save.
            if (this.State.CreateTime == DateTimeOffset.MinValue)
            {
                this.State.CreateTime = Time.Now;
            }
            this.State.UpdateTime = Time.Now;
            return Task.CompletedTask;
        }

        protected virtual async Task InternalSaveStateAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // When the gate is false the save is skipped without error, but the pre-save time
            // stamps have already been applied to State.
            if (this.ShouldSaveStateAsync())
            {
                await this.StateManager.SetStateAsync(Constants.BrilatroActorStateKey, this.State, cancellationToken);
                await this.StateManager.SaveStateAsync(cancellationToken);
                // Subclasses get InternalReloadAsync after each successful save as well as on
                // activation.
                await this.InternalReloadAsync();
            }
        }

        /// <summary>
        /// Gets executed after persist the actor instance state.
        /// </summary>
        protected virtual Task OnPostSaveStateAsync()
        {
            return Task.CompletedTask;
        }

        protected async Task AutoDumpAsync()
        {
            // Dumps only when no interface call came in for longer than one AutoDumpPeriod, e.g.
            // idle over 3 minutes with the defaults.
            if (Initialized && Time.Now - this.LastActivingTime > this.AutoDumpPeriod)
            {
                await this.DumpStateAsync();
            }
        }

        protected async Task AutoReloadAsync()
        {
            // Unlike AutoDumpAsync, this does not check Initialized.
            if (Time.Now - this.LastActivingTime > this.AutoReloadPeriod)
            {
                await this.ReloadStateAsync();
            }
        }

        #endregion IBrilatroStatefulActor

        internal async Task InternalReloadStateAsync()
        {
            // State is null while the read awaits, so anything reading State in that window sees
            // null.
            this.State = default(TBrilatroActorState);
            var persistedState = await this.StateManager.TryGetStateAsync<TBrilatroActorState>(Constants.BrilatroActorStateKey);
            this.State = persistedState.HasValue ? persistedState.Value : new TBrilatroActorState() { ActorId = Id.ToString() };
            await this.InternalReloadAsync();
        }
    }
}
