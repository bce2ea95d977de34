/*
 * Declares an ABP module that depends on the domain, contracts, DDD application, AutoMapper, data
 * pipeline and audit approve modules. While services are configured, it makes AutoMapper the
 * object mapper and registers the profiles in this module's assembly.
 */
using DataPipeline.Application.Contracts;
using Jalrinix.AuditApprove;
using Jalrinix.PlanScheduling.Plan;
using Jalrinix.PlanScheduling.Plan.Dto;
using Jalrinix.PlanScheduling.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.AutoMapper;
using Volo.Abp.Modularity;
using UserDataDto = Jalrinix.AbpExtensions.Users.UserDataDto;

namespace Jalrinix.PlanScheduling;

[DependsOn(
    typeof(PlanSchedulingDomainModule),
    typeof(PlanSchedulingApplicationContractsModule),
    typeof(Volo.Abp.Application.AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(DataPipelineApplicationContractsModule),
    typeof(AuditApproveApplicationContractsModule)
    )]
public class PlanSchedulingApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<PlanSchedulingApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // With validate set to true, the configuration of this assembly's profiles is checked,
            // so any unmapped destination member in those maps is reported as an error.
            options.AddMaps<PlanSchedulingApplicationModule>(validate: true);
        });
    }
}
