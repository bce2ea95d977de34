/*
 * Declares the domain service that turns plans into dated schedule entries and moves those entries
 * through their life. A single plan gets one entry from its own begin and end. A loop stores a
 * Cron mode, and PreCreateTempState expands it into entries between two times, using work hours
 * and allowed begin and end hours for each. Entries are then started with an optional handling
 * user, cancelled with the acting user and tenant, or rewritten when a single plan is edited. The
 * lookups fetch a job, a user, duty membership and a plan's latest state.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.PlanScheduling.Enums;
using Volo.Abp.Users;

namespace Jalrinix.PlanScheduling.Plan.Manager
{
    /// <summary>
    /// 计划排程领域服务
    /// </summary>
    public interface IPlanSchedulingManager
    {
        /// <summary>
        /// 新建计划；立即启动的单次计划同时生成其排程
        /// </summary>
        Task<PlanSchedulings> CreatePlan(PlanSchedulings plan, PriorityLevel priorityLevel);

        /// <summary>
        /// 新建循环；立即启动时生成其排程
        /// </summary>
        Task CeeatePlanLoop(Guid planId, DateTime beginTime, int? workHours, string mode, PriorityLevel priorityLevel,
            DateTime? endTime, bool startNow, int? allowBeginHours, int? allowEndHours);

        /// <summary>
        /// 按循环生成排程，至循环结束日期，无结束日期时至本月底
        /// </summary>
        Task CreatePlanTempStateByLoop(Guid loopId, PriorityLevel priorityLevel);

        /// <summary>
        /// 生成 begin 至 end 之间的Cron排程，同一开始时间只生成一次
        /// </summary>
        Task PreCreateTempState(string mode, int? workHours, Guid planId, Guid jobId, DateTime begin, DateTime end,
            int? allowBeginHours, int? allowEndHours, PriorityLevel priorityLevel = PriorityLevel.Normal);

        /// <summary>
        /// 开始执行排程
        /// </summary>
        Task StartPlanByTempStateAsync(Guid tempId, Guid? handUserId);

        /// <summary>
        /// 取消排程
        /// </summary>
        Task CancelPlan(Guid tempStateId, string userName, Guid? userId, Guid? tenantId);

        /// <summary>
        /// 修改单次计划及其排程
        /// </summary>
        Task EditPlan(Guid planId, DateTime beginTime, DateTime? endTime, Guid departmentId, Guid[] userIds, bool startNow, string remark);

        Task<PlanJob> FindJob(Guid jobId);

        /// <summary>
        /// The id is nullable, so callers can pass a possibly missing user straight through.
        /// </summary>
        Task<UserData> FindUser(Guid? userId);

        /// <summary>
        /// 用户是否为计划的执行人，或计划部门的成员
        /// </summary>
        Task<bool> IsDutyPerson(Guid? userId, Guid planId);

        /// <summary>
        /// 最近一次执行状态，以及下一次排程的开始时间
        /// </summary>
        Task<(PlanSchedulingState, DateTime?)> GetPlanLastDetail(Guid planId);
    }
}
