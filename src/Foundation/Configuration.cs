using System.Linq;
using Microsoft.Extensions.Configuration;

namespace NORSAREL.Foundation.Configuration
{
    public static class ConfigurationBuilderExtensions
    {
        /// <summary>
        /// Adds the shared configuration files: the JSON files of the folder Configurations under the
        /// builder's base path, then those of Configurations/{environment}, each folder in name order;
        /// later files win, and missing folders are skipped.
        /// </summary>
        public static IConfigurationBuilder AddConfigurations(this IConfigurationBuilder builder, string environment)
        {
            var fileProvider = builder.GetFileProvider();
            foreach (var folder in new[] { "Configurations", $"Configurations/{environment}" })
            {
                foreach (var file in fileProvider.GetDirectoryContents(folder).Where(f => !f.IsDirectory && f.Name.EndsWith(".json")).OrderBy(f => f.Name, System.StringComparer.Ordinal))
                {
                    builder.AddJsonFile($"{folder}/{file.Name}", optional: true, reloadOnChange: true);
                }
            }

            return builder;
        }
    }
}
