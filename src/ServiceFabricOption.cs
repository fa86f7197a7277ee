/*
 * Options class exposing the cluster root URI; because it returns itself as its own IOptions
 * Value, it can be passed where IOptions is expected.
 */
using Microsoft.Extensions.Options;

namespace NORSAREL.Foundation.SF
{
	public class ServiceFabricOption : IOptions<ServiceFabricOption>
	{
		public string ClusterRootUri { get; set; }

		ServiceFabricOption IOptions<ServiceFabricOption>.Value
		{
			get { return this; }
		}
	}
}
