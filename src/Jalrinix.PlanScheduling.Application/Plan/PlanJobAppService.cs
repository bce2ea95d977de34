/*
 * Manages plan jobs, their groups and types, the plans scheduled on a job, and per-occurrence
 * records: temp state rows for pending occurrences and state rows once an occurrence is started,
 * finished, cancelled or invalidated. A job comes first. A plan, either one-off or a cron loop, is
 * stored through IPlanSchedulingManager; sending it sets UnStart, publishes PlanCreatedEventData
 * and, for loops, has the manager create temp states. Start, complete and cancel work on state
 * rows tied to a temp row by TempId, and removals delete any Hangfire job id a temp row stores.
 * Queries join plans, jobs and types, then add department and user names through shared helpers.
 */
using DataPipeline.Application.Contracts.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Hangfire;
using Quartz;
using Quartz.Util;
using System.Linq;
using Jalrinix.AbpExtensions.ErrorCodes;
using Volo.Abp.EventBus.Local;
using Jalrinix.PlanScheduling.Domain.Shared.Permissions;
using Volo.Abp;
using Jalrinix.PlanScheduling.Enums;
using Jalrinix.PlanScheduling.Helper;
using Jalrinix.PlanScheduling.Localization;
using Jalrinix.PlanScheduling.Plan.Dto;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Jalrinix.PlanScheduling.Plan.Manager;
using Jalrinix.PlanScheduling.Plan.Dto.PlanJobGroup;
using Jalrinix.PlanScheduling.Dto;
using Jalrinix.PlanScheduling.Filles;
using Jalrinix.PlanScheduling.Filles.Entities;
using Jalrinix.PlanScheduling.Plan.Manager.Dto;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Uow;
using System.Collections;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;
using Volo.Abp.BackgroundWorkers;

namespace Jalrinix.PlanScheduling.Plan
{
    /// <summary>
    /// The class-level Authorize requires an authenticated caller for every method. Methods that
    /// carry their own permission attribute also need that permission. Methods without one, such as
    /// GetPlanDetail, StartPlan, SearchPlan and GetJobTypes, need only authentication.
    /// </summary>
    [Authorize]
    public class PlanJobAppService : PlanSchedulingAppService, IPlanJobAppService
    {
        /// <summary>
        /// Jobs are keyed by Guid. A job can point to a parent job (ParentId) and to a group
        /// (GroupId), and DeleteJob refuses to remove a job that still has children or plans.
        /// </summary>
        private readonly IRepository<PlanJob, Guid> _planJobRepository;
        private readonly IRepository<PlanJobRecord> _planJobRecordRepository;
        /// <summary>
        /// State rows for occurrences, linked back to their temp row through TempId. For a temp
        /// whose start time has passed, the existence of such a row is what RemovePlanByTempStateId
        /// treats as already started.
        /// </summary>
        private readonly IRepository<PlanSchedulingState> _planSchedulingStateRepository;
        /// <summary>
        /// Plans: one row per schedule on a job. State holds its publishing stage (UnSend, UnStart,
        /// Cancel, Invalid and others), and UserId holds executor ids as a comma-joined string.
        /// </summary>
        private readonly IRepository<PlanSchedulings> _planSchedulingsRepository;

        /// <summary>
        /// Resolves accessory file ids to file metadata for GetAccessories and GetPlanDetail.
        /// </summary>
        private readonly IUploadFileManager _uploadFileManager;
        private readonly DataPipeline.Application.Contracts.OrgaizationUnits.IHdOrganizationUnitLookupAppService _organizationUnitAppService;
        /// <summary>
        /// Used for creator and record-user lookups by id. _hdUserAppService has the same interface
        /// type and is used for a user's organization units and for id lookups in
        /// GetUserDatasAsyncByIds.
        /// </summary>
        private readonly IHdUserAppService _userMapper; 
        private readonly IPlanSchedulingManager _planJobManager;
        /// <summary>
        /// Temp state rows, one per pending occurrence of a plan. A row may hold a Hangfire
        /// BackgroundJobId, which CancelAll, EditPlan and DeletePlanNoSend delete before removing
        /// the row.
        /// </summary>
        private readonly IRepository<PlanSchedulingStateTemp, Guid> _planSchedulingStateTempRepository;
        /// <summary>
        /// Same entity type as _planJobTypeRepository. This one serves GetJobTypes, CreateJobType
        /// and the list and search joins, while the other serves CreateJob, UpdateJob and
        /// GetPlanDetail.
        /// </summary>
        private readonly IRepository<PlanJobType> _jobTypeRepository;
        private readonly IRepository<PlanJobGroup> _planJobGroupRepository;
        /// <summary>
        /// Same entity type as _planSchedulingLoopRepository. This one is used by EditPlan,
        /// DeletePlanNoSend and GetPlanItemForEdit, and the other only by SendPlan.
        /// </summary>
        private readonly IRepository<PlanSchedulingLoop> _loopRepository;
        private readonly IRepository<PlanJobWorkItem> _planJobWorkItemRepository;
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        /// <summary>
        /// Carries PlanCreatedEventData from SendPlan and from EditPlan when a loop plan is started
        /// immediately.
        /// </summary>
        private readonly ILocalEventBus _eventBus;
        private readonly IHdUserAppService _hdUserAppService;
        private readonly IRepository<PlanSchedulingLoop> _planSchedulingLoopRepository;
        /// <summary>
        /// Supplies the text for JalrizoUserFriendlyException messages. Other errors use the base
        /// class's L localizer or literal strings.
        /// </summary>
        private readonly IStringLocalizer<PlanSchedulingResource> _stringLocalizer;
        private readonly IRepository<PlanJobType> _planJobTypeRepository;


        /// <summary>
        /// Every collaborator arrives through dependency injection. The constructor only stores
        /// each one in its field and does no work.
        /// </summary>
        public PlanJobAppService(
            IRepository<PlanJob, Guid> planJobRepository,
            IRepository<PlanJobRecord> planJobRecordRepository,
            IRepository<PlanSchedulingState> planJobStateRepository,
            IUploadFileManager uploadFileManager,
            IHdUserAppService userMapper,
            IPlanSchedulingManager planJobManager,
            IRepository<PlanSchedulingStateTemp, Guid> tempStateRepository,
            IRepository<PlanJobType> jobTypeRepository,
            IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService,
            IRepository<PlanJobGroup> planJobGroupRepository,
            IRepository<PlanSchedulingLoop> loopRepository,
            IRepository<PlanJobWorkItem> planJobWorkItemRepository,
            IUnitOfWorkManager unitOfWorkManager,
            IHdUserAppService hdUserAppService,
            IRepository<PlanSchedulingLoop> planSchedulingLoopRepository,
             IRepository<PlanSchedulings> planSchedulingsRepository,
             ILocalEventBus eventBus,
             IStringLocalizer<PlanSchedulingResource> stringLocalizer,
             IRepository<PlanJobType> planJobTypeRepository)
        {
            
            _userMapper = userMapper;
            
            _planJobRepository = planJobRepository;
            _planJobRecordRepository = planJobRecordRepository;
            _planSchedulingStateRepository = planJobStateRepository;

            _uploadFileManager = uploadFileManager;
            
            _planJobManager = planJobManager;

            _planSchedulingStateTempRepository = tempStateRepository;
            _jobTypeRepository = jobTypeRepository;
            _planJobGroupRepository = planJobGroupRepository;
            _loopRepository = loopRepository;
            _planJobWorkItemRepository = planJobWorkItemRepository;
            _unitOfWorkManager = unitOfWorkManager;
            _hdUserAppService = hdUserAppService;
            _planSchedulingLoopRepository = planSchedulingLoopRepository;
            _planSchedulingsRepository = planSchedulingsRepository;
            _eventBus = eventBus;
            _stringLocalizer = stringLocalizer;
            _planJobTypeRepository = planJobTypeRepository;
            _organizationUnitAppService = hdOrganizationUnitLookupAppService;
        }

