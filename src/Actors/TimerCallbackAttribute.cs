/*
 * Wraps a method so that each call is bracketed by actor bookkeeping. On entry, the instance must
 * be an IBrilatroActor; it is told that a timer callback started and it logs that. On exit, it
 * records success or failure and logs the outcome with the matching event code. Every field is
 * NonSerialized, so the nested Serializer carries the codes and flags into the built aspect
 * instead. CreateInstance makes an empty instance, which DeserializeFields then fills.
 */
using PostSharp.Aspects;
using PostSharp.Serialization;
using System;
using System.Linq;

namespace NORSAREL.Foundation.SF.Actors
{
    /// <summary>
    /// Only methods can take this aspect, and at run time the instance must implement
    /// IBrilatroActor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    [Serializer(typeof(TimerCallbackAttribute.Serializer))]
    public sealed class TimerCallbackAttribute : OnMethodBoundaryAspect
    {
        /// <summary>
        /// Logged with a callback that returned normally. It is set by the constructor and restored
        /// by Serializer.
        /// </summary>
        [NonSerialized]
        int callbackEventCode;
        /// <summary>
        /// Logged together with the exception when the wrapped method threw.
        /// </summary>
        [NonSerialized]
        int exceptionEventCode;
        /// <summary>
        /// Neither flag is read by OnEntry or OnExit; both only travel through Serializer.
        /// </summary>
        [NonSerialized]
        bool isInitializing;
        [NonSerialized]
        bool requireInitialized;
        public TimerCallbackAttribute(int callbackEventCode, int exceptionEventCode)
        {
            CallbackEventCode = callbackEventCode;
            ExeptionEventCode = exceptionEventCode;
        }

        /// <summary>
        /// Only Serializer.CreateInstance calls this, passing null, so the fields stay zero and
        /// false until DeserializeFields sets them.
        /// </summary>
        private TimerCallbackAttribute(PortableFormatterConstructorContext context)
        {
        }

        public int CallbackEventCode { get => callbackEventCode; set => callbackEventCode = value; }
        public int ExeptionEventCode { get => exceptionEventCode; set => exceptionEventCode = value; }
        public bool IsInitializing { get => isInitializing; set => isInitializing = value; }
        public bool RequireInitialized { get => requireInitialized; set => requireInitialized = value; }

        public override void OnEntry(MethodExecutionArgs args)
        {
            // The as-cast yields null instead of throwing, so a non-actor instance becomes a
            // BrilatroException with ActorIsNotBrilatroActor.
            IBrilatroActor actor = args.Instance as IBrilatroActor;
            if (actor == null)
            {
                throw new BrilatroException(EventCode.ActorIsNotBrilatroActor,
                    $"{args.Instance.GetType().FullName} can not be appiled to {typeof(IBrilatroActor)}.");
            }
            // The actor is told about the callback before it is logged; OnExit later reports on
            // the same method name.
            actor.StartTimerCallback(args.Method.Name);
            actor.LogTimerCallbackBegan(args.Method.Name);
            base.OnEntry(args);
        }
        public override void OnExit(MethodExecutionArgs args)
        {
            // This is checked again because OnExit throws on its own if the instance is not an
            // IBrilatroActor.
            IBrilatroActor actor = args.Instance as IBrilatroActor;
            if (actor == null)
            {
                throw new BrilatroException(EventCode.ActorIsNotBrilatroActor,
                    $"{args.Instance.GetType().FullName} can not be appiled to {typeof(IBrilatroActor)}.");
            }
            // OnExit runs whether the method returned or threw, and a non-null Exception selects
            // the failure path. Either way, only one of RequestSucceeded or RequestFailed runs.
            if (args.Exception == null)
            {
                actor.RequestSucceeded();
                // The call's arguments go to the log as an object array built with LINQ.
                actor.LogTimerCallbackSucceeded(args.Method.Name, CallbackEventCode, args.Arguments.ToArray());
            }
            else
            {
                actor.RequestFailed();
                actor.LogTimerCallbackFailed(args.Method.Name, ExeptionEventCode, args.Exception, args.Arguments.ToArray());
            }


            base.OnExit(args);
        }
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                TimerCallbackAttribute attribute = (TimerCallbackAttribute)obj;

                // Each value is stored under a string key scoped by the type's full name.
                // DeserializeFields must read the same keys and scope.
                initializationArguments.SetValue("<CallbackEventCode>k__BackingField", attribute.CallbackEventCode, typeof(TimerCallbackAttribute).FullName);
                initializationArguments.SetValue("<ExeptionEventCode>k__BackingField", attribute.ExeptionEventCode, typeof(TimerCallbackAttribute).FullName);
                initializationArguments.SetValue("<IsInitializing>k__BackingField", attribute.IsInitializing, typeof(TimerCallbackAttribute).FullName);
                initializationArguments.SetValue("<RequireInitialized>k__BackingField", attribute.RequireInitialized, typeof(TimerCallbackAttribute).FullName);
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                TimerCallbackAttribute attribute = (TimerCallbackAttribute)obj;

                // Values come back through the public setters, which write the NonSerialized
                // fields directly.
                attribute.CallbackEventCode = initializationArguments.GetValue<int>("<CallbackEventCode>k__BackingField", typeof(TimerCallbackAttribute).FullName);
                attribute.ExeptionEventCode = initializationArguments.GetValue<int>("<ExeptionEventCode>k__BackingField", typeof(TimerCallbackAttribute).FullName);
                attribute.IsInitializing = initializationArguments.GetValue<bool>("<IsInitializing>k__BackingField", typeof(TimerCallbackAttribute).FullName);
                attribute.RequireInitialized = initializationArguments.GetValue<bool>("<RequireInitialized>k__BackingField", typeof(TimerCallbackAttribute).FullName);
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                // The null context reaches the private constructor, which does nothing.
                return new TimerCallbackAttribute(null);
            }
        }
    }
}
