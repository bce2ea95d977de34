/*
 * An empty module that only brings in the application contracts module.
 */
using Volo.Abp.Modularity;

namespace Jalrinix.PlanScheduling
{
    [DependsOn(typeof(PlanSchedulingApplicationContractsModule))]
    public class PlanSchedulingHttpApiModule : AbpModule
    {
    }
}
