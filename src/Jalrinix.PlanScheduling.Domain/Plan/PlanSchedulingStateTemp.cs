/*
 * Holds one pending scheduled run of a plan, tenant-scoped and creation-audited, with its plan,
 * job, department, comma-separated executor ids, priority, early-warning minutes and a Hangfire
 * reminder id kept as a string. GetStatusDisplay reads the status from the clock alone: if EndTime
 * (or BeginTime when EndTime is null) is before local DateTime.Now it gives "99:失效", otherwise
 * "3:待执行". For example, a run beginning at 09:00 with no end reads expired at 10:00.
 */
using System;
using Jalrinix.PlanScheduling.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 计划的一次排程（待执行）
    /// </summary>
    public class PlanSchedulingStateTemp : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanSchedulingStateTemp(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public Guid PlanId { get; set; }

        public Guid JobId { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        public Guid DepartmentId { get; set; }

        /// <summary>
        /// 执行人ID，逗号分隔
        /// </summary>
        public string Executor { get; set; }

        public PriorityLevel PriorityLevel { get; set; }

        public int? EarlierWarnMinite { get; set; }

        /// <summary>
        /// Hangfire提醒任务ID
        /// </summary>
        public string BackgroundJobId { get; set; }

        /// <summary>
        /// 状态，格式 "编码:名称"
        /// </summary>
        public string GetStatusDisplay() => (EndTime ?? BeginTime) < DateTime.Now ? "99:失效" : "3:待执行";
    }
}
