/*
 * Class-level attribute naming the database table, and optionally the schema, for an actor class's
 * state; derived classes don't inherit it.
 */
using System;
namespace NORSAREL.Foundation.SF.Actors
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class BrilatroActorStateDatabaseAttribute : Attribute
	{
		public BrilatroActorStateDatabaseAttribute(string table)
		{
			Table = table;
		}
		public BrilatroActorStateDatabaseAttribute(string table, string schema)
		{
			Table = table;
			Schema = schema;
		}

		public string Table { get; set; }
		public string Schema { get; set; }
	}
}
