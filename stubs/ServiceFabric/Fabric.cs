// Stand-in for Service Fabric's System.Fabric service context types (no registry serves Service
// Fabric): the context that a cluster hands a code package, laid out on this machine by ActorRuntime.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Fabric
{
    public class NodeContext
    {
        public NodeContext(string nodeName, string ipAddressOrFQDN)
        {
            NodeName = nodeName;
            IPAddressOrFQDN = ipAddressOrFQDN;
        }

        public string NodeName { get; }
        public string IPAddressOrFQDN { get; }
    }

    public abstract class ServiceContext
    {
        protected ServiceContext(NodeContext nodeContext, ICodePackageActivationContext codePackageActivationContext, Uri serviceName, Guid partitionId, long replicaOrInstanceId)
        {
            NodeContext = nodeContext;
            CodePackageActivationContext = codePackageActivationContext;
            ServiceName = serviceName;
            PartitionId = partitionId;
            ReplicaOrInstanceId = replicaOrInstanceId;
        }

        public NodeContext NodeContext { get; }
        public ICodePackageActivationContext CodePackageActivationContext { get; }
        public Uri ServiceName { get; }
        public Guid PartitionId { get; }
        public long ReplicaOrInstanceId { get; }
    }

    public sealed class StatefulServiceContext : ServiceContext
    {
        public StatefulServiceContext(NodeContext nodeContext, ICodePackageActivationContext codePackageActivationContext, Uri serviceName, Guid partitionId, long replicaId)
            : base(nodeContext, codePackageActivationContext, serviceName, partitionId, replicaId)
        {
        }
    }

    public interface ICodePackageActivationContext
    {
        string ContextId { get; }
        string CodePackageName { get; }
        string CodePackageVersion { get; }
        string WorkDirectory { get; }
        string LogDirectory { get; }
        ConfigurationPackage GetConfigurationPackageObject(string packageName);
    }

    /// <summary>
    /// An application folder holding work/, log/, {package}.Code.1.0.0 and {package}.{Config}.1.0.0.
    /// </summary>
    internal sealed class CodePackageActivationContext : ICodePackageActivationContext
    {
        private readonly string _applicationFolder;
        private readonly string _servicePackageName;

        public CodePackageActivationContext(string applicationFolder, string servicePackageName)
        {
            _applicationFolder = applicationFolder;
            _servicePackageName = servicePackageName;
            // The work and log folders are created on disk here. In Service Fabric, the cluster
            // lays them out and the context only reports them.
            WorkDirectory = Directory.CreateDirectory(Path.Combine(applicationFolder, "work")).FullName;
            LogDirectory = Directory.CreateDirectory(Path.Combine(applicationFolder, "log")).FullName;
            Directory.CreateDirectory(Path.Combine(applicationFolder, $"{servicePackageName}.{CodePackageName}.{CodePackageVersion}"));
            ContextId = $"{Environment.MachineName}:{servicePackageName}@{Guid.NewGuid():N}";
        }

        public string ContextId { get; }
        /// <summary>
        /// Fixed values in this stub. In Service Fabric, the code package name and version come
        /// from the service manifest.
        /// </summary>
        public string CodePackageName => "Code";
        public string CodePackageVersion => "1.0.0";
        public string WorkDirectory { get; }
        public string LogDirectory { get; }

        public ConfigurationPackage GetConfigurationPackageObject(string packageName)
        {
            // A package with no Settings.xml gives an empty package here, and the folder version
            // is always 1.0.0. Service Fabric instead throws for a package name that the manifest
            // does not define.
            var file = Path.Combine(_applicationFolder, $"{_servicePackageName}.{packageName}.1.0.0", "Settings.xml");
            var sections = File.Exists(file)
                ? XDocument.Load(file).Root.Elements().Where(e => e.Name.LocalName == "Section").Select(section => new ConfigurationSection(
                    (string)section.Attribute("Name"),
                    section.Elements().Where(e => e.Name.LocalName == "Parameter")
                        .Select(p => new ConfigurationProperty((string)p.Attribute("Name"), (string)p.Attribute("Value"))).ToList())).ToList()
                : new List<ConfigurationSection>();
            return new ConfigurationPackage(new ConfigurationSettings(sections));
        }
    }

    public sealed class ConfigurationPackage
    {
        internal ConfigurationPackage(ConfigurationSettings settings) => Settings = settings;

        public ConfigurationSettings Settings { get; }
    }

    public sealed class ConfigurationSettings
    {
        internal ConfigurationSettings(IReadOnlyList<ConfigurationSection> sections) => Sections = sections;

        public IReadOnlyList<ConfigurationSection> Sections { get; }
    }

    public sealed class ConfigurationSection
    {
        internal ConfigurationSection(string name, IReadOnlyList<ConfigurationProperty> parameters)
        {
            Name = name;
            Parameters = parameters;
        }

        public string Name { get; }
        public IReadOnlyList<ConfigurationProperty> Parameters { get; }
    }

    public sealed class ConfigurationProperty
    {
        internal ConfigurationProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
