using Microsoft.ServiceFabric.Actors;

namespace NORSAREL.Foundation.SF.Actors
{
    /// <summary>
    /// Marks an actor that keeps no state record; each of its interface calls counts as activity.
    /// </summary>
    public interface IBrilatroStatelessActor : IActor
    {
    }
}
