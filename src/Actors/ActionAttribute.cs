/*
 * PostSharp method-boundary aspect for actor action methods. Each call counts as a request on an
 * IBrilatroActor, is logged with the configured event codes, and is deduplicated by the sequence
 * number in its ServiceCallContext. OnEntry checks the actor's stored results for that sequence
 * number and, on a hit, returns the stored value without running the body. Otherwise the body runs
 * and OnExit stores its return value under the same number, so a later call with that number is
 * replayed. The trailing attribute classes are plain markers with no behavior of their own.
 */
using NORSAREL.Foundation.Model;

using PostSharp.Aspects;
using PostSharp.Aspects.Serialization;
using PostSharp.Serialization;

using System;
using System.Linq;

using PostSharp.Aspects.Internals;

namespace NORSAREL.Foundation.SF.Actors
{
	[PSerializable]
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ActionAttribute : OnMethodBoundaryAspect
	{
		/// <summary>
		/// actionEventCode is logged on success, including replays; exceptionEventCode is logged on
		/// failure along with the exception.
		/// </summary>
		public ActionAttribute(int actionEventCode, int exceptionEventCode)
		{
			ActionEventCode = actionEventCode;
			ExeptionEventCode = exceptionEventCode;
		}
			
#region Properties
		public int ActionEventCode { get; set; }

		public int ExeptionEventCode { get; set; }

		public bool IsInitializing { get; set; } = false;

		public bool RequireInitialized { get; set; } = false;

#endregion Properties

#region Aspet Methods
		public override void OnEntry(MethodExecutionArgs args)
		{
			// Only IBrilatroActor instances can be wrapped; anything else throws on entry and on
			// exit.
			if (!(args.Instance is IBrilatroActor brilatroActor))
			{
				throw new BrilatroException(EventCode.ActorIsNotBrilatroActor, $"{args.Instance.GetType().FullName} can not be appiled to {typeof(IBrilatroActor)}.");
			}
			// LastOrDefault gives null for a method with no parameters, and 'as' gives null when
			// the last argument is not a context, so both cases reach the throw below.
			var context = args.Arguments.LastOrDefault() as ServiceCallContext;
			if (context == null) throw new BrilatroException(EventCode.NoServiceCallContextArg, $"The last argument of {brilatroActor.GetType().FullName} action must be an instance of {typeof(ServiceCallContext)}.");

			// For example, a retried call with sequence number 7 after an earlier success gets the
			// value stored for 7 back.
			if (brilatroActor.TryGetProcessedReturnValue(context.SequenceNumber, out var returnValue))
			{
				args.ReturnValue = returnValue;
				args.FlowBehavior = FlowBehavior.Return;
			}

			// StartRequest runs on the replay path too, so each path pairs it with exactly one
			// RequestSucceeded or RequestFailed.
			brilatroActor.StartRequest(context);
			brilatroActor.LogActionBegan(args.Method.Name, context.SequenceNumber);
			// A replayed call skips the body and OnExit, so its request is completed here.
			if (args.FlowBehavior == FlowBehavior.Return)
			{
				brilatroActor.RequestSucceeded();
				brilatroActor.LogActionSucceeded(args.Method.Name, context.SequenceNumber, this.ActionEventCode, args.Arguments.ToArray());
			}

			base.OnEntry(args);
		}

		public override void OnExit(MethodExecutionArgs args)
		{
			if (!(args.Instance is IBrilatroActor brilatroActor))
			{
				throw new BrilatroException(EventCode.ActorIsNotBrilatroActor, $"{args.Instance.GetType().FullName} can not be appiled to {typeof(IBrilatroActor)}.");
			}
			var context = args.Arguments.LastOrDefault() as ServiceCallContext;

			if (context == null) throw new BrilatroException(EventCode.NoServiceCallContextArg, $"The last argument of {brilatroActor.GetType().FullName} method must be an instance of {typeof(ServiceCallContext)}.");

			if (args.Exception == null)
			{
				// The value is stored before the request is marked succeeded; this is what
				// OnEntry's lookup later finds.
				brilatroActor.TrySetProcessedReturnValue(context.SequenceNumber, args.ReturnValue);
				brilatroActor.RequestSucceeded();
				brilatroActor.LogActionSucceeded(args.Method.Name, context.SequenceNumber, this.ActionEventCode, args.Arguments.ToArray());
			}
			else
			{
				// Nothing is stored on failure, so a retry with the same sequence number runs the
				// body again.
				brilatroActor.RequestFailed();
				brilatroActor.LogActionFailed(args.Method.Name, context.SequenceNumber, this.ExeptionEventCode, args.Exception, args.Arguments.ToArray());
			}

			base.OnExit(args);
		}
#endregion Aspect Methods
	}
}

namespace NORSAREL.Foundation.SF.Actors
{
	/// <summary>
	/// Marker attribute with no members; IsInitializingAttribute below is a shorter name for it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class BrilatroActorActionIsInitializingAttribute : Attribute { }

	/// <summary>
	/// Shortly named form of BrilatroActorActionIsInitializingAttribute. 
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class IsInitializingAttribute : BrilatroActorActionIsInitializingAttribute
	{
	}

	/// <summary>
	/// Marker attribute with no members; RequireInitializedAttribute below is a shorter name for
	/// it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class BrilatroActorActionRequireInitializedAttribute : Attribute { }

	/// <summary>
	/// Shortly named form of BrilatroActorActionRequireInitializedAttribute. 
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class RequireInitializedAttribute : BrilatroActorActionRequireInitializedAttribute
	{
	}
}
