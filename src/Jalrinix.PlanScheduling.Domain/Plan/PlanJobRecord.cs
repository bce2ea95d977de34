/*
 * Entity for one piece of record text written by a user against a schedule entry, optionally tied
 * to one step. It has its own RecordTime beside the base creation stamp.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 作业记录
    /// </summary>
    public class PlanJobRecord : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanJobRecord(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public Guid StateTempId { get; set; }

        public Guid? WorkItemId { get; set; }

        public string Content { get; set; }

        public Guid UserId { get; set; }

        public DateTime RecordTime { get; set; }
    }
}
