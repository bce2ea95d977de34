/*
 * Empty ABP module, so other modules can depend on this contracts assembly.
 */
using Volo.Abp.Modularity;

namespace Jalrinix.PlanScheduling
{
    public class PlanSchedulingApplicationContractsModule : AbpModule
    {
    }
}
