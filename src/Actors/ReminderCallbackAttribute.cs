/*
 * PostSharp method-boundary aspect for reminder callback methods on IBrilatroActor instances.
 * OnEntry starts a reminder callback on the actor and logs its start. OnExit marks it succeeded or
 * failed and logs it with the callback or exception event code. Unlike the action aspect, it needs
 * no ServiceCallContext argument and sets no return value or flow behavior.
 */
using System;
using System.Linq;

using NORSAREL.Foundation.Model;

using PostSharp.Aspects;
using PostSharp.Aspects.Serialization;
using PostSharp.Serialization;

using PostSharp.Aspects.Internals;

namespace NORSAREL.Foundation.SF.Actors
{
    [PSerializable]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ReminderCallbackAttribute : OnMethodBoundaryAspect
    {
        /// <summary>
        /// callbackEventCode goes into the success log; exceptionEventCode goes into the failure
        /// log together with the exception.
        /// </summary>
        public ReminderCallbackAttribute(int callbackEventCode, int exceptionEventCode)
        {
            CallbackEventCode = callbackEventCode;
            ExeptionEventCode = exceptionEventCode;
        }

        #region Properties
        public int CallbackEventCode { get; set; }

        public int ExeptionEventCode { get; set; }

        public bool IsInitializing { get; set; } = false;

        public bool RequireInitialized { get; set; } = false;

        #endregion Properties

        #region Aspet Methods
        public override void OnEntry(MethodExecutionArgs args)
        {
            if (!(args.Instance is IBrilatroActor brilatroActor))
            {
                throw new BrilatroException(EventCode.ActorIsNotBrilatroActor, $"{args.Instance.GetType().FullName} can not be appiled to {typeof(IBrilatroActor)}.");
            }

            // The callback is identified only by method name, because this aspect reads no call
            // context or sequence number.
            brilatroActor.StartReminderCallback(args.Method.Name);
            brilatroActor.LogReminderCallbackBegan(args.Method.Name);

            base.OnEntry(args);
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            if (!(args.Instance is IBrilatroActor brilatroActor))
            {
                throw new BrilatroException(EventCode.ActorIsNotBrilatroActor, $"{args.Instance.GetType().FullName} can not be appiled to {typeof(IBrilatroActor)}.");
            }
            // Both branches end with base.OnExit, and they finish through the same
            // RequestSucceeded and RequestFailed calls the action aspect uses.
            if (args.Exception == null)
            {
                brilatroActor.RequestSucceeded();
                brilatroActor.LogReminderCallbackSucceeded(args.Method.Name, this.CallbackEventCode, args.Arguments.ToArray());

                base.OnExit(args);
            }
            else
            {
                brilatroActor.RequestFailed();
                brilatroActor.LogReminderCallbackFailed(args.Method.Name, this.ExeptionEventCode, args.Exception, args.Arguments.ToArray());

                base.OnExit(args);
            }
        }

        #endregion Aspect Methods
    }
}
