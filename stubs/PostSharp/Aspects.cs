// Stand-in for PostSharp's aspect types (no registry serves PostSharp, a build-time weaver): the
// aspect base class and what it is handed. AspectInvoker applies the aspects at call time.
using System;
using System.Reflection;

namespace PostSharp.Aspects
{
    public enum FlowBehavior
    {
        Default,
        Return,
    }

    public sealed class MethodExecutionArgs
    {
        public MethodExecutionArgs(object instance, object[] arguments)
        {
            Instance = instance;
            Arguments = arguments;
        }

        public object Instance { get; }
        public object[] Arguments { get; }
        public MethodBase Method { get; set; }
        public object ReturnValue { get; set; }
        public Exception Exception { get; set; }
        public FlowBehavior FlowBehavior { get; set; }
    }

    /// <summary>
    /// OnEntry runs before the method's body, OnExit after it, whether it succeeded or failed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public abstract class OnMethodBoundaryAspect : Attribute
    {
        public virtual void OnEntry(MethodExecutionArgs args)
        {
        }

        public virtual void OnExit(MethodExecutionArgs args)
        {
        }
    }
}

namespace PostSharp.Serialization
{
    /// <summary>
    /// The aspect is handed to the woven method as it was constructed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PSerializableAttribute : Attribute
    {
    }

    /// <summary>
    /// The aspect is handed to the woven method through this serializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SerializerAttribute : Attribute
    {
        public SerializerAttribute(Type serializerType) => SerializerType = serializerType;

        public Type SerializerType { get; }
    }

    public sealed class PortableFormatterConstructorContext
    {
    }

    public interface IArgumentsWriter
    {
        void SetValue(string name, object value, string scope = null);
    }

    public interface IArgumentsReader
    {
        T GetValue<T>(string name, string scope = null);
    }

    public abstract class ReferenceTypeSerializer
    {
        public abstract object CreateInstance(Type type, IArgumentsReader constructorArguments);

        public abstract void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments);

        public abstract void DeserializeFields(object obj, IArgumentsReader initializationArguments);
    }
}
