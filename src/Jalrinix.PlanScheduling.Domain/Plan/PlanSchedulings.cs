/*
 * Defines a plan as a tenant-scoped, creation-audited entity: the job it runs, a name and remark,
 * a begin time with an optional end, and whether it loops or starts at once. It also holds
 * optional allowed start and end hours, early-warning minutes, a department and comma-separated
 * executor ids in UserId. Run and pending-run records carry a PlanId together with the same JobId
 * and executor fields.
 */
using System;
using Jalrinix.PlanScheduling.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 计划
    /// </summary>
    public class PlanSchedulings : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanSchedulings(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public Guid JobId { get; set; }

        public string Name { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        public bool IsLoop { get; set; }

        public string Remark { get; set; }

        /// <summary>
        /// 允许开始的小时
        /// </summary>
        public int? AllowBegin { get; set; }

        /// <summary>
        /// 允许结束的小时
        /// </summary>
        public int? AllowEnd { get; set; }

        /// <summary>
        /// 提前提醒分钟数
        /// </summary>
        public int? EarlierWarnMinite { get; set; }

        public bool IsStartNow { get; set; }

        public PlanJobItemState State { get; set; }

        public int Status { get; set; }

        public Guid DepartmentId { get; set; }

        /// <summary>
        /// 执行人ID，逗号分隔
        /// </summary>
        public string UserId { get; set; }

        public Guid? GttTaskId { get; set; }
    }
}
