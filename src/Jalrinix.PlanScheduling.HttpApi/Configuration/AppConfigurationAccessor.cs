/*
 * Exposes the app configuration as a singleton, built once from the hosting environment through
 * the cached configuration helper.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.PlanScheduling.Configuration
{
    public class AppConfigurationAccessor : IAppConfigurationAccessor, ISingletonDependency
    {
        public IConfigurationRoot Configuration { get; }

        public AppConfigurationAccessor(IHostingEnvironment env)
        {
            // Repeated builds with the same environment reuse the cached root from
            // AppConfigurations.
            Configuration = env.GetAppConfiguration();
        }
    }
}
