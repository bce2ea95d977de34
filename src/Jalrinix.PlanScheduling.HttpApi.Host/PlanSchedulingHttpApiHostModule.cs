/*
 * Assembles the web host from the application, EF Core, HTTP API and Quartz worker modules, and
 * runs Hangfire inside the same process with in-memory storage, so scheduled reminder jobs are
 * lost on restart.
 */
using Hangfire;
using Hangfire.InMemory;
using Jalrinix.PlanScheduling.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.Modularity;

namespace Jalrinix.PlanScheduling
{
    [DependsOn(
        typeof(PlanSchedulingApplicationModule),
        typeof(PlanSchedulingEntityFrameworkCoreModule),
        typeof(PlanSchedulingHttpApiModule),
        typeof(AbpBackgroundWorkersQuartzModule)
        )]
    public class PlanSchedulingHttpApiHostModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // Hangfire 内存存储，任务ID为Guid（排程提醒）
            context.Services.AddHangfire(configuration => configuration.UseInMemoryStorage(new InMemoryStorageOptions
            {
                IdType = InMemoryStorageIdType.Guid
            }));
            // Without a server in this process, Hangfire jobs would be stored but never executed.
            context.Services.AddHangfireServer();
        }
    }
}
