/*
 * Remote operations for managing an actor's state as a string: freezing, removing, reading,
 * writing, saving, reloading and dumping it.
 */
using System.Threading.Tasks;
using Microsoft.ServiceFabric.Actors;

namespace NORSAREL.Foundation.SF.Actors
{
    public interface IBrilatroStatefulActor : IActor
    {
        Task FreezeAsync();

        Task UnfreezeAsync();

        Task RemoveAsync();

        Task<string> GetStateAsync();

        Task SaveStateAsync();

        Task SetStateAsync(string state);

        Task ReloadStateAsync();

        Task DumpStateAsync();
    }
}
