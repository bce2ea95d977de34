/*
 * Request shapes for plans. They cover creating and editing a plan with its optional loop and
 * assignees; publishing it; starting, completing and cancelling schedule entries; and querying by
 * date, job, user or department. Plan-level calls key on PlanId, while start, completion and
 * cancellation key on a schedule entry or state id. The paged queries inherit SkipCount and
 * MaxResultCount from ABP's PagedResultRequestDto. EditPlanInput reuses every creation field and
 * adds only the PlanId to edit.
 */
using System;
using System.Collections.Generic;
using Jalrinix.PlanScheduling.Enums;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.PlanScheduling.Plan.Dto
{
    /// <summary>
    /// 执行部门及人员
    /// </summary>
    public class DepartmentIdAndUserIdsDto
    {
        public Guid DepartMentId { get; set; }

        /// <summary>
        /// Executor ids within DepartMentId. IPlanSchedulingManager.EditPlan takes the same pair as
        /// departmentId and userIds.
        /// </summary>
        public Guid[] UserIds { get; set; }
    }

    /// <summary>
    /// 循环方式
    /// </summary>
    public class CreatePlanLoopInput
    {
        /// <summary>
        /// Cron表达式
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// 每次工作时长（小时）
        /// </summary>
        public int? WorkHours { get; set; }
    }

    public class CreatePlanInput
    {
        public Guid JobId { get; set; }

        public string Name { get; set; }

        public DateTime BeginTime { get; set; }

        public DateTime? EndTime { get; set; }

        public bool IsLoop { get; set; }

        /// <summary>
        /// Its Mode and WorkHours, together with AllowBeginTime and AllowEndTime, line up with the
        /// loop parameters of IPlanSchedulingManager.CeeatePlanLoop.
        /// </summary>
        public CreatePlanLoopInput Loop { get; set; }

        public string Remark { get; set; }

        public int? AllowBeginTime { get; set; }

        public int? AllowEndTime { get; set; }

        public int? EarlierWarnMinite { get; set; }

        /// <summary>
        /// 是否立即启动
        /// </summary>
        public bool StartNow { get; set; }

        /// <summary>
        /// Pre-created, so the department can be read without a null check when the client omits
        /// the field. UserIds inside it is still null unless it is sent.
        /// </summary>
        public DepartmentIdAndUserIdsDto DepartmentIdAndUserIds { get; set; } = new();

        public PriorityLevel PriorityLevel { get; set; }

        public Guid? GttTaskId { get; set; }
    }

    /// <summary>
    /// Inherits every creation field, so an edit request carries the full plan shape plus the id of
    /// the plan to change.
    /// </summary>
    public class EditPlanInput : CreatePlanInput
    {
        public Guid PlanId { get; set; }
    }

    public class SendPlanInput
    {
        public Guid PlanId { get; set; }
    }

    public class SendPlanBatchInput
    {
        /// <summary>
        /// 为空时发布全部未发布计划
        /// </summary>
        public Guid? JobId { get; set; }
    }

    public class DeletePlanInput
    {
        public Guid PlanId { get; set; }
    }

    public class StartPlanInput
    {
        /// <summary>
        /// Forms the same pair with HandUserId that
        /// IPlanSchedulingManager.StartPlanByTempStateAsync takes as tempId and handUserId.
        /// </summary>
        public Guid TempId { get; set; }

        /// <summary>
        /// 执行人，为空时为当前用户
        /// </summary>
        public Guid? HandUserId { get; set; }
    }

    public class PlanCompleteInput
    {
        public Guid StateTempId { get; set; }

        public string Executor { get; set; }

        /// <summary>
        /// Defaults to an empty list. Each entry reports one workflow's status under a string
        /// WorkflowId, whereas steps elsewhere use a Guid ProcedureId.
        /// </summary>
        public List<WorkflowResultInput> WorkflowResult { get; set; } = new();
    }

    public class WorkflowResultInput
    {
        public string WorkflowId { get; set; }

        public int WorkflowStatus { get; set; }

        public string workflowIdentity { get; set; }
    }

    public class CancelPlanStateInput
    {
        public Guid StateId { get; set; }
    }

    public class GetPlanInput
    {
        public DateTime BeginDate { get; set; }

        public DateTime? EndDate { get; set; }

        public Guid? JobId { get; set; }

        /// <summary>
        /// Defaults to true when the client leaves the field out.
        /// </summary>
        public bool HideCancel { get; set; } = true;

        /// <summary>
        /// 只看自己的
        /// </summary>
        public bool OnlySelf { get; set; }

        public Guid? DepartmentId { get; set; }
    }

    public class GetPlanDetailInput
    {
        public Guid JobId { get; set; }

        public Guid PlanId { get; set; }

        /// <summary>
        /// Optional, unlike JobId and PlanId, and StateId below is optional in the same way.
        /// </summary>
        public Guid? TempId { get; set; }

        public Guid? StateId { get; set; }
    }

    /// <summary>
    /// JobId is required here, while every filter in SearchPlanInput is nullable.
    /// </summary>
    public class GetPlanListInput : PagedResultRequestDto
    {
        public Guid JobId { get; set; }
    }

    public class PlanExecDetailInput : PagedResultRequestDto
    {
        public Guid PlanId { get; set; }
    }

    public class SearchPlanInput : PagedResultRequestDto
    {
        public Guid? UserId { get; set; }

        public Guid? JobId { get; set; }

        public Guid? DepartmentId { get; set; }

        /// <summary>
        /// 创建时间范围
        /// </summary>
        public DateTime? Begin { get; set; }

        public DateTime? End { get; set; }
    }

    public class GetUserPlanDetailInput
    {
        public DateTime BeginDate { get; set; }

        public DateTime? EndDate { get; set; }
    }

    /// <summary>
    /// Adds an optional UserId to the same date range that GetUserPlanDetailInput carries.
    /// </summary>
    public class GetPlanSchedulingDto
    {
        public Guid? UserId { get; set; }

        public DateTime BeginDate { get; set; }

        public DateTime? EndDate { get; set; }
    }
}
