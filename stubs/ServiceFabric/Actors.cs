// Stand-in for Service Fabric's Microsoft.ServiceFabric.Actors and Microsoft.ServiceFabric.Data
// types (no registry serves Service Fabric): actor ids and the small value types the runtime hands on.
using System;

namespace Microsoft.ServiceFabric.Actors
{
    /// <summary>
    /// Marks an actor interface.
    /// </summary>
    public interface IActor
    {
    }

    /// <summary>
    /// A string, Guid or long id; ids of different kinds never equal each other.
    /// </summary>
    public sealed class ActorId : IEquatable<ActorId>
    {
        private readonly object _id;

        public ActorId(string id) => _id = id ?? throw new ArgumentNullException(nameof(id));
        public ActorId(Guid id) => _id = id;
        public ActorId(long id) => _id = id;

        public bool Equals(ActorId other) => other != null && _id.Equals(other._id);
        public override bool Equals(object obj) => Equals(obj as ActorId);
        public override int GetHashCode() => _id.GetHashCode();
        public override string ToString() => _id.ToString();
    }

    public class ReminderNotFoundException : Exception
    {
        public ReminderNotFoundException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.ServiceFabric.Data
{
    public readonly struct ConditionalValue<TValue>
    {
        public ConditionalValue(bool hasValue, TValue value)
        {
            HasValue = hasValue;
            Value = value;
        }

        public bool HasValue { get; }
        public TValue Value { get; }
    }
}
