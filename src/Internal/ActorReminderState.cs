/*
 * Adapts a BrilatroActorReminder to Service Fabric's IActorReminderState. Name, due time, period
 * and state pass through unchanged. The time left until the next firing is computed once at
 * construction and is not recomputed on later reads.
 */
using System;

using Microsoft.ServiceFabric.Actors;
using Microsoft.ServiceFabric.Actors.Runtime;

namespace NORSAREL.Foundation.SF.Internal
{
	internal sealed class ActorReminderState :
		IActorReminderState
	{
		private readonly Actors.BrilatroActorReminder _reminder;

		private readonly TimeSpan _nextDueTime;

		public ActorReminderState(Actors.BrilatroActorReminder reminder)
		{
			_reminder = reminder;

			// Reminders not yet completed count DueTime from their creation time; completed
			// reminders count Period from their last completion.
			if (!reminder.HasCompleted || !reminder.LastCompletedTime.HasValue)
			{
				_nextDueTime = ComputeRemainingTime(reminder.CreateTime, reminder.DueTime);
			}
			else
			{
				_nextDueTime = ComputeRemainingTime(reminder.LastCompletedTime.Value, reminder.Period);
			}
		}

		TimeSpan Microsoft.ServiceFabric.Actors.Runtime.IActorReminderState.RemainingDueTime
		{
			get { return _nextDueTime; }
		}

		string Microsoft.ServiceFabric.Actors.Runtime.IActorReminder.Name
		{
			get { return _reminder.Name; }
		}

		TimeSpan Microsoft.ServiceFabric.Actors.Runtime.IActorReminder.DueTime
		{
			get { return _reminder.DueTime; }
		}

		TimeSpan Microsoft.ServiceFabric.Actors.Runtime.IActorReminder.Period
		{
			get { return _reminder.Period; }
		}

		byte[] Microsoft.ServiceFabric.Actors.Runtime.IActorReminder.State
		{
			get { return _reminder.State; }
		}

		#region class Helper Methods

		/// <summary>
		/// Negative durations are returned unchanged. Otherwise the result is the duration minus
		/// the elapsed time, floored at zero. For a 10-minute duration, a start 4 minutes ago gives
		/// 6 minutes, 12 minutes ago gives zero, and a start in the future counts as no time
		/// elapsed, giving the full 10.
		/// </summary>
		private static TimeSpan ComputeRemainingTime(DateTimeOffset createdOrLastCompletedTime, TimeSpan dueTimeOrPeriod)
		{
			if (dueTimeOrPeriod < TimeSpan.Zero)
			{
				return dueTimeOrPeriod;
			}

			TimeSpan computedPassedTime = TimeSpan.Zero;
			DateTimeOffset currentTime = DateTimeOffset.UtcNow;

			if (currentTime > createdOrLastCompletedTime.ToUniversalTime())
			{
				computedPassedTime = currentTime - createdOrLastCompletedTime.ToUniversalTime();
			}

			TimeSpan computedRemainingTime = TimeSpan.Zero;

			if (dueTimeOrPeriod > computedPassedTime)
			{
				computedRemainingTime = dueTimeOrPeriod - computedPassedTime;
			}

			return computedRemainingTime;
		}

		#endregion class Helper Methods
	}
}
