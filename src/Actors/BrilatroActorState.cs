/*
 * Base record for an actor's state: its key, creation and update times, and a case-insensitive
 * string dictionary that is persisted as a single JSON text in the Data column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using NORSAREL.Foundation.Sys;
using NORSAREL.Foundation.Utilities;
using Microsoft.ServiceFabric.Actors;
using Newtonsoft.Json;

namespace NORSAREL.Foundation.SF.Actors
{
    public abstract class BrilatroActorState
    {
        protected BrilatroActorState() { }

        protected BrilatroActorState(ActorId actorId)
        {
            this.ActorId = actorId.ToString();
        }

        public string this[string key]
        {
            get
            {
                // A missing key reads as null instead of throwing; keys match without regard to
                // case, so "Name" and "name" read the same entry.
                if (!this.Data.ContainsKey(key))
                {
                    return null;
                }
                return this.Data[key];
            }
            set
            {
                // Assigning null deletes the key rather than storing a null value.
                if (value == null)
                {
                    this.Data.Remove(key);
                    return;
                }
                this.Data[key] = value;
            }
        }

        [Key]
        public string ActorId { get; set; }
        public DateTimeOffset CreateTime { get; set; }
        public DateTimeOffset UpdateTime { get; set; }

        [NotMapped, JsonIgnore]
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a copied list, so adding or removing entries afterwards does not change a list
        /// already taken.
        /// </summary>
        [NotMapped, JsonIgnore]
        public IList<string> DataKeys => this.Data.Keys.ToList();

        /// <summary>
        /// This item is used for storage serialization and description.
        /// </summary>
        [Column("Data"), EditorBrowsable(EditorBrowsableState.Never)]
        public string DataPayload {
            get
            {
                return Data.ToJson(JsonSettings.DataJsonSettings);
            }
            set {
                // The parsed dictionary is copied into a case-insensitive one; payload keys that
                // differ only in case make the copy throw.
                Data = new Dictionary<string, string>(value.FromJson<Dictionary<string, string>>(JsonSettings.DataJsonSettings), StringComparer.OrdinalIgnoreCase);
            } 
        }
    }
}
