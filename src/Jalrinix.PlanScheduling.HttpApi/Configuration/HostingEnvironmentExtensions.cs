/*
 * Builds the app configuration from the environment's content root and name, adding user secrets
 * only in Development.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;

namespace Jalrinix.PlanScheduling.Configuration
{
    public static class HostingEnvironmentExtensions
    {
        public static IConfigurationRoot GetAppConfiguration(this IHostingEnvironment env)
        {
            return AppConfigurations.Get(env.ContentRootPath, env.EnvironmentName, env.IsDevelopment());
        }
    }
}
