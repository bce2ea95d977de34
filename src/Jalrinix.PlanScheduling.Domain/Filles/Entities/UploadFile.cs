/*
 * Entity recording one uploaded file per row: its name, size, type, an optional instance id and
 * the path it is served from. It is scoped to a tenant through IMultiTenant, and its base class
 * stamps the creator and creation time.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Filles.Entities
{
    /// <summary>
    /// 上传文件记录
    /// </summary>
    public class UploadFile : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public UploadFile(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public string FileName { get; set; }

        public long FileSize { get; set; }

        public string FileType { get; set; }

        public Guid? InstanceId { get; set; }

        /// <summary>
        /// 文件访问路径
        /// </summary>
        public string RealPath { get; set; }
    }
}
