/*
 * Defines a counter actor whose state record holds one integer. InitializeAsync saves the fresh
 * state. AddAsync raises the count, saves it, and registers a reminder that carries the new count
 * as text. ReceiveReminderAsync hands that reminder's name and text to Program.ReminderFired,
 * which Main awaits.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;
using NORSAREL.Foundation.SF;
using NORSAREL.Foundation.SF.Actors;

namespace Example
{
    public interface ICounterActor : IBrilatroStatefulActor
    {
        Task InitializeAsync();

        Task<int> AddAsync(int amount, ServiceCallContext context);
    }

    public class CounterState : BrilatroActorState
    {
        public int Count { get; set; }
    }

    public class CounterActor : BrilatroActorBase<CounterState>, ICounterActor, IRemindable
    {
        public CounterActor(ActorService actorService, ActorId actorId, IServiceProvider serviceProvider) : base(actorService, actorId, serviceProvider)
        {
        }

        /// <summary>
        /// Program treats an ActorHasAlreadyInitialized error from this call as proof that stored
        /// state exists.
        /// </summary>
        public Task InitializeAsync() => SaveStateAsync();

        /// <summary>
        /// Adds the amount times Counter:Step (Settings.xml), saves, and asks for a report reminder.
        /// </summary>
        [Action(1001, 1002)]
        [RequireInitialized]
        public async Task<int> AddAsync(int amount, ServiceCallContext context)
        {
            // The step comes from the configuration key Counter:Step and is 1 when the key is
            // absent. For example, amount 3 with step 2 adds 6.
            State.Count += amount * ServiceProvider.GetRequiredService<IConfiguration>().GetValue("Counter:Step", 1);
            State["LastUser"] = CurrentRequestContext.User.UserId;
            await SaveStateAsync();
            // The reminder is due after 100 ms. A period of -1 ms equals an infinite period, so it
            // fires once. Registering the name again replaces the pending one.
            await RegisterReminderAsync("report", $"count {State.Count}", TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(-1));
            return State.Count;
        }

        [ReminderCallback(1003, 1004)]
        public Task ReceiveReminderAsync(string reminderName, byte[] state, TimeSpan dueTime, TimeSpan period)
        {
            // TrySetResult keeps only the first result, so a second firing after another AddAsync
            // changes nothing and throws nothing.
            Program.ReminderFired.TrySetResult($"{reminderName}: {Encoding.UTF8.GetString(state)}");
            return Task.CompletedTask;
        }
    }
}
