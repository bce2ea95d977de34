/*
 * Declares the application service behind the planning screens, in layers that build on each
 * other. Jobs come first, with their types and groups; plans are created on a job; and each plan's
 * schedule entries are started, completed, cancelled and recorded. A job id must exist before
 * CreatePlan. A schedule entry id, passed as TempId or StateTempId, is needed before StartPlan,
 * PlanComplete, SubmitJobRecord or GetWorkRecords. Queries return either ABP PagedResultDto pages
 * or calendar and per-user day views.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.PlanScheduling.Enums;
using Jalrinix.PlanScheduling.Plan.Dto;
using Jalrinix.PlanScheduling.Plan.Dto.PlanJobGroup;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// 作业与计划排程
    /// </summary>
    public interface IPlanJobAppService : IApplicationService
    {
        /// <summary>
        /// 新建作业
        /// </summary>
        Task<PlanJobDto> CreateJob(CreateJobInput input);

        /// <summary>
        /// 修改作业
        /// </summary>
        Task UpdateJob(UpdateJobInput input);

        Task DeleteJob(DeleteJobInput input);

        Task<IList<PlanJobDto>> GetAllPlanJob();

        Task<List<NameValueDto<Guid>>> GetJobTypes();

        /// <summary>
        /// Returns the new type's id; the name is the only input.
        /// </summary>
        Task<Guid> CreateJobType(string name);

        Task<List<PlanJobGroupOutput>> GetPlanJobGroups();

        /// <summary>
        /// One call both adds and updates a group, depending on whether AddPlanJobGroupInput.Id is
        /// set.
        /// </summary>
        Task<PlanJobGroupOutput> AddOrUpdatePlanJobGroup(AddPlanJobGroupInput input);

        Task RemovePlanJobGroup(Guid id);

        Task AddOrUpdateJobsGroup(AddOrUpdateJobsGroupInput input);

        /// <summary>
        /// 新建计划
        /// </summary>
        Task CreatePlan(CreatePlanInput input);

        Task EditPlan(EditPlanInput input);

        /// <summary>
        /// Keyed by a schedule entry id rather than a plan id.
        /// </summary>
        Task EditPlanPriorityLevel(Guid stateTempId, PriorityLevel priorityLevel);

        Task<PlanJobItemForEditDto> GetPlanItemForEdit(Guid planId);

        Task SendPlan(SendPlanInput input);

        Task SendPlanBatch(SendPlanBatchInput input);

        /// <summary>
        /// Takes a bare plan id, while CancelPlanState targets a single state id.
        /// </summary>
        Task CancelAll(Guid planId);

        Task DeletePlanNoSend(DeletePlanInput input);

        Task RemovePlanByTempStateId(Guid tempStateId);

        Task<PlanStateDto> StartPlan(StartPlanInput input);

        Task PlanComplete(PlanCompleteInput input);

        Task CancelPlanState(CancelPlanStateInput input);

        Task SubmitJobRecord(JobRecordInput input);

        Task<List<PlanJobRecordDto>> GetWorkRecords(Guid stateTempId);

        Task<PagedResultDto<PlanJobOutput>> GetPlanList(GetPlanListInput input);

        Task<PagedResultDto<PlanJobOutput>> SearchPlan(SearchPlanInput input);

        Task<PagedResultDto<PlanExecDetailDto>> GetPlanExecDetail(PlanExecDetailInput input);

        Task<PlanJobDetailDto> GetPlanDetail(GetPlanDetailInput input);

        /// <summary>
        /// 根据日期查找执行日程
        /// </summary>
        Task<IList<PlanJobStateOutput>> GetPlanByDate(GetPlanInput input);

        Task<List<UserPlanDetailOutout>> GetUserPlanDetailByDate(GetUserPlanDetailInput input);

        /// <summary>
        /// 执行人的执行日程（我的任务）
        /// </summary>
        Task<IList<PlanJobDetailDto>> GetPlanByUserAndDay(GetPlanSchedulingDto input);
    }
}
