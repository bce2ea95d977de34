/*
 * Records one execution of a plan as a tenant-scoped entity with audited creation time and
 * creator. It keys to a plan and a job, and keeps planned, real and completion times, the executor
 * and the finisher, a priority and a PlanJobStateStatus. It also holds an optional Hangfire
 * reminder job id typed Guid, which matches the Guid ids the host sets for Hangfire storage.
 * GetStatusDisplay builds on GetIntStatus, so a Finished run reads "6:已完成".
 */
using System;
using Jalrinix.PlanScheduling.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 计划的一次执行状态
    /// </summary>
    public class PlanSchedulingState : CreationAuditedEntity<Guid>, IMultiTenant
    {
        public PlanSchedulingState(Guid id, Guid? tenantId) : base(id)
        {
            TenantId = tenantId;
        }

        public Guid? TenantId { get; set; }

        public Guid PlanId { get; set; }

        public Guid JobId { get; set; }

        public Guid? TempId { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 实际开始时间
        /// </summary>
        public DateTime? BeginTimeReal { get; set; }

        public DateTime? CompleteTime { get; set; }

        public PlanJobStateStatus Status { get; set; }

        public string Finisher { get; set; }

        public Guid? FinisherId { get; set; }

        public string Executor { get; set; }

        public PriorityLevel PriorityLevel { get; set; }

        /// <summary>
        /// 排程的Hangfire提醒任务ID
        /// </summary>
        public Guid? BackgroundJobId { get; set; }

        /// <summary>
        /// Codes share one scale with PlanSchedulingStateTemp's display, where 3 is pending and 99
        /// is expired. Any status other than these three maps to 99.
        /// </summary>
        public int GetIntStatus() => Status switch
        {
            PlanJobStateStatus.Running => 4,
            PlanJobStateStatus.Finished => 6,
            PlanJobStateStatus.Cancel => 5,
            _ => 99
        };

        /// <summary>
        /// 状态，格式 "编码:名称"
        /// </summary>
        public string GetStatusDisplay() => GetIntStatus() + ":" + Status switch
        {
            PlanJobStateStatus.Running => "执行中",
            PlanJobStateStatus.Finished => "已完成",
            PlanJobStateStatus.Cancel => "已作废",
            _ => "失效"
        };
    }
}
