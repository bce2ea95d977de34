/*
 * Gives access to the application's built configuration root.
 */
using Microsoft.Extensions.Configuration;

namespace Jalrinix.PlanScheduling.Configuration
{
    public interface IAppConfigurationAccessor
    {
        IConfigurationRoot Configuration { get; }
    }
}
