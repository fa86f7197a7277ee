/*
 * Reminder record stored through the actor database context and exposed to the actor runtime as an
 * IActorReminder.
 */
using NORSAREL.Foundation.Sys;
using NORSAREL.Foundation.Utilities;
using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Client;
using Microsoft.ServiceFabric.Actors.Runtime;
using Newtonsoft.Json;
using System;
using System.ComponentModel.DataAnnotations;

namespace NORSAREL.Foundation.SF.Actors
{
    public class BrilatroActorReminder : IActorReminder
    {
        /// <summary>
        /// State is computed on each read as the UTF-8 bytes of Data and is left out of JSON
        /// serialization.
        /// </summary>
        [JsonIgnore]
        public byte[] State
        {
            get
            {
                return this.Data.GetBytesOfUTF8();

            }
        }

        /// <summary>
        /// ReminderStorageKey is the primary key; ActorId and Name must be present.
        /// </summary>
        [Key]
        public string ReminderStorageKey { get; set; }
        [Required]
        public string ActorId { get; set; }
        public DateTimeOffset CreateTime { get; set; }
        public bool HasCompleted { get; set; }
        public DateTimeOffset? LastCompletedTime { get; set; }
        public string Data { get; set; }
        [Required]
        public string Name { get; set; }
        public TimeSpan DueTime { get; set; }
        public TimeSpan Period { get; set; }
    }
}
