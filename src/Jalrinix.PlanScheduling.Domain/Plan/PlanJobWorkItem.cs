/*
 * Entity for one step of a job, linked by JobId. Its procedure id, name and workflow status match
 * the ProcedureItemOutput items sent when a job is created or updated. The status is required at
 * construction, and WorkflowIdentity matches the field of the same name in WorkflowResultInput.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 作业步骤
    /// </summary>
    public class PlanJobWorkItem : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanJobWorkItem(Guid id, Guid? tenantId, int workflowStatus) : base(id)
        {
            TenantId = tenantId;
            WorkflowStatus = workflowStatus;
        }

        public Guid? TenantId { get; set; }

        public Guid JobId { get; set; }

        public Guid ProcedureId { get; set; }

        public string ProcedureName { get; set; }

        public int WorkflowStatus { get; set; }

        public string WorkflowIdentity { get; set; }

        /// <summary>
        /// 最近一次标记完成的执行状态
        /// </summary>
        public Guid? StateId { get; set; }
    }
}
