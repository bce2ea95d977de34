/*
 * Registers the context against an EF Core in-memory database. Every context instance gets the
 * same database name, so all scopes share one store, and that store lasts only as long as the
 * process.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrinix.PlanScheduling.EntityFrameworkCore
{
    [DependsOn(typeof(PlanSchedulingDomainModule))]
    public class PlanSchedulingEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // 内存数据库，名称取自 ConnectionStrings:Default
            context.Services.AddAbpDbContext<PlanSchedulingDbContext>((serviceProvider, options) =>
                options.UseInMemoryDatabase(serviceProvider.GetRequiredService<IConfiguration>().GetConnectionString("Default")!));
        }
    }
}
