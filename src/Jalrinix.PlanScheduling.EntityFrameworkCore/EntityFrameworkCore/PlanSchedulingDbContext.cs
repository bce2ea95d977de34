/*
 * Exposes ten entity sets, among them plans, pending runs and run records. The base context
 * filters every IMultiTenant entity to the current tenant while that filter is enabled. No model
 * configuration is added here, so the tables follow EF Core conventions.
 */
using Jalrinix.PlanScheduling.Filles.Entities;
using Jalrinix.PlanScheduling.Plan;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Data;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.EntityFrameworkCore
{
    public class PlanSchedulingDbContext : AbpDbContext<PlanSchedulingDbContext>
    {
        /// <summary>
        /// Both services are handed to the base so that its tenant filter can read the current
        /// tenant and the filter state when each query runs.
        /// </summary>
        public PlanSchedulingDbContext(DbContextOptions<PlanSchedulingDbContext> options, ICurrentTenant currentTenant, IDataFilter dataFilter)
            : base(options, currentTenant, dataFilter)
        {
        }

        public DbSet<PlanJob> PlanJobs { get; set; }

        public DbSet<PlanJobType> PlanJobTypes { get; set; }

        public DbSet<PlanJobGroup> PlanJobGroups { get; set; }

        public DbSet<PlanJobWorkItem> PlanJobWorkItems { get; set; }

        public DbSet<PlanJobRecord> PlanJobRecords { get; set; }

        public DbSet<PlanSchedulings> PlanSchedulings { get; set; }

        public DbSet<PlanSchedulingLoop> PlanSchedulingLoops { get; set; }

        public DbSet<PlanSchedulingStateTemp> PlanSchedulingStateTemps { get; set; }

        public DbSet<PlanSchedulingState> PlanSchedulingStates { get; set; }

        public DbSet<UploadFile> UploadFiles { get; set; }
    }
}
