/*
 * Exercises actors reached through BrilatroActorHelper proxies and checks what the actor base adds
 * around marked methods: results replayed by sequence number, the initialization and freeze gates,
 * request telemetry, log event codes and state management. Most tests start from
 * InitializedCounterAsync, which registers the counter service and initializes one actor so its
 * RequireInitialized actions can run. Each test uses its own actor id, so its telemetry can be
 * picked out by the request name ending in that id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using NORSAREL.Foundation.SF.Actors;
using NORSAREL.Foundation.SF.Actors.Helper;
using Xunit;

namespace NORSAREL.Foundation.SF.Tests
{
    public class ActorTests
    {
        /// <summary>
        /// Only the sequence number is set; it is the key under which an action's result is
        /// remembered, so reusing one replays the earlier answer.
        /// </summary>
        private static ServiceCallContext Call(string sequenceNumber) => new ServiceCallContext { SequenceNumber = sequenceNumber };

        /// <summary>
        /// Returns the host as well because tests read its captured logs and telemetry channel;
        /// InitializeAsync has to come before any RequireInitialized action such as AddAsync.
        /// </summary>
        private static async Task<(TestHost Host, ICounterActor Counter)> InitializedCounterAsync(string actorId)
        {
            var host = await new TestHost().RegisterCounterAsync();
            var counter = BrilatroActorHelper.GetActor<ICounterActor>(actorId);
            await counter.InitializeAsync();
            return (host, counter);
        }

        [Fact]
        public async Task ARepeatedSequenceNumberIsAnsweredFromTheStoredResultWithoutRunningTheBody()
        {
            var (host, counter) = await InitializedCounterAsync("repeat");

            // The first s1 call adds 2 to a count of 0.
            Assert.Equal(2, await counter.AddAsync(2, Call("s1")));
            // Replaying s1 returns the stored 2 without running the body, which the next line
            // proves: s2 adding 3 gives 5, not 7.
            Assert.Equal(2, await counter.AddAsync(2, Call("s1")));
            Assert.Equal(5, await counter.AddAsync(3, Call("s2")));
            // The replay is still logged as a success and tracked as a request, giving two success
            // entries for s1 and three successful requests in all.
            Assert.Equal(2, host.Logs.Entries.Count(e => e.EventId == 1001 && e.Message.Contains("AddAsync(s1) succeeded")));
            Assert.Equal(3, host.Channel.Items.OfType<RequestTelemetry>().Count(r => r.Name.EndsWith("/repeat") && r.Success == true));
        }

        [Fact]
        public async Task OnlyTheSixNewestResultsAreKept()
        {
            var (_, counter) = await InitializedCounterAsync("six");
            // Seven calls, s1 to s7, each add 1, so the count reaches 7 and seven results are
            // stored, of which only s2 to s7 should remain.
            for (var i = 1; i <= 7; i++)
            {
                await counter.AddAsync(1, Call($"s{i}"));
            }

            // s2 is still stored, so its old answer 2 comes back and the count stays at 7.
            Assert.Equal(2, await counter.AddAsync(1, Call("s2")));
            // s1 was pushed out, so the body runs again: 7 + 1 = 8.
            Assert.Equal(8, await counter.AddAsync(1, Call("s1")));
        }

        [Fact]
        public async Task AnActionIsTrackedAsARequestAndLoggedWithItsEventCodes()
        {
            var (host, counter) = await InitializedCounterAsync("tracked");
            // Every caller field is filled so the test can see which of them reach the request
            // telemetry.
            var call = new ServiceCallContext
            {
                SequenceNumber = "t1", SourceOperationId = "parent-op", AuthenticatedUserId = "user-1", AnonymousUserId = "anon-1",
                SessionId = "session-1", ClientId = "client-1", Data = new Dictionary<string, string> { ["tenant"] = "t-1" },
            };

            await counter.AddAsync(1, call);

            // The request is named by the service URI followed by the actor id.
            var request = host.Channel.Items.OfType<RequestTelemetry>().Single(r => r.Name.EndsWith("/tracked"));
            Assert.Equal(("200", true), (request.ResponseCode, request.Success));
            Assert.Equal("fabric:/NORSAREL/CounterActorService/tracked", request.Name);
            // SourceOperationId becomes the parent operation id, and the user and session ids land
            // in the telemetry context.
            Assert.Equal(("parent-op", "user-1", "session-1"), (request.Context.Operation.ParentId, request.Context.User.AuthenticatedUserId, request.Context.Session.Id));
            // ClientId and each Data entry become custom properties of the request.
            Assert.Equal(("client-1", "t-1"), (request.Properties["ClientId"], request.Properties["tenant"]));
            // The begin log uses the shared ActorActionBegan code and the success log the action's
            // own 1001.
            Assert.True(host.Logs.Has(EventCode.ActorActionBegan, "AddAsync(t1) began") && host.Logs.Has(1001, "AddAsync(t1) succeeded"));
        }

        [Fact]
        public async Task AFailedActionStoresNothingIsTrackedAs500AndLogsTheApplicationErrorsOwnCode()
        {
            var (host, counter) = await InitializedCounterAsync("failing");

            // Both calls use f1; the second still runs the body and throws, so a failed call
            // leaves no result to replay.
            for (var i = 0; i < 2; i++)
            {
                var error = await Assert.ThrowsAsync<BrilatroApplicationException>(() => counter.FailAsync(555, Call("f1")));
                Assert.Equal(555, error.ErrorCode);
            }

            // The failure is logged as a Warning under the exception's own code 555 and never
            // under the action's failure code 1004.
            Assert.Equal(2, host.Logs.Entries.Count(e => e.EventId == 555 && e.Level == LogLevel.Warning && e.Exception is BrilatroApplicationException));
            Assert.False(host.Logs.Has(1004));
            // Each failed call is tracked as an unsuccessful request with response code 500.
            Assert.Equal(new[] { ("500", false), ("500", false) }, host.Channel.Items.OfType<RequestTelemetry>().Where(r => r.Name.EndsWith("/failing")).Select(r => (r.ResponseCode, r.Success.Value)));
        }

        [Fact]
        public async Task AChildCallContextCarriesTheRequestsOperationUserClientAndData()
        {
            var (host, counter) = await InitializedCounterAsync("parent");
            var call = new ServiceCallContext
            {
                SequenceNumber = "p1", AuthenticatedUserId = "user-1", UserName = "Ann", SessionId = "session-1",
                ClientId = "client-1", ClientIp = "ip-1", ClientType = "app", Data = new Dictionary<string, string> { ["tenant"] = "t-1" },
            };

            // Builds the context for an onward call made from inside this request.
            var child = await counter.ChildContextAsync(call);

            var request = host.Channel.Items.OfType<RequestTelemetry>().Single(r => r.Name.EndsWith("/parent"));
            // The child points back to this request's telemetry id, which links the onward call to
            // it.
            Assert.Equal(request.Id, child.SourceOperationId);
            // A fresh sequence number is drawn, so the child call is not mistaken for a replay of
            // p1.
            Assert.NotEqual("p1", child.SequenceNumber);
            Assert.NotNull(child.SequenceNumber);
            // User, client and data fields are copied; the anonymous id, unset by the caller,
            // stays null.
            Assert.Equal(("user-1", null, "Ann", "session-1"), (child.AuthenticatedUserId, child.AnonymousUserId, child.UserName, child.SessionId));
            Assert.Equal(("client-1", "ip-1", "app"), (child.ClientId, child.ClientIp, child.ClientType));
            Assert.Equal("t-1", child.Data["tenant"]);
        }

        [Fact]
        public async Task InitializationGatesTheCalls()
        {
            await new TestHost().RegisterCounterAsync();
            var counter = BrilatroActorHelper.GetActor<ICounterActor>("gated");

            // Before InitializeAsync the action is refused; the refused g1 stores nothing, so
            // after initializing the same g1 runs and returns 1.
            Assert.Equal(EventCode.ActorHasNotBeenInitialized, (await Assert.ThrowsAsync<BrilatroApplicationException>(() => counter.AddAsync(1, Call("g1")))).ErrorCode);
            await counter.InitializeAsync();
            Assert.Equal(EventCode.ActorHasAlreadyInitialized, (await Assert.ThrowsAsync<BrilatroApplicationException>(() => counter.InitializeAsync())).ErrorCode);
            Assert.Equal(1, await counter.AddAsync(1, Call("g1")));
        }

        [Fact]
        public async Task ManagementCallsFreezeSetReloadAndRemoveTheState()
        {
            var (host, counter) = await InitializedCounterAsync("managed");
            await counter.AddAsync(1, Call("m1"));

            // Reload, dump and GetStateAsync still work while frozen; only the action is refused,
            // and as a plain BrilatroException rather than an application exception.
            await counter.FreezeAsync();
            await counter.ReloadStateAsync();
            await counter.DumpStateAsync();
            Assert.Equal(EventCode.ActorIsFrozen, (await Assert.ThrowsAsync<BrilatroException>(() => counter.AddAsync(1, Call("m2")))).ErrorCode);
            Assert.Equal(1, (int)JObject.Parse(await counter.GetStateAsync())["Count"]);
            await counter.UnfreezeAsync();
            Assert.Equal(2, await counter.AddAsync(1, Call("m2")));

            var state = JObject.Parse(await counter.GetStateAsync());
            state["Count"] = 42;
            await counter.SetStateAsync(state.ToString());
            Assert.Equal(42, (int)JObject.Parse(await counter.GetStateAsync())["Count"]);
            // SetStateAsync writes through to the States table, one row per actor id.
            Assert.Equal(new[] { ("managed", 42) }, host.Query("SELECT ActorId, Count FROM States", r => (r.GetString(0), r.GetInt32(1))));

            // Changes the row behind the actor through a separate context over the same options,
            // so the next step shows ReloadStateAsync rereading the table.
            using (var db = new BrilatroActorDbContext<CounterState>(null, host.DataOptions, NullLoggerFactory.Instance))
            {
                db.States.Single().Count = 7;
                db.SaveChanges();
            }

            await counter.ReloadStateAsync();
            Assert.Equal(7, (int)JObject.Parse(await counter.GetStateAsync())["Count"]);

            // Removing deletes the row and leaves the actor frozen, so later actions are refused.
            await counter.RemoveAsync();
            Assert.Empty(host.Query("SELECT ActorId FROM States", r => r.GetString(0)));
            Assert.Equal(EventCode.ActorIsFrozen, (await Assert.ThrowsAsync<BrilatroException>(() => counter.AddAsync(1, Call("m3")))).ErrorCode);
        }

        [Fact]
        public async Task TimerAndReminderCallbacksAreTrackedAndLoggedWithTheirEventCodes()
        {
            var (host, counter) = await InitializedCounterAsync("callbacks");

            // Both fire once: the timer 1 ms after starting and the reminder ping 1 ms after
            // registration.
            await counter.StartTimerAsync();
            await counter.RemindAsync("ping", 1);

            // The callbacks fire after these calls return, so the check goes through
            // EventuallyAsync; 2001 and 3001 are the success codes from the callback attributes.
            await TestHost.EventuallyAsync(() => host.Logs.Has(2001, "TimerCallback(OnTimerAsync) succeeded") && host.Logs.Has(3001, "ReminderCallback(ReceiveReminderAsync) succeeded"));
            Assert.True(host.Logs.Has(EventCode.ActorTimerCallbackBegan, "OnTimerAsync") && host.Logs.Has(EventCode.ActorReminderCallbackBegan, "ReceiveReminderAsync"));
            // A timer callback is tracked as a request named by the actor path plus the callback's
            // method name.
            Assert.Contains(host.Channel.Items.OfType<RequestTelemetry>(), r => r.Name == "fabric:/NORSAREL/CounterActorService/callbacks/OnTimerAsync" && r.ResponseCode == "200");
        }

        [Fact]
        public async Task AStatelessActorAnswersActions()
        {
            // ScopedProbe is registered as scoped so ProbeAsync can show when the request's scope
            // ends.
            await new TestHost().RegisterAsync<EchoActor>(builder => builder.ConfigureServices(services => services.AddScoped<ScopedProbe>())
                .Build<EchoActor>((service, id, provider) => new EchoActor(service, id, provider)));
            var echo = BrilatroActorHelper.GetActor<IEchoActor>(Guid.NewGuid());

            // With no authenticated user, the user id comes from AnonymousUserId.
            Assert.Equal("hi from anon-1", await echo.EchoAsync("hi", new ServiceCallContext { SequenceNumber = "e1", AnonymousUserId = "anon-1" }));
            // Stateless actors replay too: e1 again returns the first answer although text and
            // user differ.
            Assert.Equal("hi from anon-1", await echo.EchoAsync("other", new ServiceCallContext { SequenceNumber = "e1", AnonymousUserId = "anon-2" }));

            // RequireInitialized gates stateless actors as well, even though EchoActor's
            // InitializeAsync does nothing itself.
            Assert.Equal(EventCode.ActorHasNotBeenInitialized, (await Assert.ThrowsAsync<BrilatroApplicationException>(() => echo.ProbeAsync(Call("e2")))).ErrorCode);
            await echo.InitializeAsync();
            Assert.Equal(EventCode.ActorHasAlreadyInitialized, (await Assert.ThrowsAsync<BrilatroApplicationException>(() => echo.InitializeAsync())).ErrorCode);
            // The probe resolved during the call is already disposed when its result arrives.
            Assert.True((await echo.ProbeAsync(Call("e2"))).Disposed, "the request's scope is disposed when the request ends");
        }

        /// <summary>
        /// Null names fall back to NORSAREL and CounterActorService; given names replace both parts
        /// of the URI.
        /// </summary>
        [Theory]
        [InlineData(null, null, "fabric:/NORSAREL/CounterActorService")]
        [InlineData("Shop", "Counters", "fabric:/Shop/Counters")]
        public void TheServiceUriOfAnActorInterface(string applicationName, string serviceName, string expected)
        {
            Assert.Equal(new Uri(expected), BrilatroActorHelper.GetFabricServiceUri<ICounterActor>(applicationName, serviceName));
        }
    }
}