        /// <inheritdoc />
        [Authorize(PlanSchedulingPermissions.PlanManage.AddPlan)]
        public async Task<PlanJobDto> CreateJob(CreateJobInput input)
        {
            // Creates a job and its work items. The order is: validate the name, check that the
            // name is unique within the group, make sure a Daily job type exists, build the job,
            // verify the group, insert, map to the DTO, and insert one work item per procedure.
            if (input.JobName.IsNullOrWhiteSpace())
            {
                throw new UserFriendlyException("工作名称不能为空");
            }

            // A name may repeat across groups but not within one group. The comparison pairs
            // GroupId and JobName, so "A" in group G1 blocks another "A" in G1 but not "A" in G2.
            if ((await _planJobRepository.GetQueryableAsync()).Any(t=>t.GroupId==input.GroupId&&t.JobName.Equals(input.JobName)))
            {
                throw new UserFriendlyException("计划名称重复");
            }
            
            // The Daily type is created on demand, so the first job of a tenant that uses
            // IsDailyScheduling can still get a type id. It is inserted before the group check, so
            // a rejected group still leaves the type behind.
            var dailyScheduling = (await _planJobTypeRepository.GetQueryableAsync())
                .FirstOrDefault(t => t.JobTypeCode == JobTypeCode.Daily);
            if (dailyScheduling is null)
                dailyScheduling = await _planJobTypeRepository.InsertAsync(new PlanJobType(GuidGenerator.Create(), CurrentTenant.Id)
                {
                    Name= "日程"
                    ,JobTypeCode = JobTypeCode.Daily
                });

            
            // When IsDailyScheduling is false, input.TaskType must have a value. Calling .Value on
            // a null nullable throws InvalidOperationException before anything is inserted.
            var model = new PlanJob(GuidGenerator.Create(), CurrentTenant.Id)
            {
                ParentId = input.ParentId,
                TaskType = input.IsDailyScheduling ?dailyScheduling.Id : input.TaskType!.Value,
                GroupId = input.GroupId,
                JobName = input.JobName,
                Desc =input.Desc,
                Labels = input.Labels,
                Accessory = input.Accessory,
                GttProjectId = input.GttProjectId
            };

            // The group is checked only when GroupId is given; a job without a group skips this
            // lookup.
            if (input.GroupId.HasValue)
            {
                if ((await _planJobGroupRepository.GetQueryableAsync()).FirstOrDefault(t=>t.Id==input.GroupId) ==null)
                {
                    throw new UserFriendlyException("不存在该计划分组");
                }
            }
            
            model.TenantId = CurrentTenant.Id;
            // The job must be inserted first because each work item below stores jobId, taken from
            // the inserted entity.
            var insertId = await _planJobRepository.InsertAsync(model);
            var jobId = insertId.Id;
            var dto = ObjectMapper.Map<PlanJob, PlanJobDto>(model);
            dto.AccessoryList = await GetAccessories(dto.Accessory);
            // ProcedureIds must not be null, because Any throws on null. Each entry becomes a
            // PlanJobWorkItem whose WorkflowStatus is passed to the constructor, and duplicate
            // ProcedureIds produce duplicate work items.
            if (input.ProcedureIds.Any())
            {
                foreach (var item in input.ProcedureIds)
                {
                    var entity = new PlanJobWorkItem(GuidGenerator.Create(), CurrentTenant.Id, item.WorkflowStatus)
                    {
                        JobId = jobId, ProcedureId = item.ProcedureId, ProcedureName = item.ProcedureName
                    };
                    await _planJobWorkItemRepository.InsertAsync(entity);
                }
            }
            return dto;
        }
        

        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.AddPlanScheduling)]
        public async Task CreatePlan(CreatePlanInput input)
        {
            //未选择人员
            if (input.DepartmentIdAndUserIds.UserIds==null||!input.DepartmentIdAndUserIds.UserIds.Any())
            {
                    
                //查询下面一级 二级 三级的每一个人 以及 部门
                //获取指定部门的用户
                //获取当前部门nodes
                var node =await _organizationUnitAppService.GetAsync(input.DepartmentIdAndUserIds.DepartMentId);
                // When no users are picked, the plan targets a department. This check limits the
                // department's tree: seconds are its children, thirds are their children, and any
                // unit whose parent is a third-level unit makes the request fail.
                var listall = (await _organizationUnitAppService.GetListAllAsync(input.DepartmentIdAndUserIds.DepartMentId)).Items;
                var seconds = listall.Where(t => t.ParentId == node.Id);
                if (seconds.Any())
                {
                    //二级部门
                    var parentIds = seconds.Select(t => t.Id).ToList();
                    var thirds = listall.Where(t => t.ParentId.HasValue && parentIds.Contains(t.ParentId.Value));
                    if (thirds.Any())
                    {
                        //三级部门
                        var thirdIds = thirds.Select(t => t.Id);
                        // Example: department D has child E, E has child F, and F has child G.
                        // Then seconds = {E}, thirds = {F}, and G's parent F is in thirds, so the
                        // DepartWarn error is thrown. Without G, the plan is accepted.
                        if (listall
                            .Where(t => t.ParentId.HasValue && thirdIds.Contains(t.ParentId.Value))
                            .Any())
                        {
                            //超过三级的情况是不被允许的
                            throw new JalrizoUserFriendlyException(_stringLocalizer["DepartWarn"]);
                        }
                    } 
                }
                    

               

            }

            //两个都没有选择
            if(input.DepartmentIdAndUserIds.DepartMentId==Guid.Empty)
            {
                //未选择人员
                if (input.DepartmentIdAndUserIds.UserIds == null || !input.DepartmentIdAndUserIds.UserIds.Any())
                {
                    // This runs after the depth check. A plan needs either a department id other
                    // than Guid.Empty or at least one user id; with neither, PleaseSelectUser is
                    // thrown.
                    throw new JalrizoUserFriendlyException((_stringLocalizer["PleaseSelectUser"]).ToString());
                }
            }

            //循环
            if (input.IsLoop&&input.Loop!=null)
            {
                // A loop plan needs a positive WorkHours value; null, zero or a negative value is
                // rejected before any entity is built.
                if (input.Loop.WorkHours==null||input.Loop.WorkHours<=0) throw new JalrizoUserFriendlyException(_stringLocalizer["WorkHourWarn"]);
                // StartNow decides the initial state: UnStart when true, otherwise UnSend, which
                // leaves the plan for SendPlan or SendPlanBatch. UserId becomes a comma-joined
                // string and is empty when no users are given.
                var plan = new PlanSchedulings(GuidGenerator.Create(), CurrentTenant.Id
                )
                {
                    JobId = input.JobId,
                    BeginTime = input.BeginTime,
                    EndTime = input.EndTime,
                    IsLoop = input.IsLoop,
                    Remark = input.Remark,
                    AllowBegin = input.AllowBeginTime,
                    AllowEnd = input.AllowEndTime,
                    EarlierWarnMinite = input.EarlierWarnMinite,
                    IsStartNow = input.StartNow,
                    State = input.StartNow ? PlanJobItemState.UnStart : PlanJobItemState.UnSend,
                    DepartmentId = input.DepartmentIdAndUserIds.DepartMentId,
                    UserId = string.Join(",", input.DepartmentIdAndUserIds.UserIds??new Guid[] { }),
                    Name = input.Name,
                    GttTaskId = input.GttTaskId
                };

                #region Cron校验
                {
                    //cron校验
                    var planstart = new DateTimeOffset(input.BeginTime);
                    IList<DateTimeOffset> listtime = new List<DateTimeOffset>();
                    // This only validates the cron Mode; listtime is collected but not stored. The
                    // loop walks occurrences from BeginTime until the current point passes
                    // EndTime, and with no EndTime it does not run. Example: an hourly cron from
                    // 08:00 to 10:00 finds 09:00, 10:00 and then 11:00, the last being added
                    // before the loop stops.
                    CronExpression cron = new CronExpression(input.Loop.Mode);
                    var dd = 0;
                    while (input.EndTime is not null && planstart <= input.EndTime)
                    {
                        var nextTime = cron.GetNextValidTimeAfter(planstart);

                        if (nextTime != null)
                        {
                            // At most 100 occurrences are accepted. The check runs before the add,
                            // so finding a 101st occurrence while still within EndTime throws
                            // CronWarn.
                            if (dd >= 100) throw new JalrizoUserFriendlyException(_stringLocalizer["CronWarn"]);
                            listtime.Add(nextTime.Value);
                            planstart = nextTime.Value;
                            dd += 1;
                        }
                        else break;
                    }
                }
                #endregion

                // The manager's returned plan replaces the local one, and its Id is the one passed
                // to CeeatePlanLoop, so the loop is tied to the stored plan.
                plan = await _planJobManager.CreatePlan(plan,input.PriorityLevel);
                await _planJobManager.CeeatePlanLoop(plan.Id,input.BeginTime,input.Loop.WorkHours.Value, input.Loop.Mode,input.PriorityLevel,input.EndTime,input.StartNow,input.AllowBeginTime,input.AllowEndTime);
            }
            else
            {
                // This branch is taken for non-loop plans and also when IsLoop is true but Loop is
                // null. In both cases no loop row is created and no cron check runs.
                var plan = new PlanSchedulings(GuidGenerator.Create(), CurrentTenant.Id)
                {
                    JobId = input.JobId,
                    BeginTime = input.BeginTime,
                    EndTime = input.EndTime,
                    IsLoop = input.IsLoop,
                    Remark = input.Remark,
                    AllowBegin = input.AllowBeginTime,
                    AllowEnd = input.AllowEndTime,
                    EarlierWarnMinite = input.EarlierWarnMinite,
                    IsStartNow = input.StartNow,
                    State = input.StartNow ? PlanJobItemState.UnStart : PlanJobItemState.UnSend,
                    DepartmentId = input.DepartmentIdAndUserIds.DepartMentId,
                    UserId = string.Join(",", input.DepartmentIdAndUserIds.UserIds ?? new Guid[] { }),
                    Name = input.Name,
                    GttTaskId = input.GttTaskId
                };

                await _planJobManager.CreatePlan(plan, input.PriorityLevel);
            }
        }
        
       




        /// <summary>
        /// 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanManage.DeletePlan)]
        public async Task DeleteJob(DeleteJobInput input)
        {
            // Removes a job only if no other job uses it as ParentId and no plan references it.
            // Both checks run against the database before the delete.
            var job = await _planJobManager.FindJob(input.JobId);
            
            //存在子节点，不能删除
            if (await (await _planJobRepository.GetQueryableAsync()).Where(m => m.ParentId == input.JobId).AnyAsync())
            {
                throw new UserFriendlyException($"{L["HasChildNode"]},{L["CannotDelete"]}");
            }
            
            //存在计划不能删除
            if (await (await _planSchedulingsRepository.GetQueryableAsync()).Where(m => m.JobId == input.JobId).AnyAsync())
            {
                throw new UserFriendlyException($"{L["DataHasUsed"]},{L["CannotDelete"]}");
            }

            await _planJobRepository.DeleteAsync(job);
        }
        
        /// <summary>
        /// 查看任务-----（查询所有任务）
        /// </summary>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanManage.LookPlanList)]
        public async Task<IList<PlanJobDto>> GetAllPlanJob()
        {
            // Loads every job and every work item into memory, then matches work items to jobs by
            // JobId in a loop. Accessory metadata is fetched once per job.
            var plans = await _planJobRepository.GetListAsync();
            var result = ObjectMapper.Map<List<PlanJob>, List<PlanJobDto>>(plans);
            var procedures = await _planJobWorkItemRepository.GetListAsync();
            foreach (var item in result)
            {
                item.ProcedureIds = procedures.Where(m => m.JobId == item.Id).Select(m => m.ProcedureId).ToList();
                item.AccessoryList = await GetAccessories(item.Accessory);
            }
            return result;
        }

        /// <summary>
        /// 获取附件url 和 name
        /// </summary>
        /// <param name="accessoryIds"></param>
        /// <returns></returns>
        private async Task<List<object>> GetAccessories(string accessoryIds)
        {
            // A null or empty accessory string returns an empty list without calling the upload
            // manager. Otherwise the ids are split with ',' and ';' as separators, and each file
            // is projected to an anonymous object whose url is the file's RealPath.
            if (!accessoryIds.IsNullOrEmpty())
            {
                var list = UploadFileHelper.GetFileIds(accessoryIds, ',', ';');
                return (await _uploadFileManager.GetList(list.ToArray())).Select(f => new
                {
                    f.FileName,
                    f.FileSize,
                    f.InstanceId,
                    f.FileType,
                    url = f.RealPath
                }).ToList<object>();
            }

            return new List<object>();
        }




        /// <summary>
        /// 根据日期查找执行日程
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanSchedulingProgress.LookPlanSchedulingProgress)]
        public async Task< IList<PlanJobStateOutput>> GetPlanByDate(GetPlanInput input)
        {
            // Plan-level rows come first, then temp-state rows sorted by BeginTime are appended.
            // Temp ids already carried by plan rows are passed as excludeTempIds so the same
            // occurrence does not appear twice.
            var result = await GetPlanStateByDate(input.BeginDate, input.EndDate, input.JobId,input.HideCancel,input.OnlySelf,input.DepartmentId);
            var list = result.Where(m => m.TempId.HasValue).Select(m=>m.TempId!.Value).ToList();
            var tempStateList = await GetPlanTempStateByDate(input.BeginDate,list, input.EndDate, input.JobId,input.OnlySelf,input.DepartmentId);
            tempStateList = tempStateList.OrderBy(m => m.BeginTime).ToList();
            // This query is deferred. It runs once per item inside the loop below, after AddRange,
            // so the JobId list it captures includes the appended temp rows' jobs as well.
            var worlItems = (await _planJobWorkItemRepository.GetQueryableAsync())
                .Where(m => result.Select(r => r.JobId).Contains(m.JobId));
            result.AddRange(tempStateList);
            foreach (var item in result)
            {
                item.ProcedureIds = worlItems
                    .Where(m => m.JobId == item.JobId)
                    .Select(m => new ProcedureItemOutput
                    {
                        ProcedureId = m.ProcedureId, ProcedureName = m.ProcedureName,
                    }).ToList();
            }
            return result;
        }

        /// <summary>
        /// Returns pending temp-state rows joined with their plan and job, filtered by date, job,
        /// department and, for onlySelf, the caller's three-level units and Executor list.
        /// Department and user names are then filled by separate lookups.
        /// </summary>
        private async Task<IList<PlanJobStateOutput>> GetPlanTempStateByDate(DateTime beginTime,IList<Guid> excludeTempIds, DateTime? endTime = null,Guid? jobId = null,bool onlySelf = false,Guid? departmentId=null)
        {
            List<PlanJobStateOutput> result;
            var query = (await _planSchedulingStateTempRepository.GetQueryableAsync())
                .WhereIf(jobId.HasValue,m=>m.JobId==jobId);
            // A null or empty exclusion list adds no filter, so every temp row is a candidate.
            if (!excludeTempIds.IsNullOrEmpty())
            {
                query = query.Where(m => !excludeTempIds.Contains(m.Id));
            }
            if (departmentId.HasValue)
            {
                query = query.Where(m => m.DepartmentId == departmentId.Value);
            }
            
            if (onlySelf)
            {
                
                var organizationUnits = await GetUserOrganizationsIdsForThreeLevelAsync();
                // For onlySelf, the temp's DepartmentId must be one of the caller's units up to
                // two levels above them, and Executor, split on commas, must contain the caller's
                // id. An anonymous caller is compared against an empty string.
                query = query.Where(m => organizationUnits.Select(o => o.Id).Contains(m.DepartmentId) && m.Executor.Split(",").Contains(CurrentUser.Id.ToString()??""));
            }

            // Rows must begin after now and on or after beginTime's date, and on or before
            // endTime's date when one is given. When beginTime's date is today or earlier, they
            // are also capped at today. Example: from yesterday to next week at 10:00 yields only
            // today's rows after 10:00, while from tomorrow yields tomorrow through endTime.
            var stateList = await (from plan in await _planSchedulingsRepository.GetQueryableAsync()
                    join job in await _planJobRepository.GetQueryableAsync() on plan.JobId equals job.Id
                    from item in query.Where(m => m.PlanId == plan.Id)
                    select new{ tempState = item, plan,job})
                .WhereIf(endTime.HasValue,m=>m.tempState.BeginTime.Date<=endTime!.Value.Date)
                .WhereIf(beginTime.Date<=DateTime.Now.Date,m=>m.tempState.BeginTime.Date<=DateTime.Now.Date)
                .Where(m=>m.tempState.BeginTime.Date>=beginTime.Date)
                .Where(m=>m.tempState.BeginTime>DateTime.Now)
                .ToListAsync();
            // DepartmentId, UserId, creator and remark come from the plan, accessories from the
            // job, and status from the temp row's own GetIntStatus and GetStatusDisplay. TempId
            // records which temp row produced the item.
            result = stateList.Select(m =>
            {
                var item = ObjectMapper.Map<PlanSchedulingStateTemp, PlanJobStateOutput>(m.tempState);
                item.JobName = m.job.JobName;
                item.DepartmentId = m.plan.DepartmentId;
                item.DepartmentName = "";
                item.UserId = m.plan.UserId;
                item.UserName = "";
                item.ProcedureIds = new List<ProcedureItemOutput>();
                item.CreatorId = m.plan.CreatorId;
                item.Creator = "";
                item.CreationTime = m.plan.CreationTime;
                item.Status = item.GetIntStatus();
                item.Remark = m.plan.Remark;
                item.StatusDisplay = item.GetStatusDisplay();
                item.TempId = m.tempState.Id;
                item.Accessory = m.job.Accessory;
                return item;
            }).ToList();
            foreach (var item in result)
            {
                item.AccessoryList = await GetAccessories(item.Accessory);
            }
            // One department lookup runs per row, including repeats of the same department. The
            // later FirstOrDefault takes the first match by id, and a department that is not found
            // leaves DepartmentName null.
            var departments = new List<HdOrganizationUnitWithDetailsDto>();
            foreach (var item in result)
            {
                departments.Add(await _organizationUnitAppService.GetAsync(item.DepartmentId));
            }

            foreach (var item in result)
            {
                item.DepartmentName = departments.FirstOrDefault(m => m.Id == item.DepartmentId)?.DisplayName;
            }

            // Users for every row are pooled first. Each row's UserName then keeps the pooled
            // users whose id text appears inside the row's comma-joined UserId, removes duplicates
            // by id, and joins Surname+Name with commas.
            var users = new List<UserData>();
            foreach (var item in result)
            {
                users.AddRange(await GetUserDataByDepartIdAndUserIdstr(item.DepartmentId, item.UserId));
            }

            foreach (var item in result)
            {
                item.UserName = string.Join(",",users.Where(t => item.UserId.Contains(t.Id.ToString())).DistinctBy(t => t.Id).Select(t => t.Surname+t.Name));
            }
            return result;
        }
        
        /// <summary>
        /// Returns plan rows whose Status is not 1, starting on or after dateTime's date and, when
        /// given, no later than endDate's date. Cancelled plans are hidden unless hideCancel is
        /// false, and the results carry the mapped status codes plus department and user names.
        /// </summary>
        private async Task<List<PlanJobStateOutput>> GetPlanStateByDate(DateTime dateTime,DateTime? endDate = null,Guid? jobId = null, bool hideCancel=true,bool onlySelf = false,Guid? departmentId=null)
        {
            var planQuery = (await _planSchedulingsRepository.GetQueryableAsync())
                .WhereIf(jobId!=null,m=>m.JobId==jobId)
                .WhereIf(departmentId.HasValue,m=>m.DepartmentId==departmentId);
            if (onlySelf)
            {
                var organizationUnits = await GetUserOrganizationsIdsForThreeLevelAsync();
                // && binds tighter than ||, so a plan passes when Status is 0, or when its
                // department is among the caller's three-level units and its UserId list contains
                // the caller's id.
                planQuery = planQuery.Where(m =>
                    (m.Status == 0 || organizationUnits.Select(o => o.Id).Contains(m.DepartmentId)
                                   && m.UserId.Split(",").Contains(CurrentUser.Id.ToString() ?? "")));
            }

            var stateList = await (from plan in planQuery
                    join job in await _planJobRepository.GetQueryableAsync() on plan.JobId equals job.Id
                    where plan.Status !=1&&plan.BeginTime.Date>=dateTime.Date 
                    select new
                    {
                        item = plan, job
                    })
                .WhereIf(endDate.HasValue,m=>m.item.BeginTime.Date<=endDate!.Value.Date)
                .WhereIf(hideCancel,m=>m.item.State!=PlanJobItemState.Cancel)
                .ToListAsync();
            var result = stateList.Select(m =>
            {
                var item = ObjectMapper.Map<PlanSchedulings, PlanJobStateOutput>(m.item);
                item.JobName = m.job.JobName;
                item.TenantId = m.item.TenantId;
                item.DepartmentId = m.item.DepartmentId;
                item.DepartmentName = "";
                item.UserId = m.item.UserId;
                item.UserName = "";
                item.ProcedureIds = new List<ProcedureItemOutput>();
                item.CreatorId = m.item.CreatorId;
                item.Creator = "";
                item.CreationTime = m.item.CreationTime;
                // State maps to Status codes: UnStart gives 3, UnSend gives 2, and any other state
                // gives 4. Cancel then overrides to 5 and Invalid to 99, so a cancelled plan ends
                // as 5 rather than 4.
                item.Status = m.item.State == PlanJobItemState.UnStart
                    ? 3
                    : m.item.State == PlanJobItemState.UnSend
                        ? 2
                        : 4;
                if (m.item.State == PlanJobItemState.Cancel)
                {
                    item.Status = 5;
                }
                else if (m.item.State == PlanJobItemState.Invalid)
                {
                    item.Status = 99;
                }
                // Codes 2, 3, 5 and 99 get a fixed label. Code 4 keeps whatever StatusDisplay the
                // object mapping produced.
                item.StatusDisplay = item.Status switch
                {
                    2 => "未发布",
                    3 => "待执行",
                    5 => "已作废",
                    99 => "失效",
                    _ => item.StatusDisplay
                };
                item.Accessory = m.job.Accessory;
                return item;
            }).ToList();
            foreach (var item in result)
            {
                item.AccessoryList = await GetAccessories(item.Accessory);
            }
            // Department and user names are filled the same way as for temp rows: one lookup per
            // row, then matching by id and by substring of the UserId text.
            var departments = new List<HdOrganizationUnitWithDetailsDto>();
            foreach (var item in result)
            {
                departments.Add(await _organizationUnitAppService.GetAsync(item.DepartmentId));
            }

            foreach (var item in result)
            {
                item.DepartmentName = departments.FirstOrDefault(m => m.Id == item.DepartmentId)?.DisplayName;
            }
            var users = new List<UserData>();
            foreach (var item in result)
            {
                users.AddRange(await GetUserDataByDepartIdAndUserIdstr(item.DepartmentId, item.UserId));
            }
            foreach (var item in result)
            {
                item.UserName = string.Join(",",users.Where(t => item.UserId.Contains(t.Id.ToString())).DistinctBy(t => t.Id).Select(t => t.Surname+t.Name));
            }
            return result;
        }

        /// <summary>
        /// 获取计划实施详情
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PlanJobDetailDto> GetPlanDetail(GetPlanDetailInput input)
        {
            // The state row is looked up by TempId only when a TempId is given. With no state row,
            // status and times come from the temp row; otherwise they come from the state row.
            var jobState = input.TempId.HasValue
                ? (await _planSchedulingStateRepository.GetQueryableAsync())
                    .Where(t => t.TempId == input.TempId).FirstOrDefault()
                : null;
            
            PlanSchedulingStateTemp? tempState=null;
            int status = 0;
            string statusDisplay = "";
            if (input.TempId.HasValue)
            {
                tempState = await _planSchedulingStateTempRepository.GetAsync(input.TempId.Value);
            }
            // No state row means the occurrence has not been started, so the temp row is read
            // again and its status string supplies status and label.
            if (jobState is null)
            {
                tempState = await _planSchedulingStateTempRepository.GetAsync(input.TempId.Value);
                var tmpRes = tempState.GetStatusDisplay();
                // GetStatusDisplay returns "code:label", as in the "3:待执行" fallback used further
                // down. The number before the first colon becomes Status, and the text between the
                // first and second colon becomes StatusDisplay.
                status = int.Parse(tmpRes.Split(":")[0]);
                statusDisplay = tmpRes.Split(":")[1];
            }
            else
            {
                var tmpRes = jobState.GetStatusDisplay();
                status = int.Parse(tmpRes.Split(":")[0]);
                statusDisplay = tmpRes.Split(":")[1];
            }
            var job = await _planJobManager.FindJob(input.JobId);
            if (job==null)
            {
                throw new UserFriendlyException("没有找到对应的job");
            }
            // The job's type supplies JobTypeCode and JobTypeName. The job and the plan must both
            // exist, or a user-friendly exception stops the call.
            var jobType = await _planJobTypeRepository.FindAsync(t => t.Id == job.TaskType, true);

            
            var jobPlan = await _planSchedulingsRepository.FindAsync(t => t.Id == input.PlanId, true);
            if (jobPlan == null)
            {
                throw new UserFriendlyException("没有找到对应的job计划");
            }
            // Work items are the job's items. When StateId is given, only items stamped with that
            // state by PlanComplete are kept, which shows the workflow results recorded for that
            // run.
            var workItems = await (await _planJobWorkItemRepository.GetQueryableAsync())
                .Where(m => m.JobId == job.Id)
                .WhereIf(input.StateId.HasValue,e=>e.StateId==input.StateId!.Value)
                .ToListAsync();
            // BeginTime and EndTime prefer the state row's values and fall back to the temp row's.
            // PlanPriorityLevel comes only from the temp row.
            var result = new PlanJobDetailDto
            {
                JobTypeCode = jobType.JobTypeCode,
                JobTypeName = jobType.Name,
                PlanId = input.PlanId,
                StateId = input.StateId,
                TempId = input.TempId,
                JobName = job.JobName,
                JobId = job.Id,
                TenantId = job.TenantId,
                Desc = job.Desc,
                BeginTime = jobState?.BeginTime ?? tempState.BeginTime,
                EndTime = jobState?.EndTime ?? tempState.EndTime,
                DepartmentId = jobPlan.DepartmentId,
                DepartmentName = "",
                UserId = jobPlan.UserId,
                UserName = "",
                Remark = jobPlan.Remark,
                ProcedureIds = workItems
                    .Select(m => new ProcedureItemOutput
                        {ProcedureId = m.ProcedureId, ProcedureName = m.ProcedureName, WorkflowStatus = m.WorkflowStatus})
                    .ToList(),
                Status = status,//0:todo  1:doing 2:done
                StatusDisplay = statusDisplay,
                JobDes = job.Desc,
                PlanPriorityLevel = tempState?.PriorityLevel
            }; 
            await _uploadFileManager.GetList(UploadFileHelper.GetFileIds(job.Accessory).ToArray());
            result.Accessory = job.Accessory;
            var dept = await _organizationUnitAppService.GetAsync(jobPlan.DepartmentId);
            result.DepartmentName = dept?.DisplayName;
            var users = new List<UserData>();
            users = (await GetUserDataByDepartIdAndUserIdstr(jobPlan.DepartmentId, jobPlan.UserId)).ToList();
            result.UserName = string.Join(",",users.Select(t => t.Surname+t.Name)).TrimEnd(',');
            // Job records are matched by StateTempId, the key SubmitJobRecord writes. Each
            // record's user name is then looked up one record at a time.
            var records=await (await _planJobRecordRepository.GetQueryableAsync())
                .Where(m=>m.StateTempId==input.TempId).ToListAsync();
            result.UserRecords = ObjectMapper.Map<List<PlanJobRecord>, List<PlanJobRecordDto>>(records);
            if (result.UserRecords.Count>0)
            {
                foreach (var r in result.UserRecords)
                {
                    var user = await _userMapper.FindByIdAsync(r.UserId);
                    r.UserName = user?.Surname + user?.Name;
                }
            }

            // Actual start and completion times exist only once a state row does; before the
            // occurrence starts, both are null.
            result.ActualStartTime = jobState?.BeginTimeReal;
            result.ActualCompleteTime = jobState?.CompleteTime;
            return result;
        }

        /// <summary>
        /// 标记完成
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task PlanComplete(PlanCompleteInput input)
        {
            // Marks an occurrence finished. The state row must already exist for the temp id, and
            // the caller must be a duty person for its plan according to IsDutyPerson. The state
            // and every listed work item are then updated inside the unit of work.
            var user = CurrentUser;
            var state =
                await _planSchedulingStateRepository.FindAsync(t => t.TempId == input.StateTempId, true);
            if (state == null)
            {
                throw new UserFriendlyException("StateTempId参数错误");
            }
            //验证是否可执行该计划
            if (!(await _planJobManager.IsDutyPerson(user.Id, state.PlanId)))
            {
                throw new UserFriendlyException("当前用户不可以标记当前计划");
            }

            // Status becomes Finished and CompleteTime is set to local now. Finisher and
            // FinisherId come from the current user, and a null Executor is stored as an empty
            // string.
            state.Status = PlanJobStateStatus.Finished;
            state.CompleteTime = DateTime.Now;
            state.Finisher = user.UserName;
            state.FinisherId = user.Id;
            state.Executor =input.Executor??"";
            await _planSchedulingStateRepository.UpdateAsync(state);
            //步骤
            foreach (var item in input.WorkflowResult)
            {
                // Each WorkflowId must parse as a Guid, or Guid.Parse throws, and it must match a
                // work item of the same job. An unknown id throws and ends the unit of work before
                // it completes.
                var workItem = await _planJobWorkItemRepository.FirstOrDefaultAsync(t =>
                    t.JobId == state.JobId && t.ProcedureId == Guid.Parse(item.WorkflowId));
                if (workItem == null)
                {
                    throw new UserFriendlyException("WorkflowId参数错误");
                }
                workItem.WorkflowStatus = item.WorkflowStatus;
                workItem.WorkflowIdentity = item.workflowIdentity;
                workItem.StateId = state.Id;
                await _planJobWorkItemRepository.UpdateAsync(workItem);
            }
        }
        
        /// <summary>
        /// 保存作业记录
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task SubmitJobRecord(JobRecordInput input)
        {
            // Inserts one record per submitted item, each stamped with the caller's id and local
            // now. When the caller has no id, the loop inserts nothing and no error is raised.
            var user = CurrentUser;
            foreach (var item in input.Items)
            {
                if (user.Id != null)
                    await _planJobRecordRepository.InsertAsync(new PlanJobRecord(GuidGenerator.Create(),CurrentTenant.Id)
                    {
                        StateTempId = input.StateTempId,
                        Content = item.Content,
                        WorkItemId = item.WorkItemId,
                        UserId = user.Id.Value,
                        RecordTime = DateTime.Now
                    });
            }
        }

        /// <inheritdoc />
        [Authorize(PlanSchedulingPermissions.PlanManage.UpdatePlan)]
        public async Task UpdateJob(UpdateJobInput input)
        {
            // Overwrites name, labels, task type and description. With IsDailyScheduling, TaskType
            // takes the Daily type's id, which must already exist from CreateJob or GetJobTypes;
            // otherwise input.TaskType must have a value.
            var job = await _planJobManager.FindJob(input.JobId);
            job.JobName = input.JobName;
            job.Labels = input.Labels;
            var dailyScheduling = (await _planJobTypeRepository.GetQueryableAsync())
                .FirstOrDefault(t => t.JobTypeCode == JobTypeCode.Daily);
            job.TaskType = input.IsDailyScheduling ? dailyScheduling.Id : input.TaskType.Value;
            job.Desc = input.Desc;
            if (!input.Accessory.IsNullOrEmpty())
            {
                job.Accessory = input.Accessory;
            }
            await _planJobRepository.UpdateAsync(job);

            // An empty ProcedureIds list keeps the existing work items. A non-empty list deletes
            // all of the job's items and inserts new ones, which also drops any StateId or
            // WorkflowIdentity recorded by PlanComplete.
            if (input.ProcedureIds.Any())
            {
                //删除作业下的所有步骤
                await _planJobWorkItemRepository.DeleteAsync(m => m.JobId == job.Id);
                foreach (var item in input.ProcedureIds)
                {
                    var entity =
                        new PlanJobWorkItem(GuidGenerator.Create(), CurrentTenant.Id, item.WorkflowStatus)
                        {
                            JobId = job.Id, ProcedureId = item.ProcedureId, ProcedureName = item.ProcedureName
                        };
                    await _planJobWorkItemRepository.InsertAsync(entity);
                }
            }
        }

        /// <summary>
        /// 根据StateTempId 删除计划
        /// </summary>
        /// <param name="tempStateId"></param>
        [Authorize(PlanSchedulingPermissions.PlanSchedulingProgress.RemovePlanScheduling)]
        public async Task RemovePlanByTempStateId(Guid tempStateId)
        {
            //取消
            var user = CurrentUser;
            // Cancels one occurrence. The temp row must exist, and for a temp whose BeginTime has
            // already passed, no state row may exist.
            var tempState = await (await _planSchedulingStateTempRepository.GetQueryableAsync()
                ).Where(m => m.Id == tempStateId)
                .FirstOrDefaultAsync();
            if (tempState == null)
            {
                throw new UserFriendlyException("排程不存在！");
            }

            // Only past-due temps are deleted here, since a state row would mean the run already
            // started. Future temps are left for the manager's CancelPlan.
            if (tempState.BeginTime < DateTime.Now)
            {
                var state = await (await _planSchedulingStateRepository.GetQueryableAsync())
                    .Where(m => m.TempId == tempStateId)
                    .FirstOrDefaultAsync();
                if (state != null)
                {
                    throw new UserFriendlyException("排程已经启动！");
                }
                //下发临时状态的，删除
                await _planSchedulingStateTempRepository.DeleteAsync(tempState);
            }

            
            // CancelPlan runs for past and future temps alike, after any local delete, and
            // receives the caller's name, id and tenant.
            await _planJobManager.CancelPlan(tempStateId, user.UserName, user.Id,CurrentTenant.Id);
        }

        /// <summary>
        /// 作废全部
        /// </summary>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.CancelPlanScheduling)]
        public async Task CancelAll(Guid planId)
        {
            // Cancels a whole plan in one explicit unit of work. Each temp row of the plan and its
            // job becomes an Invalid state row, its Hangfire job is deleted, the temp row is
            // removed, and finally the plan is set to Cancel. An unknown planId returns without
            // changes.
            using (var unit = _unitOfWorkManager.Begin())
            {
                var user = CurrentUser;
                var plan = await _planSchedulingsRepository.FirstOrDefaultAsync(t => t.Id == planId);
                if (plan == null)
                {
                    return;
                }

                var temp = await (await _planSchedulingStateTempRepository.GetQueryableAsync()
                    ).Where(m => m.PlanId == planId && m.JobId == plan.JobId)
                    .ToListAsync();
                foreach (var item in temp)
                {
                    // A blank BackgroundJobId means no Hangfire job is scheduled for this temp, so
                    // only the database rows change.
                    if (!string.IsNullOrWhiteSpace(item.BackgroundJobId))
                    {
                        BackgroundJob.Delete(item.BackgroundJobId);
                    }

                    // The Invalid record keeps the temp's BeginTime and TempId so it can still be
                    // matched to the occurrence. EndTime is set to now and CompleteTime to null.
                    var state = new PlanSchedulingState(GuidGenerator.Create(), CurrentTenant.Id)
                        {
                            PlanId = item.PlanId,
                            JobId = item.JobId,
                            BeginTime = item.BeginTime,
                            EndTime = DateTime.Now,
                            TempId = item.Id,
                            CompleteTime = null,
                            Status = PlanJobStateStatus.Invalid,
                            Finisher = CurrentUser.UserName,
                            FinisherId = CurrentUser.Id,
                            Executor = string.Empty
                        };
                    await _planSchedulingStateRepository.InsertAsync(state);
                    //删除临时状态
                    await _planSchedulingStateTempRepository.DeleteAsync(item);
                }
                // The plan state changes only after every temp is converted. CompleteAsync then
                // saves the whole set together.
                plan.State = PlanJobItemState.Cancel;
                await _planSchedulingsRepository.UpdateAsync(plan);
                await unit.CompleteAsync();
            }
        }

        /// <summary>
        /// 执行计划
        /// </summary>
        /// <returns></returns>
        public async Task<PlanStateDto> StartPlan(StartPlanInput input)
        {
            // The manager starts the occurrence first; the state row it creates is then read back
            // by TempId. If no row exists afterwards, the method returns null.
            await _planJobManager.StartPlanByTempStateAsync(input.TempId, input.HandUserId);
            var planState = await _planSchedulingStateRepository.FirstOrDefaultAsync(m => m.TempId == input.TempId);
            if (planState == null) return null;
            var executor = planState.Executor;
            var statusDisplay = planState.GetStatusDisplay();
            var planStateDto = ObjectMapper.Map<PlanSchedulingState, PlanStateDto>(planState);
            // The status string has the form "code:label". The code becomes Status and the label
            // becomes StatusDisplay.
            planStateDto.Status = int.Parse(statusDisplay.Split(":")[0]);
            planStateDto.StatusDisplay = statusDisplay.Split(":")[1];;
            planStateDto.Executor = executor;

            return planStateDto;
        }

        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.LaunchPlanScheduling)]
        public async Task SendPlanBatch(SendPlanBatchInput input)
        {
            // With JobId, only that job's UnSend plans are sent, and nothing happens if the job is
            // not found. Without JobId, every UnSend plan in the repository is sent. SendPlan is
            // called per plan, so one plan whose start time has passed throws and stops the
            // remaining sends.
            if (input.JobId.HasValue)
            {
                var job = await _planJobManager.FindJob(input.JobId.Value);
                if (job != null)
                {
                    var list = await (await _planSchedulingsRepository.GetQueryableAsync())
                        .Where(m => m.JobId == input.JobId && m.State == PlanJobItemState.UnSend)
                        .Select(m => m.Id)
                        .ToListAsync();
                    foreach (var item in list)
                    {
                        await SendPlan(new SendPlanInput { PlanId = item });
                    }
                }
                
            }
            else
            {
                var list = await (await _planSchedulingsRepository.GetQueryableAsync())
                    .Where(m =>  m.State == PlanJobItemState.UnSend)
                    .Select(m => m.Id)
                    .ToListAsync();
                foreach (var item in list)
                {
                    await SendPlan(new SendPlanInput { PlanId = item });
                }
            }
        }


        /// <summary>
        ///  取消指定状态
        /// </summary>
        /// <param name="input"></param>
        [UnitOfWork]
        public async Task CancelPlanState(CancelPlanStateInput input)
        {
            // An unknown StateId is ignored. A found state row becomes Cancel without touching its
            // temp row or plan.
            var planState = await _planSchedulingStateRepository.FirstOrDefaultAsync(t => t.Id == input.StateId);
            if (planState is not null)
            {
                planState.Status = PlanJobStateStatus.Cancel;
                await _planSchedulingStateRepository.UpdateAsync(planState);
            }
        }

        /// <summary>
        ///  获取作业类型列表
        /// </summary>
        /// <returns></returns>
        public async Task<List<NameValueDto<Guid>>> GetJobTypes()
        {
            // Makes sure the Procedure, Text and Daily types exist before listing, each inserted
            // with autoSave only if absent. Running it twice adds nothing the second time.
            if (! (await _jobTypeRepository.GetQueryableAsync()).Any(t => t.JobTypeCode == JobTypeCode.Procedure))
            {
                //作业流程
                await _jobTypeRepository.InsertAsync(new PlanJobType(GuidGenerator.Create(), CurrentTenant.Id)
                {
                    Name = "作业流程"
                        ,JobTypeCode = JobTypeCode.Procedure
                }, true);
            }
        
            if (! (await _jobTypeRepository.GetQueryableAsync()).Any(t => t.JobTypeCode == JobTypeCode.Text))
            {
                //文本
                await _jobTypeRepository.InsertAsync(new PlanJobType(GuidGenerator.Create(), CurrentTenant.Id)
                {
                    Name = "文本"
                    ,JobTypeCode = JobTypeCode.Text
                }, true);
            }

            if (! (await _jobTypeRepository.GetQueryableAsync()).Any(t => t.JobTypeCode == JobTypeCode.Daily))
            {
                //日程
                await _jobTypeRepository.InsertAsync(new PlanJobType(GuidGenerator.Create(), CurrentTenant.Id)
                {
                    Name = "日程"
                    ,JobTypeCode = JobTypeCode.Daily
                }, true);
            }
            var tenant = CurrentTenant;
            // Only types whose TenantId equals the current tenant's id are returned, projected to
            // name and id.
            return await (await _jobTypeRepository.GetQueryableAsync())
                .Where(m=>m.TenantId==tenant.Id)
                .Select(m => new NameValueDto<Guid> { Name = m.Name, Value = m.Id })
                .ToListAsync();
        }

        /// <summary>
        /// 获取计划组
        /// </summary>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanGroupManage.LookPlanGroup)]
        public async Task<List<PlanJobGroupOutput>> GetPlanJobGroups()
        {
            // Groups are filtered by the current tenant's id and returned flat with ParentId, so
            // callers build the tree themselves.
            var tenant = CurrentTenant;
            return await (await _planJobGroupRepository.GetQueryableAsync())
                .Where(m=>m.TenantId==tenant.Id)
                .Select(m=>new PlanJobGroupOutput(m.Name,m.Id,m.ParentId))
                .ToListAsync();
        }
        /// <summary>
        /// 创建作业类型
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task<Guid> CreateJobType(string name)
        {
            var tenant = CurrentTenant;
            // No JobTypeCode is set, so this type matches none of the seeded codes. The id comes
            // from Guid.NewGuid rather than GuidGenerator.
            var jobType = new PlanJobType(Guid.NewGuid(), CurrentTenant.Id)
            {
                TenantId = tenant.Id,
                Name =name
            };
            var tmp= await _jobTypeRepository.InsertAsync(jobType);
            return tmp.Id;
        }
        /// <summary>
        /// 获取作业记录
        /// </summary>
        /// <param name="stateTempId"></param>
        /// <returns></returns>
        public async Task<List<PlanJobRecordDto>> GetWorkRecords(Guid stateTempId)
        {
            // Records for one occurrence, keyed by StateTempId. Each record triggers its own user
            // lookup, even when the same user appears several times.
            var records = await (await _planJobRecordRepository.GetQueryableAsync())
                .Where(m=>m.StateTempId==stateTempId)
                .ToListAsync();
            var result = ObjectMapper.Map<List<PlanJobRecord>, List<PlanJobRecordDto>>(records);
            var recordUsers = new List<UserData>();
            if (result.Count > 0)
            {
                foreach (var r in result.Select(r => r.UserId))
                {
                    recordUsers.Add(await _userMapper.FindByIdAsync(r));
                }
            }
            // The null-conditional u?.Id lets lookups that found no user stay in the list. A
            // record whose user is missing gets a null UserName.
            result.ForEach(r => r.UserName = recordUsers.Where(u => u?.Id == r.UserId).Select(u => u.Surname + u.Name).FirstOrDefault());
            return result;
        }

        /// <summary>
        /// 作业计划分配到分组
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        public async Task AddOrUpdateJobsGroup(AddOrUpdateJobsGroupInput input)
        {
            // Moves a job into a group and clears ParentId, so it stops being a child job. There
            // is no UpdateAsync call, so the change is saved only through the unit of work's
            // tracking of the entity FindJob returned. An unknown JobId is ignored.
            var job = await _planJobManager.FindJob(input.JobId);
            if (job == null)
            {
                return;
            }
            job.GroupId = input.GroupId;
            job.ParentId = null;
        }
       
        /// <summary>
        /// 添加或修改作业分组
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanGroupManage.AddOrUpdatePlanGroup)]
        [UnitOfWork]
        public async Task<PlanJobGroupOutput> AddOrUpdatePlanJobGroup(AddPlanJobGroupInput input)
        {
            var tenant = CurrentTenant;
            // A null or Guid.Empty Id means add, and anything else means update. On add, the name
            // must be unique within the current tenant and GttProjectId is stored. On update, only
            // Name and ParentId change.
            if (input.Id==null||input.Id==Guid.Empty)
            {
                //add
                var checkSameName = await _planJobGroupRepository.FirstOrDefaultAsync(m => m.TenantId == tenant.Id && input.Name == m.Name);
                if (checkSameName != null)
                {
                    throw new UserFriendlyException($"名称【{input.Name}】的分组已经存在！");
                }
                var entity = new PlanJobGroup(GuidGenerator.Create(), CurrentTenant.Id)
                    {
                        Name = input.Name, ParentId = input.ParentId, TenantId = CurrentTenant.Id
                    };
                entity.GttProjectId = input.GttProjectId;
                var tmp= await _planJobGroupRepository.InsertAsync(entity);
                return new PlanJobGroupOutput(input.Name, tmp.Id,entity.ParentId);
            }
            else
            {
                //update
                var entity = await _planJobGroupRepository.FirstOrDefaultAsync(m => m.TenantId == tenant.Id && m.Id == input.Id);
                if (entity == null)
                {
                    throw new UserFriendlyException("分组不存在！");
                }
                // On update, the name must not be used by any other group id. The query has no
                // explicit tenant condition, unlike the add branch.
                if ((await _planJobGroupRepository.GetQueryableAsync()).Any(m=>m.Id!=input.Id&& m.Name == input.Name))
                {
                    throw new UserFriendlyException($"名称【{input.Name}】的分组已经存在！");
                }
                entity.Name = input.Name;
                entity.ParentId = input.ParentId;
                await _planJobGroupRepository.UpdateAsync(entity);
                return new PlanJobGroupOutput(input.Name, entity.Id,entity.ParentId);
            }
        }
        /// <summary>
        /// 删除作业分组
        /// </summary>
        /// <param name="id"></param>
        [Authorize(PlanSchedulingPermissions.PlanGroupManage.DeletePlanGroup)]
        public async Task RemovePlanJobGroup(Guid id)
        {
            var tenant = CurrentTenant;
            // Removes a group only if it belongs to the current tenant. A missing id is silently
            // ignored, and jobs pointing to the group are not changed here.
            var planJobGroup =await _planJobGroupRepository.FirstOrDefaultAsync(m => m.TenantId == tenant.Id && m.Id == id);
            if (planJobGroup != null)
            {
                await _planJobGroupRepository.DeleteAsync(planJobGroup);
            }
        }
        
        /// <summary>
        /// 分页获取计划列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.GetPlanSchedulingList)]
        public async Task<PagedResultDto<PlanJobOutput>> GetPlanList(GetPlanListInput input)
        {
            var result = new PagedResultDto<PlanJobOutput>();
            // Loads all plans of the job into memory, newest first. The joins with jobs, job types
            // and departments then run in memory, with left joins so a missing type or department
            // leaves null fields instead of dropping the plan.
            var dataList = (await _planSchedulingsRepository.GetQueryableAsync())
                .Where(m=>m.JobId==input.JobId)
                .OrderByDescending(m=>m.CreationTime)
                .ToList();
            var query = dataList;
            var listQuery = (from item in query
                join job in (await _planJobRepository.GetQueryableAsync()).Where(t => true)
                        .OrderByDescending(c => c.CreationTime)
                    on item.JobId equals job.Id
                select new {item, job});
            var planJobTypes = (await _jobTypeRepository.GetQueryableAsync()).Where(t => true)
                .ToList();
            var departList = (await _organizationUnitAppService.GetListAllAsync())
                .Items;
            var listQueryDepartmentTypes = (from d in listQuery
                join jobtype in planJobTypes
                    on d.job.TaskType equals jobtype.Id into jobtypejoin
                from u in jobtypejoin.DefaultIfEmpty()
                join dept in departList
                    on d.item.DepartmentId equals dept.Id into joins
                from deptGrp in joins.DefaultIfEmpty()
                select new {item = d.item, job = d.job, dept = deptGrp, u});
            // Paging uses Skip and Take on the joined sequence, and TotalCount calls Count on the
            // same deferred sequence, so the joins run a second time to count.
            var resTemp = listQueryDepartmentTypes
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToList();
            result.TotalCount = listQueryDepartmentTypes.Count();
            
                
            var list = new List<PlanJobOutput>();
            //打通状态
            foreach (var item in resTemp)
            {
                var job = item.job;
                var plan = item.item;
                UserData creatoruser;
                if (item.item.CreatorId.HasValue)
                {
                    //创建者 
                    creatoruser = await _userMapper.FindByIdAsync(item.item.CreatorId.Value)??new UserData();
                }
                else
                {
                    creatoruser = new UserData();
                }
                
                var planUsers= await GetUserDataByDepartIdAndUserIdstr(item.item.DepartmentId, item.item.UserId);

                var dto= new PlanJobOutput
                {
                    JobId = job.Id,
                    JobName = job.JobName,
                    PlanId = plan.Id,
                    State = (int)plan.State,
                    Creator = creatoruser.Surname+creatoruser.Name,
                    CreationTime = plan.CreationTime,
                    DepartmentId = item.item.DepartmentId,
                    DepartmentDisplay = item.dept?.DisplayName,
                    UserId = item.item.UserId,
                    UserName =string.Join(",",planUsers.Select(t => t.Surname+t.Name)).TrimEnd(','),
                    JobTypeId = item.u?.Id??null,
                    JobTypeName = item.u?.Name??null,
                    JobTypeCode = item.u?.JobTypeCode??null,
                    PlanName = item.item.Name,
                    Remark = item.item.Remark
                };
                // Only plans whose numeric State is at least 1 ask the manager for execution
                // history. Item1 is the last state row, giving LastExecutionTime, and Item2 is the
                // next execution time.
                if (dto.State >= 1)
                {
                    //判断最近一次计划开始时间
                    var lastStateDetail = await _planJobManager.GetPlanLastDetail(dto.PlanId);
                    dto.LastExecutionTime = lastStateDetail.Item1?.BeginTime;
                    dto.NextExecutionTime = lastStateDetail.Item2;
                }

                list.Add(dto);
            }

            result.Items = list;
            return result;
        }

        /// <summary>
        /// 发布计划
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [UnitOfWork]
        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.LaunchPlanScheduling)]
        public async Task SendPlan(SendPlanInput input)
        {
            // Publishes one plan inside its own unit of work, which is completed explicitly. A
            // missing plan just completes the unit of work, and a plan whose BeginTime has passed
            // is rejected.
            using (var uw = UnitOfWorkManager.Begin())
            {
                var planItem = await _planSchedulingsRepository.FirstOrDefaultAsync(t => t.Id == input.PlanId);
                if (planItem != null)
                {
                    // A past BeginTime blocks publishing, so the plan stays UnSend until it is
                    // edited to a future start.
                    if (planItem.BeginTime< DateTime.Now)
                    {
                        throw new UserFriendlyException("开始时间小于当前时间,请修改开始后重新下发");
                    }
                    
                    planItem.State = PlanJobItemState.UnStart;
                    //发布 执行
                    await _eventBus.PublishAsync(new PlanCreatedEventData()
                    {
                        Id = planItem.Id,
                        PriorityLevel = PriorityLevel.Normal
                    });

                    // For loop plans, the loop row is found by PlanId and the manager creates temp
                    // states from it at Normal priority.
                    if (planItem.IsLoop)
                    {
                        var  loop= await _planSchedulingLoopRepository.FindAsync(t => t.PlanId == planItem.Id, true);
                        
                        //循环，创建状态
                       await _planJobManager.CreatePlanTempStateByLoop(loop.Id, PriorityLevel.Normal);
                    }
                }

                await uw.CompleteAsync();
            }
        }



        /// <summary>
        /// 修改计划
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.UpdatePlanScheduling)]
        public async Task EditPlan(EditPlanInput input)
        {
            //未选择人员
            if (input.DepartmentIdAndUserIds.UserIds==null || !input.DepartmentIdAndUserIds.UserIds.Any())
            {
                
            //查询下面一级 二级 三级的每一个人 以及 部门
            //获取指定部门的用户
            //获取当前部门nodes
            var node =await _organizationUnitAppService.GetAsync(input.DepartmentIdAndUserIds.DepartMentId);
            // EditPlan applies the same department-depth rule and the same "department or users"
            // requirement as CreatePlan, in the same order.
            var listall = (await _organizationUnitAppService.GetListAllAsync(input.DepartmentIdAndUserIds.DepartMentId)).Items;
            var seconds = listall.Where(t => t.ParentId == node.Id);
            if (seconds.Any())
            {
                //二级部门
                var parentIds = seconds.Select(t => t.Id).ToList();
                var thirds = listall.Where(t => t.ParentId.HasValue && parentIds.Contains(t.ParentId.Value));
                if (thirds.Any())
                {
                    //三级部门
                    var thirdIds = thirds.Select(t => t.Id);
                    if (listall
                        .Where(t => t.ParentId.HasValue && thirdIds.Contains(t.ParentId.Value))
                        .Any())
                    {
                        //超过三级的情况是不被允许的
                        throw new JalrizoUserFriendlyException(_stringLocalizer["DepartWarn"]);
                    }
                } 
            }

            
            }

            //两个都没有选择

            if(input.DepartmentIdAndUserIds.DepartMentId==Guid.Empty)
            {
                //未选择人员
                if (input.DepartmentIdAndUserIds.UserIds == null || !input.DepartmentIdAndUserIds.UserIds.Any())
                {
                    throw new JalrizoUserFriendlyException(_stringLocalizer["PleaseSelectUser"]);
                }
            }

            var planItem = await _planSchedulingsRepository.FirstOrDefaultAsync(t => t.Id == input.PlanId);
            // Turning a plan into a non-loop plan removes its loop row and every temp row,
            // deleting their Hangfire jobs, before the manager applies the new times, department
            // and users.
            if (!input.IsLoop)
            {
                planItem.EarlierWarnMinite = input.EarlierWarnMinite;
                planItem.Name = input.Name;
                //计划类型
                var loop = await _loopRepository.FirstOrDefaultAsync(m => m.PlanId == input.PlanId);
                if (loop != null)
                {
                    await _loopRepository.DeleteAsync(loop);
                }

                var temp = (await _planSchedulingStateTempRepository.GetQueryableAsync()
                    ).Where(t => t.PlanId == input.PlanId);
                // The query is enumerated while rows are deleted one at a time. Any non-null
                // BackgroundJobId, including an empty one, is passed to BackgroundJob.Delete.
                foreach (var item in temp)
                {
                    if (item.BackgroundJobId != null)
                    {
                        BackgroundJob.Delete(item.BackgroundJobId);
                    }
                    await _planSchedulingStateTempRepository.DeleteAsync(item);
                }

                await _planJobManager.EditPlan(input.PlanId, input.BeginTime, input.EndTime,
                    input.DepartmentIdAndUserIds.DepartMentId,
                    input.DepartmentIdAndUserIds.UserIds, input.StartNow, input.Remark);
                planItem.IsLoop = false;
                planItem.AllowBegin = input.AllowBeginTime;
                planItem.AllowEnd = input.AllowEndTime;
            }
            else
            {
                // In the loop branch, plan fields are set directly, UserId is re-joined from the
                // user ids, and existing temp rows are kept. Loop must be present, and the same
                // cron limit as CreatePlan applies.
                planItem.EarlierWarnMinite = input.EarlierWarnMinite;
                planItem.Name = input.Name;
                //计划类型
                planItem.IsLoop = true;
                planItem.BeginTime = input.BeginTime;
                planItem.EndTime = input.EndTime;
                planItem.Remark = input.Remark;
                planItem.DepartmentId = input.DepartmentIdAndUserIds.DepartMentId;
                planItem.UserId = (string.Join(",", input.DepartmentIdAndUserIds.UserIds ?? new Guid[] { }).TrimEnd(','));

                planItem.AllowEnd = input.AllowEndTime;
                planItem.AllowBegin = input.AllowBeginTime;
                planItem.EarlierWarnMinite = input.EarlierWarnMinite;
                
                if (input.Loop==null)
                {
                    throw new UserFriendlyException("出错了");
                }

                var loop = await _loopRepository.FirstOrDefaultAsync(m => m.PlanId == input.PlanId);
                #region Cron校验
                {
                    //cron校验
                    var planstart = new DateTimeOffset(input.BeginTime);
                    IList<DateTimeOffset> listtime = new List<DateTimeOffset>();
                    CronExpression cron = new CronExpression(input.Loop.Mode);
                    var dd = 0;
                    // With an hourly cron, 100 occurrences fit; the 101st within EndTime raises
                    // CronWarn. The loop does not run when EndTime is null.
                    while (input.EndTime is not null && planstart <= input.EndTime)
                    {
                        var nextTime = cron.GetNextValidTimeAfter(planstart);
                        if (nextTime != null)
                        {
                            if (dd >= 100) throw new JalrizoUserFriendlyException(_stringLocalizer["CronWarn"]);
                            listtime.Add(nextTime.Value);
                            planstart = nextTime.Value;
                            dd += 1;
                        }
                        else break;
                    }
                }
                #endregion

                // An existing loop row gets the new dates, cron, hours and allowed windows. With
                // StartNow, the plan becomes UnStart, the event is published, and the manager
                // creates temp states for the loop.
                if (loop != null)
                {
                    loop.BeginDate = input.BeginTime;
                    loop.EndDate = input.EndTime!;
                    //task_type
                    loop.Mode = input.Loop.Mode;
                    loop.WorkHours = input.Loop.WorkHours;
                    loop.AllowBeginHours = input.AllowBeginTime;
                    loop.AllowEndHours = input.AllowEndTime;
                    await _loopRepository.UpdateAsync(loop);
                    if (input.StartNow) //是否启动
                    {
                        planItem.State = PlanJobItemState.UnStart;
                        await _eventBus.PublishAsync(new PlanCreatedEventData()
                        {
                            Id = planItem.Id,
                        });
                        //循环，创建状态
                        await _planJobManager.CreatePlanTempStateByLoop(loop.Id,PriorityLevel.Normal);
                    }
                }
                else
                {
                    // Without a loop row, StartNow still marks the plan UnStart and publishes the
                    // event, and the manager then creates the loop for this plan id.
                    if (input.StartNow) //是否启动
                    {
                        planItem.State = PlanJobItemState.UnStart;
                        await _eventBus.PublishAsync(new PlanCreatedEventData()
                        {
                            Id = planItem.Id,
                        });
                    }
                    await _planJobManager.CeeatePlanLoop(input.PlanId, input.BeginTime, input.Loop.WorkHours, input.Loop.Mode,input.PriorityLevel,input.EndTime,input.StartNow,input.AllowBeginTime,input.AllowEndTime);
                }

               
            }
            
        }
        
        /// <summary>
        /// 删除未发布的计划
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.DeletePlanScheduling)]
        public async Task DeletePlanNoSend(DeletePlanInput input)
        {
            var planItem = await _planSchedulingsRepository.FirstOrDefaultAsync(t => t.Id == input.PlanId);
            // Only plans whose State is at or below UnStart in the enum's numeric order are
            // deleted. Any other plan, or an unknown id, is left as is.
            if (planItem is not null && planItem.State <= PlanJobItemState.UnStart)
            {
                //循环
                if (await _loopRepository.AnyAsync(m => m.PlanId == planItem.Id))
                {
                    var loops= await (await _loopRepository.GetQueryableAsync()).Where(m => m.PlanId == planItem.Id)
                        .ToListAsync();
                    var tempList = await (await _planSchedulingStateTempRepository.GetQueryableAsync()
                        ).Where(t => t.PlanId == planItem.Id).ToListAsync();
                    foreach (var temp in tempList)
                    {
                        if (!string.IsNullOrWhiteSpace(temp.BackgroundJobId))
                        {
                            BackgroundJob.Delete(temp.BackgroundJobId);
                        }
                    }
                    // For loop plans, scheduled Hangfire jobs are deleted first, then the plan's
                    // state rows, temp rows and loop rows in bulk. Plans without a loop row go
                    // straight to the plan delete.
                    await _planSchedulingStateRepository.DeleteAsync(t => t.PlanId == planItem.Id);
                    await _planSchedulingStateTempRepository.DeleteAsync(t => t.PlanId == planItem.Id);
                    await _loopRepository.DeleteAsync(m => m.PlanId == planItem.Id);
                }

                await _planSchedulingsRepository.DeleteAsync(planItem);
            }
        }
        
        /// <summary>
        /// 获取计划发布信息
        /// </summary>
        /// <param name="planId"></param>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.LookPlanSchedulingDetail)]
        public async Task<PlanJobItemForEditDto> GetPlanItemForEdit(Guid planId)
        {
            // Returns the plan for editing together with its department name, its user list and,
            // when present, loop dates, hours and cron Mode. Users come from the stored ids, or
            // from the department's members when UserId is blank.
            var plan = await (await _planSchedulingsRepository.GetQueryableAsync())
                .Where(t => t.Id == planId).FirstOrDefaultAsync();
            var dto= ObjectMapper.Map<PlanSchedulings, PlanJobItemForEditDto>(plan);
            if (dto != null)
            {
                var dept = await _organizationUnitAppService.GetAsync(plan.DepartmentId);
                dto.DepartmentDisplay = dept.DisplayName;
                var users = await GetUserDataByDepartIdAndUserIdstr(plan.DepartmentId, plan.UserId);
                dto.User = users;
                var loop =
                    await _loopRepository.FirstOrDefaultAsync(m => m.PlanId == planId);
                if (loop != null)
                {
                    dto.Loop = new CreatePlanLoopOutPut()
                    {
                        BeginDate = loop.BeginDate,
                        EndDate = loop.EndDate,
                        WorkHours = loop.WorkHours,
                        Mode = loop.Mode
                    };
                }
            }

            return dto;
        }
        
        /// <summary>
        /// 获取计划详情
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [Authorize(PlanSchedulingPermissions.PlanSchedulingManage.PlanSchedulingDetail)]
        public async Task<PagedResultDto<PlanExecDetailDto>> GetPlanExecDetail(PlanExecDetailInput input)
        {
            var result = new PagedResultDto<PlanExecDetailDto>();
            var user = CurrentUser;
            // Pages the plan's state rows newest first. TotalCount is counted before PageBy, and
            // an unknown plan gives an empty page with TotalCount 0.
            var plan = await (await _planSchedulingsRepository.GetQueryableAsync())
                .Where(t => t.Id == input.PlanId)
                .FirstOrDefaultAsync();
            if (plan == null)
            {
                result.TotalCount = 0;
                result.Items = new List<PlanExecDetailDto>();
                return result;
            }
            
            var job = await _planJobManager.FindJob(plan.JobId);
            var query = (await _planSchedulingStateRepository.GetQueryableAsync())
                .Where(m => m.PlanId == input.PlanId).OrderByDescending(m => m.CreationTime);
            result.TotalCount = await query.CountAsync();
            var list = await query.PageBy(input.SkipCount, input.MaxResultCount)
                .ToListAsync();

            var dtoList = new List<PlanExecDetailDto>();
            foreach (var item in list)
            {
                var dto = new PlanExecDetailDto
                {
                    Id = item.Id,
                    JobId = plan.JobId,
                    JobName = job.JobName,
                    BeginTime = item.BeginTime,
                    EndTime = item.EndTime,
                    CompleteTime = item.CompleteTime,
                    Finisher = item.Finisher,
                    FinisherId = item.FinisherId,
                    Status = item.Status
                };
                dtoList.Add(dto);
            }

            result.Items = dtoList;
            return result;
        }

        /// <summary>
        /// 搜索列表
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<PagedResultDto<PlanJobOutput>> SearchPlan(SearchPlanInput input)
        {
            var result = new PagedResultDto<PlanJobOutput>();
            // The user's first organization unit is used only by the UserId filter below.
            // CreationTime is filtered from Begin's date to End's day end, and only when both are
            // given.
            var org = input.UserId.HasValue ? (await _hdUserAppService.GetOrganizationUnitsAsync(input.UserId.Value)).FirstOrDefault() : null;
            var query = (await _planSchedulingsRepository.GetQueryableAsync())
                .WhereIf(input.JobId.HasValue, m => m.JobId == input.JobId)
                .WhereIf(input.DepartmentId.HasValue, m => m.DepartmentId == input.DepartmentId)
                .WhereIf(input.Begin != null && input.End != null,
                    m => m.CreationTime >= input.Begin.Value.Date && m.CreationTime <= input.End.Value.ToDayEnd());
            if (input.UserId is not null)
            {
                List<PlanSchedulings> data;
                //执行人  判断list里面是否包含这个id
                data = (await query.Where(t => !String.IsNullOrWhiteSpace(t.UserId) && t.UserId.Contains(input.UserId.ToString()!)).ToListAsync());
                var query2 = query.Where(t => String.IsNullOrWhiteSpace(t.UserId));
                foreach (var item in query2)
                {
                    var orgs = await  _organizationUnitAppService.GetListAllAsync(item.DepartmentId);
                    if (org != null)
                    {
                        if (orgs.Items.Select(t=>t.Id).Contains(org.Id))
                        {
                            data.Add(item);
                        }
                    }
                }

                // From here the query is an in-memory sequence, so the later joins, paging and
                // counting run in memory.
                query = data.AsQueryable();
            }
            var planJobTypes =(await _jobTypeRepository.GetQueryableAsync()).Where(t => true)
                .ToList();
            var departList = (await _organizationUnitAppService.GetListAllAsync()).Items;
            var listQuery = (from item in query.AsEnumerable()
                    join job in (await _planJobRepository.GetQueryableAsync()).Where(t => true).ToList() on item.JobId equals job.Id
                    select new {item, job});
            var listQueryDepartmentTypes = (from d in listQuery.AsEnumerable()
                join u in planJobTypes.AsEnumerable()
                    on d.job.TaskType equals u.Id into jobtype
                from jobTypes in jobtype.DefaultIfEmpty()
                join dept in departList
                    on d.item.DepartmentId equals dept.Id into joins
                from deptGrp in joins.DefaultIfEmpty()
                select new {item = d.item, job = d.job, dept = deptGrp, u = jobTypes});
            // TotalCount counts every joined row. Rows without a CreatorId are skipped below, so
            // Items can hold fewer entries than the page size.
            var resTemp = listQueryDepartmentTypes
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToList();
            result.TotalCount = listQueryDepartmentTypes.Count();
            var list = new List<PlanJobOutput>();
            foreach (var item in resTemp)
            {
                // Only rows with a CreatorId produce output. Type fields are not filled here,
                // unlike GetPlanList.
                if (item.item.CreatorId.HasValue)
                {
                    //创建者 
                    var creatoruser = await _userMapper.FindByIdAsync(item.item.CreatorId.Value);
                    var job = item.job;
                    var plan = item.item;

                    var planUsers = await GetUserDataByDepartIdAndUserIdstr(item.item.DepartmentId, item.item.UserId);
                    var dto = new PlanJobOutput
                    {
                        JobId = job.Id,
                        JobName = job.JobName,
                        PlanId = plan.Id,
                        State = (int)plan.State,
                        Creator = creatoruser.Surname + creatoruser.Name,
                        CreationTime = plan.CreationTime,
                        DepartmentId = item.item.DepartmentId,
                        DepartmentDisplay = item.dept?.DisplayName,
                        UserId = item.item.UserId,
                        UserName =string.Join(",",planUsers.Select(t => t.Surname+t.Name)).TrimEnd(',')
                    };
                    if (dto.State >= 1)
                    {
                        //判断计划最近一次开始时间
                        var lastStateDetail = await _planJobManager.GetPlanLastDetail(dto.PlanId);
                        dto.LastExecutionTime = lastStateDetail.Item1?.BeginTime;
                        dto.NextExecutionTime = lastStateDetail.Item2;
                    }

                    list.Add(dto);
                }
            }

            result.Items = list;
            return result;
        }
        
        /// <summary>
        /// 获取自己相关执行计划
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<List<UserPlanDetailOutout>> GetUserPlanDetailByDate(GetUserPlanDetailInput input)
        {
            var result = new List<UserPlanDetailOutout>();
            var currentUser = CurrentUser;
            // Collects the caller's unit ids up to two levels above their units. A plan is shown
            // only if its department is one of these and its UserId list contains the caller.
            var organizationUnits = await GetUserOrganizationsIdsForThreeLevelAsync((currentUser.Id));//获取当前用户部门三级部门
            var organizationUnitIds = organizationUnits.Select(o => o.Id);//获取当前用户门三级部门ID
            // Every non-null BackgroundJobId on temp rows is parsed as a Guid, so a non-Guid value
            // would make Guid.Parse throw. State rows are then matched to temps through this
            // value.
            var allTempStateIds = (await _planSchedulingStateTempRepository.GetQueryableAsync())
                .Select(m => m.BackgroundJobId == null ? null : (Guid?)Guid.Parse(m.BackgroundJobId))
                .ToList().Where(m => m.HasValue).ToList();
            // The lower bound uses the state's BeginTime date, while the optional upper bound uses
            // its CreationTime date.
            var stateQuery = (await _planSchedulingStateRepository.GetQueryableAsync())
                .Where(m => m.BeginTime.Date >= input.BeginDate.Date && allTempStateIds.Contains(m.BackgroundJobId))
                .WhereIf(input.EndDate.HasValue, m => m.CreationTime.Date <= input.EndDate!.Value.Date);

            // Plans are enumerated in memory and joined to jobs, states and departments. Cancelled
            // plans, Invalid states and Finished states are dropped, leaving work the caller still
            // has to do.
            var stateList = (from plan in (await _planSchedulingsRepository.GetQueryableAsync()).AsEnumerable()
                join job in (await _planJobRepository.GetQueryableAsync()).Where(t => true) on plan.JobId equals
                    job.Id
                join item in stateQuery on plan.Id equals item.PlanId
                join dept in (await _organizationUnitAppService.GetListAllAsync()).Items
                    on plan.DepartmentId equals dept.Id into jobtypejoin
                from u in jobtypejoin.DefaultIfEmpty()
                select new
                {
                    item,
                    plan,
                    job,
                    dept = u
                }).Where(m =>
                            m.plan.State != PlanJobItemState.Cancel
                            && m.item.Status != PlanJobStateStatus.Invalid
                            && organizationUnitIds.Contains(m.plan.DepartmentId)
                            && m.plan.UserId.Split(",").Contains(currentUser.Id.ToString() ?? "")
                            && m.item.Status != PlanJobStateStatus.Finished //未执行
                    )
                .ToList();

            if (stateList.Any())
            {
                // States are ordered by BeginTime and grouped by calendar date, giving one output
                // entry per date whose PlanDetails keep that time order.
                var groupList = stateList.OrderBy(m => m.item.BeginTime).GroupBy(m => m.item.BeginTime.Date).ToList();
                //分组
                foreach (var m in groupList)
                {
                    if (result.All(t => t.Date != m.Key))
                    {
                        result.Add(new UserPlanDetailOutout { Date = m.Key });
                    }

                    foreach (var item in m)
                    {
                        var user = await _planJobManager.FindUser(item.plan.CreatorId);
                        var job = item.job;
                        int status = item.item.GetIntStatus();
                        result.First(t => t.Date == m.Key).PlanDetails.Add(new PlanJobDetailDto
                        {
                            //计划ID
                            PlanId = item.plan.Id,
                            TempId = item.item.Id,
                            //历史状态
                            StateId = null,
                            //计划名称
                            JobName = job.JobName,
                            CreatorName = user?.Name,
                            Desc = job.Desc,
                            BeginTime = item.item.BeginTime,
                            EndTime = item.item.EndTime,
                            Status = status, //0:todo  1:doing 2:done
                            StatusDisplay = item.item.GetStatusDisplay(),
                            PlanPriorityLevel = item.item.PriorityLevel
                        });
                    }
                }
            }

            return result.OrderBy(m => m.Date).ToList();
        }

        /// <summary>
        /// 执行人 获取计划 执行日程（我的任务）
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public async Task<IList<PlanJobDetailDto>> GetPlanByUserAndDay(GetPlanSchedulingDto input)
        {
            // Returns the caller's own pending occurrences. UserId is overwritten with the current
            // user, so any UserId sent by the client has no effect. Only temps in the caller's
            // three-level units whose Executor lists the caller qualify.
            var user = CurrentUser;
            //用户ID
            input.UserId = user.Id;

            var organizationUnits = await GetUserOrganizationsIdsForThreeLevelAsync((Guid)input.UserId);
            var org = organizationUnits.Select(o=>o.Id);
            var daysCount = input.EndDate - input.BeginDate;
            var query = (await _planSchedulingStateTempRepository.GetQueryableAsync())
                .Where(m => org.Contains(m.DepartmentId) && m.Executor.Split(",").Contains(input.UserId.ToString()??""));
            List<(PlanSchedulingStateTemp, PlanSchedulings, PlanJob, PlanJobType, PlanSchedulingState)> result;
            // Days truncates, and a null EndDate makes the difference null so the pattern fails.
            // Example: day 1 00:00 to day 2 00:00 gives Days = 1, so only day 1's temps; day 1 to
            // day 3 18:00 gives Days = 2, the range branch.
            if (daysCount is { Days: <= 1 })
            {
                // The single-day branch matches a Cancel or Finished state by PlanId and identical
                // BeginTime. The job type is fetched with FirstOrDefault.
                var queryResult = await (from plan in await _planSchedulingsRepository.GetQueryableAsync()
                        join job in await _planJobRepository.GetQueryableAsync() on plan.JobId equals job.Id
                        let jobType =  _jobTypeRepository.FirstOrDefault(m => m.Id == job.TaskType)
                        let planStates = _planSchedulingStateRepository
                            .Where(e => e.PlanId == plan.Id
                                        && (e.Status == PlanJobStateStatus.Cancel
                                            || e.Status == PlanJobStateStatus.Finished)).ToList()
                        from item in query.Where(m => m.PlanId == plan.Id).ToList()
                        where plan.State == PlanJobItemState.UnStart || plan.State == PlanJobItemState.UnSend
                        select new
                        {
                            tempState = item,
                            plan,
                            job,
                            jobType,
                            state = planStates.FirstOrDefault(m => m.PlanId == item.PlanId && m.BeginTime == item.BeginTime )
                        })
                    .Where(m => m.tempState.BeginTime.Date == input.BeginDate.Date
                                && (m.state == null || m.state.Status != PlanJobStateStatus.Finished))
                    .WhereIf(input.EndDate.HasValue,m=>m.tempState.BeginTime.Date<=input.EndDate!.Value.Date)
                    .ToListAsync();
                result = queryResult.Select(m => (m.tempState, m.plan, m.job, m.jobType, m.state)).ToList();
                    
            }
            else
            {
                // The range branch matches a Cancel or Finished state by TempId and left-joins the
                // job type. It keeps temps from BeginDate's date up to EndDate's date when one is
                // given.
                var queryResult = await (from plan in await _planSchedulingsRepository.GetQueryableAsync()
                        join job in await _planJobRepository.GetQueryableAsync() on plan.JobId equals job.Id
                        where plan.State == PlanJobItemState.UnStart || plan.State == PlanJobItemState.UnSend
                        join item in query on plan.Id equals item.PlanId
                        join jobType  in await _jobTypeRepository.GetQueryableAsync() on job.TaskType equals jobType.Id 
                            into jobtypejoin
                        from u in jobtypejoin.DefaultIfEmpty()
                        let state =  _planSchedulingStateRepository.FirstOrDefault(e => e.PlanId == plan.Id && e.TempId == item.Id
                                        && (e.Status == PlanJobStateStatus.Cancel
                                            || e.Status == PlanJobStateStatus.Finished))
                        select new
                        {
                            tempState = item,
                            plan,
                            job,
                            jobType = u,
                            state
                        })
                    .Where(m => m.tempState.BeginTime.Date >= input.BeginDate.Date
                                && (m.state == null || m.state.Status != PlanJobStateStatus.Finished))
                    .WhereIf(input.EndDate.HasValue,m=>m.tempState.BeginTime.Date<=input.EndDate!.Value.Date)
                    .ToListAsync();
                result = queryResult.Select(m => (m.tempState, m.plan, m.job, m.jobType, m.state)).ToList();
            }
            var resultList = new List<PlanJobDetailDto>();
            foreach (var item in result)
            {
                var jobType = item.Item4;
                // With no matched state the occurrence counts as pending: status 0 and the fixed
                // "3:" display string. Otherwise both come from the state row.
                var status = item.Item5?.GetIntStatus() ?? 0;
                PlanSchedulings jobPlan = item.Item2;
                var job = item.Item3;
                var plan = item.Item1;

                // Item1 is the temp row even though the local is named plan. The department name
                // comes from the temp's DepartmentId, while DepartmentId itself comes from the
                // plan.
                var dept = plan.DepartmentId;
                var creator = job.CreatorId;
                
                var dto = new PlanJobDetailDto
                {
                    //作业类型Code
                    JobTypeCode = jobType.JobTypeCode,
                    //作业类型名称
                    JobTypeName = jobType.Name!,
                    //计划ID
                    PlanId = jobPlan.Id,
                    //临时状态
                    TempId = plan.Id,
                    //历史状态
                    StateId = item.Item5?.Id,
                    //计划名称
                    JobName = job.JobName,
                    DepartmentId = jobPlan.DepartmentId,
                    DepartmentName = (await _organizationUnitAppService.GetAsync(dept))?.DisplayName,
                    UserId = jobPlan.UserId,
                    UserName = (string.Join(",",from us in await GetUserDataByDepartIdAndUserIdstr(item.Item2.DepartmentId, item.Item2.UserId) select us.Name)),
                    CreatorId = creator,
                    CreatorName = (await _planJobManager.FindUser(creator))?.Name,
                    Remark = jobPlan.Remark,
                    Desc = job.Desc,
                    BeginTime = plan.BeginTime,
                    EndTime = plan.EndTime,
                    Status = status, //0:todo  1:doing 2:done
                    StatusDisplay = item.Item5?.GetStatusDisplay() ?? "3:待执行",
                    PlanPriorityLevel = item.Item1.PriorityLevel
                    
                };
                resultList.Add(dto);
            }

            // Identical rows are collapsed by grouping on every display field. Fields outside the
            // key, such as StateId, are not copied, and the result is ordered by BeginTime.
            var result1 = (from i in resultList
                group i by new
                {
                    i.PlanId,
                    i.TempId,
                    i.BeginTime,
                    i.EndTime,
                    i.StatusDisplay,
                    i.Status,
                    i.PlanName,
                    i.JobName,
                    i.DepartmentId,
                    i.DepartmentName,
                    i.UserId,
                    i.UserName,
                    i.Desc,
                    i.CreatorId,
                    i.CreatorName,
                    i.JobTypeCode,
                    i.JobTypeName,
                    i.Remark,
                    i.PlanPriorityLevel
                }
                into gcs
                select new PlanJobDetailDto
                {
                    //计划ID
                    PlanId = gcs.Key.PlanId,
                    //临时状态
                    TempId = gcs.Key.TempId,
                    BeginTime = gcs.Key.BeginTime,
                    EndTime = gcs.Key.EndTime,
                    StatusDisplay = gcs.Key.StatusDisplay,
                    Status = gcs.Key.Status,
                    PlanName = gcs.Key.PlanName,
                    JobName = gcs.Key.JobName,
                    DepartmentId = gcs.Key.DepartmentId,
                    DepartmentName = gcs.Key.DepartmentName,
                    UserId = gcs.Key.UserId,
                    UserName = gcs.Key.UserName,
                    Desc = gcs.Key.Desc,
                    CreatorId = gcs.Key.CreatorId,
                    CreatorName = gcs.Key.CreatorName,
                    JobTypeCode = gcs.Key.JobTypeCode,
                    JobTypeName = gcs.Key.JobTypeName,
                    Remark = gcs.Key.Remark,
                    PlanPriorityLevel = gcs.Key.PlanPriorityLevel
                }).OrderBy(i => i.BeginTime).ToList();
            return result1;
        }

        /// <summary>
        /// 编辑任务级别
        /// </summary>
        /// <param name="stateTempId"></param>
        /// <param name="priorityLevel"></param>
        /// <returns></returns>
        public async Task EditPlanPriorityLevel(Guid stateTempId, PriorityLevel priorityLevel)
        {
            // Changes the priority of one pending occurrence by updating only its temp row.
            var tempState = (await _planSchedulingStateTempRepository.GetQueryableAsync()
                ).FirstOrDefault(t => t.Id == stateTempId);
            tempState.PriorityLevel = priorityLevel;
            await _planSchedulingStateTempRepository.UpdateAsync(tempState);
        }
    

        /// <summary>
        /// 获取用户所在部门及其上两级部门，未指定用户时为当前用户
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        protected async Task<List<HdOrganizationUnitWithDetailsDto>> GetUserOrganizationsIdsForThreeLevelAsync(Guid? userId = null)
        {
            // For each of the user's units, adds that unit, its parent and its grandparent,
            // skipping ids already added. Example: A under B under C under D yields A, B and C,
            // but not D.
            var result = new List<HdOrganizationUnitWithDetailsDto>();
            var allUnits = (await _organizationUnitAppService.GetListAllAsync()).Items;
            foreach (var unit in await _hdUserAppService.GetOrganizationUnitsAsync((userId ?? CurrentUser.Id)!.Value))
            {
                var current = unit;
                // The walk stops after three units or when a parent is missing from the full list,
                // for example at a root unit.
                for (var level = 0; level < 3 && current != null; level++)
                {
                    if (result.All(t => t.Id != current.Id))
                    {
                        result.Add(current);
                    }
                    current = allUnits.FirstOrDefault(t => t.Id == current.ParentId);
                }
            }
            return result;
        }

        /// <summary>
        /// Every comma-separated piece must parse as a Guid, or Guid.Parse throws FormatException;
        /// a trailing comma, for example, leaves an empty piece. Users are looked up one id at a
        /// time, in the given order.
        /// </summary>
        protected async Task<IList<UserData>> GetUserDatasAsyncByIds(string UserIds)
        {
            List<UserData> userDatas = new List<UserData>();
            var idlist = UserIds.Split(",").Select(Guid.Parse);
            foreach (var u in idlist)
            {
                UserData? item = await _hdUserAppService.FindByIdAsync(u);
                userDatas.Add(item);
            }

            return userDatas;
        }

        /// <summary>
        /// Collects the members of every unit that GetListAllAsync returns for the department and
        /// maps them to UserData. A member of several listed units appears once per unit.
        /// </summary>
        protected async Task<IList<UserData>> GetUserByDepartId(Guid? departId)
        {
            List<HdIdentityUserDto> res = new List<HdIdentityUserDto>();
            //获取当前部门
            var listall=await _organizationUnitAppService.GetListAllAsync(departId);
            foreach (var item in listall.Items)
            {
                var resItems = await _organizationUnitAppService
                    .GetMembersAsync(item.Id, new HdGetIdentityUsersInput());
                res.AddRange(resItems.Items.ToList());
            }
            return ObjectMapper.Map<List<HdIdentityUserDto>, List<UserData>>(res);
        }
        
        /// <summary>
        /// Explicit user ids take precedence. Only a blank id string falls back to all members
        /// under the department.
        /// </summary>
        protected async Task<IList<UserData>> GetUserDataByDepartIdAndUserIdstr(Guid? departid, string? userIds)
        {
            if (!string.IsNullOrWhiteSpace(userIds))
            {
               return await GetUserDatasAsyncByIds(userIds);
            }
            else
            {
                return await GetUserByDepartId(departid);
            }
        }
    }
}
