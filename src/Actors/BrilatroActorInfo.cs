/*
 * Abstract carrier for an actor's id, creation and update times and a string dictionary of extra
 * data, with no behavior.
 */
using System;
using System.Collections.Generic;

namespace NORSAREL.Foundation.SF.Actors
{
    /// <summary>
    /// Represents the basic actor information.
    /// </summary>
    public abstract class BrilatroActorInfo
    {
        public string ActorId { get; set; }
        public DateTimeOffset CreateTime { get; set; }
        public DateTimeOffset UpdateTime { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }
}
