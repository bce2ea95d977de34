/*
 * Builds configuration roots from appsettings files, environment variables and, optionally, user
 * secrets. Each root is cached per combination of path, environment and secrets flag, so repeated
 * calls share one instance.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using Microsoft.Extensions.Configuration;

namespace Jalrinix.PlanScheduling.Configuration
{
    /// <summary>
    /// The static class for AppConfigurations
    /// </summary>
    public static class AppConfigurations
    {
        private static readonly ConcurrentDictionary<string, IConfigurationRoot> ConfigurationCache;

        static AppConfigurations()
        {
            ConfigurationCache = new ConcurrentDictionary<string, IConfigurationRoot>();
        }

        public static IConfigurationRoot Get(string path, string environmentName = null, bool addUserSecrets = false)
        {
            // The key joins all three arguments, so a content root path, "Production" and false
            // give "path#Production#False". A null environment leaves an empty segment.
            var cacheKey = path + "#" + environmentName + "#" + addUserSecrets;
            // GetOrAdd on the concurrent dictionary builds a root only when the key is missing.
            return ConfigurationCache.GetOrAdd(
                cacheKey,
                _ => BuildConfiguration(path, environmentName, addUserSecrets)
            );
        }

        private static IConfigurationRoot BuildConfiguration(string path, string environmentName = null, bool addUserSecrets = false)
        {
            // Sources added later override earlier ones. So environment-specific json overrides
            // appsettings.json, and environment variables override both.
            var builder = new ConfigurationBuilder()
                .SetBasePath(path)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);

            if (!string.IsNullOrWhiteSpace(environmentName))
            {
                builder = builder.AddJsonFile($"appsettings.{environmentName}.json", optional: true);
            }
            builder = builder.AddEnvironmentVariables();

            if (addUserSecrets)
            {
                // User secrets are added last and override every other source.
                builder.AddUserSecrets(typeof(AppConfigurations).Assembly);
            }

            return builder.Build();
        }
    }
}
