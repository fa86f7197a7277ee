/*
 * Read-only view of where the code runs: environment name, application name and version,
 * partition, replica or instance, node, log and work root paths, plus environment checks.
 */
namespace NORSAREL.Foundation.SF
{
    /// <summary>
    /// 当前请求的宿主环境
    /// </summary>
    public interface IHostingEnvironment
    {
        string Environment { get; }
        string ApplicationName { get; }
        string ApplicationVersion { get; }
        string PartitionId { get; }
        string ReplicaOrInstanceId { get; }
        string NodeName { get; }
        string LogRootPath { get; }
        string WorkRootPath { get; }

        bool IsDevelopment();

        bool IsDev();

        bool IsTest();

        bool IsProduction();
    }
}
