/*
 * Entity for a job type, referenced by PlanJob.TaskType. Only built-in types carry a JobTypeCode,
 * which the detail and list outputs also carry.
 */
using System;
using Jalrinix.PlanScheduling.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 作业类型
    /// </summary>
    public class PlanJobType : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanJobType(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// 默认类型的编码，自建类型为空
        /// </summary>
        public JobTypeCode? JobTypeCode { get; set; }
    }
}
