using NORSAREL.Foundation.Sys;
using Microsoft.Extensions.Configuration;
using System;
using System.Fabric;
using System.Globalization;
using System.Linq;

namespace NORSAREL.Foundation.SF
{
	/// <summary>
	/// Describes the running environment and the Service Fabric instance this code package is
	/// hosted in.
	/// </summary>
	public class HostingEnvironment : IHostingEnvironment
	{
		/// <summary>
		/// Leaves every property null, so the Is* checks throw until Environment is set.
		/// </summary>
		public HostingEnvironment()
		{
		}


		public HostingEnvironment(IConfiguration configuration, ServiceContext serviceContext)
		{
			// Tries three casings of the key in turn; the first non-null value wins.
			Environment = configuration["ENVIRONMENT"] ?? configuration["Environment"] ?? configuration["environment"];
			// Fails construction when no environment is configured, so the Is* checks can rely on
			// Environment being set.
			if (Environment.IsNullOrEmpty()) throw new BrilatroApplicationException(EventCode.CanNotGetEnvironmentConfiguration, "Can not get environment configuration from IConfiguration while initilizing the HostingEnvironment");
			ApplicationName = serviceContext.ServiceName.ToString();

			ApplicationVersion = serviceContext.CodePackageActivationContext.CodePackageVersion;
			PartitionId = serviceContext.PartitionId.ToString();
			// Formatted with the invariant culture so the id text does not depend on the node's
			// locale.
			ReplicaOrInstanceId = serviceContext.ReplicaOrInstanceId.ToString(CultureInfo.InvariantCulture);
			NodeName = $"{serviceContext.NodeContext.NodeName}({serviceContext.NodeContext.IPAddressOrFQDN})";
			this.LogRootPath = serviceContext.CodePackageActivationContext.LogDirectory;
			this.WorkRootPath = serviceContext.CodePackageActivationContext.WorkDirectory;
		}

		/// <summary>
		/// Indicates the environment in which the application is running.
		/// </summary>
		public string Environment { get; set; }

		/// <summary>
		/// The name of the running service.
		/// </summary>
		public string ApplicationName { get; set; }

		/// <summary>
		/// The version of the running application instance. 
		/// </summary>
		public string ApplicationVersion { get; set; }

		/// <summary>
		/// The unique ID of the partition to which this service instance belongs.
		/// </summary>
		public string PartitionId { get; set; }

		/// <summary>
		/// The replica or instance ID for this service instance.
		/// </summary>
		public string ReplicaOrInstanceId { get; set; }

		/// <summary>
		/// The name of the node on which this service instance is running.
		/// </summary>
		public string NodeName { get; set; }

		/// <summary>
		/// The path to which the hosting infrastructure directs this host process to write log files.
		/// </summary>
		public string LogRootPath { get; set; }



		/// <summary>
		/// The path to which the hosting infrastructure directs this host process to write working data files.
		/// </summary>
		public string WorkRootPath { get; set; }

		/// <summary>
		/// Short alias of IsDevelopment.
		/// </summary>
		public bool IsDev() => IsDevelopment();

		/// <summary>
		/// Both Local and Development count as development; all comparisons ignore case.
		/// </summary>
		public bool IsDevelopment()
		{
			return Environment.Equals(NORSAREL.Foundation.Model.Environment.Local, StringComparison.InvariantCultureIgnoreCase) ||
				Environment.Equals(NORSAREL.Foundation.Model.Environment.Development, StringComparison.InvariantCultureIgnoreCase);
		}

		public bool IsTest()
		{
			return Environment.Equals(NORSAREL.Foundation.Model.Environment.Test, StringComparison.InvariantCultureIgnoreCase);
		}

		public bool IsStaging()
		{
			return Environment.Equals(NORSAREL.Foundation.Model.Environment.Staging, StringComparison.InvariantCultureIgnoreCase);
		}

		public bool IsProduction()
		{
			return Environment.Equals(NORSAREL.Foundation.Model.Environment.Production, StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
