/*
 * Registers the counter actor type with the Service Fabric runtime and gets a proxy for the actor
 * id given on the command line. It initializes the actor or reports that stored state exists, then
 * calls AddAsync twice. Finally it waits for the reminder that AddAsync registers and prints the
 * actor's state. The exit code is 0 on success and 1 when a BrilatroException stops the run.
 */
using System;
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors.Runtime;
using NORSAREL.Foundation;
using NORSAREL.Foundation.SF;
using NORSAREL.Foundation.SF.Actors;
using NORSAREL.Foundation.SF.Actors.Helper;

namespace Example
{
    /// <summary>
    /// Registers the counter actor service, then calls one counter: dotnet run -- [actor id] [amount] [user].
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps Main's continuation from running inline inside the
        /// actor's reminder callback when the result is set.
        /// </summary>
        internal static readonly TaskCompletionSource<string> ReminderFired = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        public static async Task<int> Main(string[] args)
        {
            var actorId = args.Length > 0 ? args[0] : "counter-1";
            // A non-numeric amount makes int.Parse throw FormatException. That exception is not a
            // BrilatroException, so it leaves Main uncaught.
            var amount = args.Length > 1 ? int.Parse(args[1]) : 1;
            // Both AddAsync calls get this same object, so they share one sequence number and one
            // user.
            var call = new ServiceCallContext { SequenceNumber = Guid.NewGuid().ToString("N"), AuthenticatedUserId = args.Length > 2 ? args[2] : "example-user", ClientType = "example" };
            try
            {
                await ActorRuntime.RegisterActorAsync<CounterActor>((context, actorType) => new ActorServiceBuilder(context, actorType)
                    .UseStartup<Startup>()
                    .Build<CounterActor, CounterState>((service, id, provider) => new CounterActor(service, id, provider)));

                // Every state read and change goes through this proxy to the actor registered
                // above.
                var counter = BrilatroActorHelper.GetActor<ICounterActor>(actorId);
                try
                {
                    await counter.InitializeAsync();
                    Console.WriteLine($"{actorId}: initialized");
                }
                catch (BrilatroApplicationException exception) when (exception.ErrorCode == EventCode.ActorHasAlreadyInitialized)
                {
                    Console.WriteLine($"{actorId}: state found in the database ({exception.ErrorCode})");
                }

                Console.WriteLine($"AddAsync({amount}) #{call.SequenceNumber}: {await counter.AddAsync(amount, call)}");
                // This second call repeats the same sequence number, so whatever the actor does
                // with repeated numbers shows in the printed count.
                Console.WriteLine($"AddAsync({amount}) #{call.SequenceNumber} again: {await counter.AddAsync(amount, call)}");
                // WaitAsync throws TimeoutException after 10 seconds. The catch below does not
                // handle it.
                Console.WriteLine($"Reminder fired: {await ReminderFired.Task.WaitAsync(TimeSpan.FromSeconds(10))}");
                Console.WriteLine($"State: {await counter.GetStateAsync()}");
                return 0;
            }
            catch (BrilatroException exception)
            {
                Console.WriteLine($"Stopped with {exception.ErrorCode}: {exception.Message}");
                return 1;
            }
        }
    }
}
