/*
 * Checks that stateful actors keep their state and reminders in the database behind
 * host.DataOptions, read back with SQL through host.Query. Persistence is shown by registering the
 * counter service again on the same host and reading through a new proxy, or through a
 * DatabaseActorStateProvider built by hand.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;
using Newtonsoft.Json.Linq;
using NORSAREL.Foundation.SF.Actors;
using NORSAREL.Foundation.SF.Actors.Helper;
using Xunit;

namespace NORSAREL.Foundation.SF.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task StateIsKeptInTheTableAndFoundByAServiceBuiltAnew()
        {
            var host = await new TestHost().RegisterCounterAsync();
            var counter = BrilatroActorHelper.GetActor<ICounterActor>("kept");
            await counter.InitializeAsync();
            await counter.AddAsync(5, new ServiceCallContext { SequenceNumber = "k1" });

            // Registering again means the next read goes through a new service over the same
            // database.
            await host.RegisterCounterAsync();

            var state = JObject.Parse(await BrilatroActorHelper.GetActor<ICounterActor>("kept").GetStateAsync());
            Assert.Equal(5, (int)state["Count"]);
            // CreateTime lies within the last minute and not after UpdateTime.
            Assert.InRange((DateTimeOffset)state["CreateTime"], DateTimeOffset.Now.AddMinutes(-1), (DateTimeOffset)state["UpdateTime"]);
            Assert.True(host.Logs.Has(EventCode.ActorStateLoadCompleted, "CounterActor(kept)") && host.Logs.Has(EventCode.ActorStateSaveCompleted, "CounterActor(kept)"));
            // Command logs show the placeholder @p0='?' and never the value 'kept', so parameter
            // values are not logged.
            Assert.True(host.Logs.Has(RelationalEventId.CommandExecuted.Id, "@p0='?'") && !host.Logs.Has(RelationalEventId.CommandExecuted.Id, "'kept'"), "parameter values stay out of the logs");
            // The stored row persists, and a second InitializeAsync is still refused.
            Assert.Equal(EventCode.ActorHasAlreadyInitialized, (await Assert.ThrowsAsync<BrilatroApplicationException>(() => counter.InitializeAsync())).ErrorCode);
        }

        [Fact]
        public async Task RemindersAreSavedFiredCompletedAndLoadedAgainByAServiceBuiltAnew()
        {
            var host = await new TestHost().RegisterCounterAsync();
            var counter = BrilatroActorHelper.GetActor<ICounterActor>("reminded");

            // Due once after 1 ms; its state arrives as the JSON of the anonymous object with Due.
            await counter.RemindAsync("soon", 1);
            await TestHost.EventuallyAsync(() => CounterActor.Reminded.Contains("reminded/soon:{\"Due\":1}"));
            // After firing, the one-time reminder stays in the table, marked completed and with a
            // completion time.
            await TestHost.EventuallyAsync(() => host.Query("SELECT Name, HasCompleted, LastCompletedTime FROM Reminders", r => (r.GetString(0), r.GetBoolean(1), r.IsDBNull(2)))
                .SequenceEqual(new[] { ("soon", true, false) }));

            await counter.RemindAsync("hour", 3_600_000);
            await counter.RemindAsync("later", 500);
            // hour and later are pending when the service is rebuilt; later has to fire from the
            // reloaded reminders, while soon, already completed, must not fire again.
            await host.RegisterCounterAsync();
            await TestHost.EventuallyAsync(() => CounterActor.Reminded.Contains("reminded/later:{\"Due\":500}"));
            // Assert.Single with a value checks that soon appears exactly once in the shared
            // queue.
            Assert.Single(CounterActor.Reminded, "reminded/soon:{\"Due\":1}");

            // Built directly over the same options to read the reminders as they would be loaded,
            // grouped by actor id.
            var provider = new DatabaseActorStateProvider<CounterState>(ActorTypeInformation.Get(typeof(CounterActor)), new BrilatroActorDatabaseStorageProviderSettings(),
                NullLoggerFactory.Instance, host.DataOptions);
            var loaded = (await provider.LoadRemindersAsync())[new ActorId("reminded")].ToDictionary(r => r.Name, r => r.RemainingDueTime);
            Assert.InRange(loaded["hour"], TimeSpan.FromMinutes(59), TimeSpan.FromHours(1));
            // A negative remaining due time is how a completed reminder is reported.
            Assert.True(loaded["soon"] < TimeSpan.Zero, "a completed one-time reminder is not due again");

            await counter.ForgetAsync("hour");
            // Forgetting a reminder that does not exist is expected not to throw.
            await counter.ForgetAsync("missing");
            Assert.DoesNotContain("hour", host.Query("SELECT Name FROM Reminders", r => r.GetString(0)));
        }

        [Fact]
        public async Task AServiceWithoutAConnectionStringFails()
        {
            _ = new TestHost();

            // Builds the stateful service straight from ActorServiceBuilder with no database
            // options.
            var error = await Assert.ThrowsAsync<BrilatroException>(() => ActorRuntime.RegisterActorAsync<CounterActor>((context, actorType) =>
                new ActorServiceBuilder(context, actorType).Build<CounterActor, CounterState>((service, id, provider) => new CounterActor(service, id, provider))));
            Assert.Equal(EventCode.ActorDBContextConnectionStringIsNull, error.ErrorCode);
        }

        [Fact]
        public async Task TheStateTableIsNamedByTheSettingsElseByTheAttribute()
        {
            // Build gets no settings here, so the AttributedStates table name comes from the
            // attribute on AttributedState.
            var attributed = await new TestHost().WithDatabase<AttributedState>(new BrilatroActorDatabaseStorageProviderSettings { ActorStateDatabaseTableName = "AttributedStates" })
                .RegisterAsync<AttributedActor>(builder => builder.Build<AttributedActor, AttributedState>((service, id, provider) => new AttributedActor(service, id, provider)));
            // Setting a state that holds only an ActorId writes a row for that id.
            await BrilatroActorHelper.GetActor<IBrilatroStatefulActor>("a", serviceName: "AttributedActorService").SetStateAsync("{\"ActorId\":\"a\"}");
            Assert.Equal(new[] { "a" }, attributed.Query("SELECT ActorId FROM AttributedStates", r => r.GetString(0)));

            var settings = new BrilatroActorDatabaseStorageProviderSettings { ActorStateDatabaseTableName = "SettingStates" };
            // SettingState has no attribute, so the name SettingStates can only come from the
            // settings passed to Build.
            var set = await new TestHost().WithDatabase<SettingState>(settings)
                .RegisterAsync<SettingActor>(builder => builder.Build<SettingActor, SettingState>((service, id, provider) => new SettingActor(service, id, provider), settings));
            await BrilatroActorHelper.GetActor<IBrilatroStatefulActor>("s", serviceName: "SettingActorService").SetStateAsync("{\"ActorId\":\"s\"}");
            Assert.Equal(new[] { "s" }, set.Query("SELECT ActorId FROM SettingStates", r => r.GetString(0)));
        }
    }
}
