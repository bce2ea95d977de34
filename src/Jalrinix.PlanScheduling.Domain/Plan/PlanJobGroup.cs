/*
 * Entity for a job group. ParentId points at another group, so groups form a tree, and each group
 * belongs to the tenant given at construction.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 作业分组
    /// </summary>
    public class PlanJobGroup : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanJobGroup(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public string Name { get; set; }

        public Guid? ParentId { get; set; }

        public Guid? GttProjectId { get; set; }
    }
}
