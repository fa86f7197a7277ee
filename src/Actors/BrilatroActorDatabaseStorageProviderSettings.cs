/*
 * Holds the table names and schemas that the actor database contexts use to map states and
 * reminders.
 */
namespace NORSAREL.Foundation.SF.Actors
{
    public class BrilatroActorDatabaseStorageProviderSettings
    {
        public string ActorStateDatabaseTableName { get; set; }
        public string ActorStateDatabaseTableSchema { get; set; }
        public string ActorReminderDatabaseTableName { get; set; }
        public string ActorReminderDatabaseTableSchema { get; set; }
    }
}
