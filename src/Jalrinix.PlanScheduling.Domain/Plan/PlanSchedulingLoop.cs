/*
 * Entity for a plan's repeat rule: a Cron mode with a begin date and an optional end, hours of
 * work per run, and allowed begin and end hours. These are the values
 * IPlanSchedulingManager.CeeatePlanLoop receives. CreatePlanTempStateByLoop reads a loop by its id
 * to generate that plan's entries.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 循环计划
    /// </summary>
    public class PlanSchedulingLoop : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanSchedulingLoop(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public Guid PlanId { get; set; }

        public DateTime BeginDate { get; set; }

        /// <summary>
        /// 为空时无限循环
        /// </summary>
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Cron表达式
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// 每次工作时长（小时）
        /// </summary>
        public int? WorkHours { get; set; }

        public int? AllowBeginHours { get; set; }

        public int? AllowEndHours { get; set; }
    }
}
