/*
 * Response shapes for the calendar, detail, list and execution views of plans. PlanJobStateOutput
 * is one calendar item; it derives its own status code by comparing its end time, or its begin
 * time when there is no end, with the local clock. PlanJobDetailDto is the full view of one entry,
 * and UserPlanDetailOutout groups such views under a date. PlanJobOutput and PlanExecDetailDto are
 * rows of the paged plan list and of a plan's execution history. PlanJobItemForEditDto, with
 * CreatePlanLoopOutPut, returns a plan in the shape its edit form takes.
 */
using System;
using System.Collections.Generic;
using Jalrinix.PlanScheduling.Enums;
using Volo.Abp.Users;

namespace Jalrinix.PlanScheduling.Plan.Dto
{
    /// <summary>
    /// 日程中的一项：计划或排程
    /// </summary>
    public class PlanJobStateOutput
    {
        public Guid Id { get; set; }

        public Guid PlanId { get; set; }

        public Guid? TempId { get; set; }

        public Guid JobId { get; set; }

        public string JobName { get; set; }

        public Guid? TenantId { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        public PriorityLevel PriorityLevel { get; set; }

        public Guid DepartmentId { get; set; }

        public string DepartmentName { get; set; }

        /// <summary>
        /// Kept as a string, as in PlanJobDetailDto and PlanJobOutput, while DepartmentId is a
        /// Guid.
        /// </summary>
        public string UserId { get; set; }

        public string UserName { get; set; }

        public Guid? CreatorId { get; set; }

        public string Creator { get; set; }

        public DateTime CreationTime { get; set; }

        /// <summary>
        /// A plain settable value. GetIntStatus computes a code from the times but never writes it
        /// here.
        /// </summary>
        public int Status { get; set; }

        public string StatusDisplay { get; set; }

        public string Remark { get; set; }

        public string Accessory { get; set; }

        public List<object> AccessoryList { get; set; }

        /// <summary>
        /// Steps with their workflow status, in the same item shape that job creation takes.
        /// </summary>
        public List<ProcedureItemOutput> ProcedureIds { get; set; }

        /// <summary>
        /// 排程状态编码：3 待执行，99 失效
        /// </summary>
        public int GetIntStatus() => (EndTime ?? BeginTime) < DateTime.Now ? 99 : 3;

        /// <summary>
        /// Maps GetIntStatus to its label, so the two always agree. The test is a strict less-than
        /// against DateTime.Now, so an entry ending at 14:00 shows 待执行 up to and including 14:00:00
        /// and 失效 after that. An entry with no EndTime expires as soon as BeginTime has passed.
        /// </summary>
        public string GetStatusDisplay() => GetIntStatus() == 3 ? "待执行" : "失效";
    }

    public class PlanStateDto
    {
        public Guid Id { get; set; }

        public Guid PlanId { get; set; }

        public Guid? TempId { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        public DateTime? BeginTimeReal { get; set; }

        public string Executor { get; set; }

        public int Status { get; set; }

        public string StatusDisplay { get; set; }
    }

    public class PlanJobDetailDto
    {
        public Guid PlanId { get; set; }

        public string PlanName { get; set; }

        public Guid? TempId { get; set; }

        public Guid? StateId { get; set; }

        public Guid JobId { get; set; }

        public string JobName { get; set; }

        /// <summary>
        /// Nullable because only built-in job types carry a code, as PlanJobType notes;
        /// user-created types leave it null.
        /// </summary>
        public JobTypeCode? JobTypeCode { get; set; }

        public string JobTypeName { get; set; }

        public Guid? TenantId { get; set; }

        public string Desc { get; set; }

        public string JobDes { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        public Guid DepartmentId { get; set; }

        public string DepartmentName { get; set; }

        public string UserId { get; set; }

        public string UserName { get; set; }

        public Guid? CreatorId { get; set; }

        public string CreatorName { get; set; }

        public string Remark { get; set; }

        public List<ProcedureItemOutput> ProcedureIds { get; set; }

        public int Status { get; set; }

        public string StatusDisplay { get; set; }

        public PriorityLevel? PlanPriorityLevel { get; set; }

        public string Accessory { get; set; }

        /// <summary>
        /// Work records of the entry, in the same PlanJobRecordDto shape that GetWorkRecords
        /// returns.
        /// </summary>
        public List<PlanJobRecordDto> UserRecords { get; set; }

        public DateTime? ActualStartTime { get; set; }

        public DateTime? ActualCompleteTime { get; set; }
    }

    public class UserPlanDetailOutout
    {
        public DateTime Date { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a date with no entries still serialises as an empty array.
        /// </summary>
        public List<PlanJobDetailDto> PlanDetails { get; set; } = new();
    }

    public class PlanJobOutput
    {
        public Guid JobId { get; set; }

        public string JobName { get; set; }

        public Guid PlanId { get; set; }

        public string PlanName { get; set; }

        /// <summary>
        /// An int code, while PlanExecDetailDto types its Status as the PlanJobStateStatus enum.
        /// </summary>
        public int State { get; set; }

        public string Creator { get; set; }

        public DateTime CreationTime { get; set; }

        public Guid DepartmentId { get; set; }

        public string DepartmentDisplay { get; set; }

        public string UserId { get; set; }

        public string UserName { get; set; }

        public Guid? JobTypeId { get; set; }

        public string JobTypeName { get; set; }

        public JobTypeCode? JobTypeCode { get; set; }

        public string Remark { get; set; }

        /// <summary>
        /// This and NextExecutionTime have the shape of the last state and the next start time that
        /// IPlanSchedulingManager.GetPlanLastDetail returns.
        /// </summary>
        public DateTime? LastExecutionTime { get; set; }

        public DateTime? NextExecutionTime { get; set; }
    }

    public class PlanExecDetailDto
    {
        public Guid Id { get; set; }

        public Guid JobId { get; set; }

        public string JobName { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        public DateTime? CompleteTime { get; set; }

        public string Finisher { get; set; }

        public Guid? FinisherId { get; set; }

        public PlanJobStateStatus Status { get; set; }
    }

    public class CreatePlanLoopOutPut
    {
        public DateTime BeginDate { get; set; }

        public DateTime? EndDate { get; set; }

        public int? WorkHours { get; set; }

        public string Mode { get; set; }
    }

    public class PlanJobItemForEditDto
    {
        public Guid Id { get; set; }

        public Guid JobId { get; set; }

        public string Name { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        public bool IsLoop { get; set; }

        public string Remark { get; set; }

        public int? AllowBegin { get; set; }

        public int? AllowEnd { get; set; }

        public int? EarlierWarnMinite { get; set; }

        public Guid DepartmentId { get; set; }

        public string DepartmentDisplay { get; set; }

        public string UserId { get; set; }

        public IList<UserData> User { get; set; }

        /// <summary>
        /// Carries BeginDate and EndDate, which CreatePlanLoopInput lacks, matching the columns of
        /// PlanSchedulingLoop.
        /// </summary>
        public CreatePlanLoopOutPut Loop { get; set; }
    }

    /// <summary>
    /// A schedule entry reduced to its id, its plan and its time window.
    /// </summary>
    public class PlanSchedulingStateTempOutPut
    {
        public Guid Id { get; set; }

        public Guid PlanId { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }
    }

    public class PlanSchedulingOutPut
    {
        public Guid Id { get; set; }

        public Guid JobId { get; set; }

        public string Name { get; set; }
    }

    public class UserOutputDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
