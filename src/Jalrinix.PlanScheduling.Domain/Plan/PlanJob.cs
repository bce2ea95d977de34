/*
 * Entity for a job: a named unit of work with a required type, an optional parent job and group,
 * free text and labels. Attachments are held as a comma-separated string of file ids that
 * UploadFileHelper.GetFileIds splits. It is tenant-scoped through IMultiTenant, and its creator
 * and creation time come from the base class.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 作业
    /// </summary>
    public class PlanJob : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanJob(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        /// <summary>
        /// 上级作业
        /// </summary>
        public Guid? ParentId { get; set; }

        /// <summary>
        /// 作业类型
        /// </summary>
        public Guid TaskType { get; set; }

        /// <summary>
        /// 作业分组
        /// </summary>
        public Guid? GroupId { get; set; }

        public string JobName { get; set; }

        public string Desc { get; set; }

        public string Labels { get; set; }

        /// <summary>
        /// 附件文件ID，逗号分隔
        /// </summary>
        public string Accessory { get; set; }

        public Guid? GttProjectId { get; set; }
    }
}
