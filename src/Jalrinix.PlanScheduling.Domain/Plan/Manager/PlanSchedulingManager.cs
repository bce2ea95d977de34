/*
 * Turns plans into dated occurrences and records how each one is carried out. CreatePlan stores a
 * plan, and a one-off plan that starts now gets one occurrence at once. A loop is stored apart
 * from its plan and expanded by PreCreateTempState, which walks the loop's Quartz cron from its
 * start, or from now, up to its end date, or to the end of this month when it has none. Cron times
 * outside the allowed hours, and begin times the plan already has, are skipped. Every occurrence
 * goes through InsertTempStateAsync, which fills in its executors and can schedule a Hangfire
 * reminder whose id is kept on the occurrence; starting or cancelling an occurrence then writes a
 * state row copied from it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Hangfire;
using Jalrinix.NotificationManagement.Notifications;
using Jalrinix.PlanScheduling.Enums;
using Microsoft.EntityFrameworkCore;
using Quartz;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Users;

namespace Jalrinix.PlanScheduling.Plan.Manager
{
    /// <summary>
    /// 计划排程领域服务：计划、循环与排程的生成、执行和取消
    /// </summary>
    public class PlanSchedulingManager : IPlanSchedulingManager, ITransientDependency
    {
        /// <summary>
        /// Waiting occurrences live in the temp repository; started and cancelled runs are rows in
        /// the state repository, linked back through TempId.
        /// </summary>
        private readonly IRepository<PlanSchedulings, Guid> _planRepository;
        private readonly IRepository<PlanSchedulingLoop, Guid> _loopRepository;
        private readonly IRepository<PlanSchedulingStateTemp, Guid> _tempStateRepository;
        private readonly IRepository<PlanSchedulingState, Guid> _stateRepository;
        private readonly IRepository<PlanJob, Guid> _jobRepository;
        private readonly IHdUserAppService _userAppService;
        private readonly IHdOrganizationUnitLookupAppService _organizationUnitAppService;
        private readonly ICurrentUser _currentUser;

        public PlanSchedulingManager(
            IRepository<PlanSchedulings, Guid> planRepository,
            IRepository<PlanSchedulingLoop, Guid> loopRepository,
            IRepository<PlanSchedulingStateTemp, Guid> tempStateRepository,
            IRepository<PlanSchedulingState, Guid> stateRepository,
            IRepository<PlanJob, Guid> jobRepository,
            IHdUserAppService userAppService,
            IHdOrganizationUnitLookupAppService organizationUnitAppService,
            ICurrentUser currentUser)
        {
            _planRepository = planRepository;
            _loopRepository = loopRepository;
            _tempStateRepository = tempStateRepository;
            _stateRepository = stateRepository;
            _jobRepository = jobRepository;
            _userAppService = userAppService;
            _organizationUnitAppService = organizationUnitAppService;
            _currentUser = currentUser;
        }

        /// <summary>
        /// The plan is saved immediately, before any occurrence is added. Loop plans, and plans
        /// that do not start now, get no occurrence here. The priority given goes only onto the
        /// occurrence and is not stored on the plan.
        /// </summary>
        public async Task<PlanSchedulings> CreatePlan(PlanSchedulings plan, PriorityLevel priorityLevel)
        {
            await _planRepository.InsertAsync(plan, true);
            if (!plan.IsLoop && plan.IsStartNow)
            {
                await InsertTempStateAsync(plan, plan.BeginTime, plan.EndTime, priorityLevel);
            }
            return plan;
        }

        /// <summary>
        /// The plan is read only to copy its tenant onto the loop, so an unknown planId fails in
        /// GetAsync before anything is stored. The loop is saved immediately because
        /// CreatePlanTempStateByLoop loads it back by id. priorityLevel is used only when startNow
        /// is true.
        /// </summary>
        public async Task CeeatePlanLoop(Guid planId, DateTime beginTime, int? workHours, string mode, PriorityLevel priorityLevel,
            DateTime? endTime, bool startNow, int? allowBeginHours, int? allowEndHours)
        {
            var loop = await _loopRepository.InsertAsync(new PlanSchedulingLoop(Guid.NewGuid(), (await _planRepository.GetAsync(planId)).TenantId)
            {
                PlanId = planId,
                BeginDate = beginTime,
                EndDate = endTime,
                Mode = mode,
                WorkHours = workHours,
                AllowBeginHours = allowBeginHours,
                AllowEndHours = allowEndHours
            }, true);
            if (startNow)
            {
                await CreatePlanTempStateByLoop(loop.Id, priorityLevel);
            }
        }

        public async Task CreatePlanTempStateByLoop(Guid loopId, PriorityLevel priorityLevel)
        {
            var loop = await _loopRepository.GetAsync(loopId);
            var plan = await _planRepository.GetAsync(loop.PlanId);
            //无结束日期时生成至本月底
            var now = DateTime.Now;
            // With no end date, the end is the first day of this month plus one month, less one
            // second: that is 23:59:59 on the last day of the current month.
            var end = loop.EndDate ?? new DateTime(now.Year, now.Month, 1).AddMonths(1).AddSeconds(-1);
            // The later of the loop's start and now is used, so cron times already past are never
            // generated.
            var begin = loop.BeginDate > now ? loop.BeginDate : now;
            await PreCreateTempState(loop.Mode, loop.WorkHours, plan.Id, plan.JobId, begin, end, loop.AllowBeginHours, loop.AllowEndHours, priorityLevel);
        }

        public async Task PreCreateTempState(string mode, int? workHours, Guid planId, Guid jobId, DateTime begin, DateTime end,
            int? allowBeginHours, int? allowEndHours, PriorityLevel priorityLevel = PriorityLevel.Normal)
        {
            var plan = await _planRepository.GetAsync(planId);
            // The plan's existing begin times are read once, before the loop, and a candidate is
            // skipped on an exact DateTime match. Times added during this call need not be added
            // to the list, because cron times only increase.
            var existing = await _tempStateRepository.Where(t => t.PlanId == planId).Select(t => t.BeginTime).ToListAsync();
            var cron = new CronExpression(mode);
            //包含开始时刻本身
            var next = cron.GetNextValidTimeAfter(new DateTimeOffset(begin.AddSeconds(-1)));
            // The loop ends when the cron has no later fire time, for example one fixed to a past
            // year, or when the next time passes end. The comparison is made in local time.
            while (next.HasValue && next.Value.LocalDateTime <= end)
            {
                var beginTime = next.Value.LocalDateTime;
                // allowBeginHours is inclusive and allowEndHours is exclusive: with 8 and 17, an
                // occurrence at 08:00 or 16:30 is kept and one at 17:00 is dropped. A null bound
                // sets no limit on that side, and when the start bound is not below the end bound,
                // no time passes.
                if ((allowBeginHours == null || beginTime.Hour >= allowBeginHours) && (allowEndHours == null || beginTime.Hour < allowEndHours)
                    && !existing.Contains(beginTime))
                {
                    // The end time is the begin plus workHours; with no workHours, it equals the
                    // begin.
                    await InsertTempStateAsync(plan, beginTime, beginTime.AddHours(workHours ?? 0), priorityLevel);
                }
                next = cron.GetNextValidTimeAfter(next.Value);
            }
        }

        /// <summary>
        /// A Running state row is created from the occurrence, which itself stays in place. The
        /// executor is the handing user, else the current user, else an empty string. Only a
        /// reminder id that parses as a Guid is carried over; any other id gives null.
        /// </summary>
        public async Task StartPlanByTempStateAsync(Guid tempId, Guid? handUserId)
        {
            var temp = await _tempStateRepository.GetAsync(tempId);
            await _stateRepository.InsertAsync(new PlanSchedulingState(Guid.NewGuid(), temp.TenantId)
            {
                PlanId = temp.PlanId,
                JobId = temp.JobId,
                TempId = temp.Id,
                BeginTime = temp.BeginTime,
                EndTime = temp.EndTime,
                BeginTimeReal = DateTime.Now,
                Status = PlanJobStateStatus.Running,
                Executor = (handUserId ?? _currentUser.Id)?.ToString() ?? "",
                PriorityLevel = temp.PriorityLevel,
                BackgroundJobId = Guid.TryParse(temp.BackgroundJobId, out var jobId) ? jobId : null
            }, true);
        }

        /// <summary>
        /// An unknown id does nothing. The state row copies the occurrence's fields, so it is built
        /// before the occurrence is deleted. The tenant comes from the argument, not from the
        /// occurrence, and EndTime records the moment of cancelling.
        /// </summary>
        public async Task CancelPlan(Guid tempStateId, string userName, Guid? userId, Guid? tenantId)
        {
            var temp = await _tempStateRepository.FirstOrDefaultAsync(t => t.Id == tempStateId);
            if (temp == null)
            {
                return;
            }
            await _stateRepository.InsertAsync(new PlanSchedulingState(Guid.NewGuid(), tenantId)
            {
                PlanId = temp.PlanId,
                JobId = temp.JobId,
                TempId = temp.Id,
                BeginTime = temp.BeginTime,
                EndTime = DateTime.Now,
                Status = PlanJobStateStatus.Cancel,
                Finisher = userName,
                FinisherId = userId,
                Executor = string.Empty,
                PriorityLevel = temp.PriorityLevel
            });
            if (!string.IsNullOrWhiteSpace(temp.BackgroundJobId))
            {
                // Deleting the Hangfire job puts it in the Deleted state, so the reminder does not
                // fire for an occurrence that is gone.
                BackgroundJob.Delete(temp.BackgroundJobId);
            }
            await _tempStateRepository.DeleteAsync(temp);
        }

        /// <summary>
        /// The plan's fields are overwritten and its state follows startNow: UnStart when true,
        /// UnSend when false. The occurrences the plan already has are left as they are. A new
        /// occurrence is added with Normal priority, whatever priority the earlier ones carry.
        /// </summary>
        public async Task EditPlan(Guid planId, DateTime beginTime, DateTime? endTime, Guid departmentId, Guid[] userIds, bool startNow, string remark)
        {
            var plan = await _planRepository.GetAsync(planId);
            plan.BeginTime = beginTime;
            plan.EndTime = endTime;
            plan.DepartmentId = departmentId;
            // The ids are joined with commas and no spaces, the form that IsDutyPerson splits and
            // GetExecutorsAsync passes on. A null array stores an empty string.
            plan.UserId = string.Join(",", userIds ?? new Guid[] { });
            plan.Remark = remark;
            plan.IsStartNow = startNow;
            plan.State = startNow ? PlanJobItemState.UnStart : PlanJobItemState.UnSend;
            if (startNow)
            {
                await InsertTempStateAsync(plan, beginTime, endTime, PriorityLevel.Normal);
            }
        }

        public Task<PlanJob> FindJob(Guid jobId)
        {
            return _jobRepository.FirstOrDefaultAsync(t => t.Id == jobId);
        }

        public async Task<UserData> FindUser(Guid? userId)
        {
            // A null id gives null without a call to the user service.
            return userId.HasValue ? await _userAppService.FindByIdAsync(userId.Value) : null;
        }

        /// <summary>
        /// A user is on duty when named in the plan's comma-separated user list, compared in Guid's
        /// default lowercase hyphenated form. Otherwise the user is on duty when they belong to the
        /// plan's department or to any unit below it. A null user is never on duty.
        /// </summary>
        public async Task<bool> IsDutyPerson(Guid? userId, Guid planId)
        {
            var plan = await _planRepository.GetAsync(planId);
            if (userId == null)
            {
                return false;
            }
            if ((plan.UserId ?? "").Split(',').Contains(userId.ToString()))
            {
                return true;
            }
            var departmentIds = (await _organizationUnitAppService.GetListAllAsync(plan.DepartmentId)).Items.Select(t => t.Id);
            return (await _userAppService.GetOrganizationUnitsAsync(userId.Value)).Any(t => departmentIds.Contains(t.Id));
        }

        public async Task<(PlanSchedulingState, DateTime?)> GetPlanLastDetail(Guid planId)
        {
            // The latest run is chosen by its planned BeginTime, not by its real start. The next
            // occurrence is the earliest one that begins after now, and either value may be null.
            var lastState = await _stateRepository.Where(t => t.PlanId == planId).OrderByDescending(t => t.BeginTime).FirstOrDefaultAsync();
            var now = DateTime.Now;
            var nextTemp = await _tempStateRepository.Where(t => t.PlanId == planId && t.BeginTime > now).OrderBy(t => t.BeginTime).FirstOrDefaultAsync();
            return (lastState, nextTemp?.BeginTime);
        }

        /// <summary>
        /// 新增一次排程；有提前提醒分钟数时安排Hangfire提醒
        /// </summary>
        public async Task InsertTempStateAsync(PlanSchedulings plan, DateTime beginTime, DateTime? endTime, PriorityLevel priorityLevel)
        {
            // Executors are fixed when the occurrence is created, so later changes to the plan's
            // people or department do not reach it. The warning lead is copied from the plan.
            var temp = new PlanSchedulingStateTemp(Guid.NewGuid(), plan.TenantId)
            {
                PlanId = plan.Id,
                JobId = plan.JobId,
                BeginTime = beginTime,
                EndTime = endTime,
                DepartmentId = plan.DepartmentId,
                Executor = await GetExecutorsAsync(plan),
                PriorityLevel = priorityLevel,
                EarlierWarnMinite = plan.EarlierWarnMinite
            };
            if (temp.EarlierWarnMinite.HasValue)
            {
                // The delay is the begin less the warning minutes, less now. For an occurrence at
                // 10:00 tomorrow with a 10-minute lead, the reminder is due at 09:50 tomorrow. The
                // Hangfire id returned is stored so that CancelPlan can delete the reminder later.
                // The job is scheduled before the occurrence row is saved.
                temp.BackgroundJobId = BackgroundJob.Schedule<INotificationAppService>(t => t.CreateNotificationAsync(new CreateNotificationDto()),
                    beginTime.AddMinutes(-temp.EarlierWarnMinite.Value) - DateTime.Now);
            }
            await _tempStateRepository.InsertAsync(temp, true);
        }

        /// <summary>
        /// 执行人：计划指定的人员，未指定时为部门及下级部门的全部成员
        /// </summary>
        private async Task<string> GetExecutorsAsync(PlanSchedulings plan)
        {
            // Named users are returned exactly as stored on the plan.
            if (!string.IsNullOrWhiteSpace(plan.UserId))
            {
                return plan.UserId;
            }
            var userIds = new System.Collections.Generic.List<Guid>();
            // Members are collected from the plan's department and from each unit below it. A user
            // who is in several of these units is kept once by Distinct, and no members at all
            // give an empty string.
            foreach (var unit in (await _organizationUnitAppService.GetListAllAsync(plan.DepartmentId)).Items)
            {
                userIds.AddRange((await _organizationUnitAppService.GetMembersAsync(unit.Id, new HdGetIdentityUsersInput())).Items.Select(t => t.Id));
            }
            return string.Join(",", userIds.Distinct());
        }
    }
}
