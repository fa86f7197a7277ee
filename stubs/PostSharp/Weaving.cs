// Stand-in for PostSharp's weaver (no registry serves PostSharp, a build-time weaver): instead of
// rewriting methods at build time, AspectInvoker applies a method's OnMethodBoundaryAspects each
// time the Service Fabric stand-in calls it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using PostSharp.Aspects.Serialization;
using PostSharp.Serialization;

namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// The named values a ReferenceTypeSerializer writes and reads back.
    /// </summary>
    public sealed class ArgumentsStore : IArgumentsWriter, IArgumentsReader
    {
        private readonly Dictionary<(string, string), object> _values = new Dictionary<(string, string), object>();

        public void SetValue(string name, object value, string scope = null) => _values[(scope, name)] = value;

        public T GetValue<T>(string name, string scope = null) => _values.TryGetValue((scope, name), out var value) ? (T)value : default;
    }
}

namespace PostSharp.Aspects.Internals
{
    public static class AspectInvoker
    {
        private static readonly ConcurrentDictionary<MethodInfo, OnMethodBoundaryAspect[]> s_aspects = new ConcurrentDictionary<MethodInfo, OnMethodBoundaryAspect[]>();

        /// <summary>
        /// Calls the method as its woven form would run: each aspect's OnEntry; unless an aspect asked
        /// to return (then the body and every OnExit are skipped), the body (a returned Task is
        /// awaited) and each aspect's OnExit, whether the body succeeded or failed; then the body's
        /// exception, if any, goes on to the caller. Gives the return value (a Task's result).
        /// </summary>
        public static async Task<object> InvokeAsync(object instance, MethodInfo method, object[] arguments)
        {
            var aspects = s_aspects.GetOrAdd(method, m => m.GetCustomAttributes<OnMethodBoundaryAspect>(true).Select(Weave).ToArray());
            var args = new MethodExecutionArgs(instance, arguments) { Method = method };
            foreach (var aspect in aspects)
            {
                aspect.OnEntry(args);
            }

            if (args.FlowBehavior == FlowBehavior.Return)
            {
                return args.ReturnValue;
            }

            try
            {
                var returnValue = method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, arguments, null);
                if (returnValue is Task task)
                {
                    await task;
                    returnValue = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty(nameof(Task<object>.Result)).GetValue(task) : null;
                }

                args.ReturnValue = returnValue;
            }
            catch (Exception exception)
            {
                args.Exception = exception;
            }

            foreach (var aspect in aspects.Reverse())
            {
                aspect.OnExit(args);
            }

            if (args.Exception != null)
            {
                ExceptionDispatchInfo.Capture(args.Exception).Throw();
            }

            return args.ReturnValue;
        }

        /// <summary>
        /// The aspect instance the woven method gets: made once per method, through the aspect
        /// type's [Serializer] where it names one; otherwise as constructed.
        /// </summary>
        private static OnMethodBoundaryAspect Weave(OnMethodBoundaryAspect aspect)
        {
            var serializerType = aspect.GetType().GetCustomAttribute<SerializerAttribute>()?.SerializerType;
            if (serializerType == null)
            {
                return aspect;
            }

            var serializer = (ReferenceTypeSerializer)Activator.CreateInstance(serializerType);
            var constructorArguments = new ArgumentsStore();
            var initializationArguments = new ArgumentsStore();
            serializer.SerializeObject(aspect, constructorArguments, initializationArguments);
            var woven = serializer.CreateInstance(aspect.GetType(), constructorArguments);
            serializer.DeserializeFields(woven, initializationArguments);
            return (OnMethodBoundaryAspect)woven;
        }
    }
}
