/*
 * Once a month, this Quartz worker turns each open looping plan into pending schedule entries for
 * the rest of the current month. Execute runs everything in one unit of work. It first reads plans
 * and their loop settings across every tenant, with the multi-tenant filter turned off. It then
 * switches into each loop's own tenant to load the plan's job. Finally it asks the scheduling
 * manager to pre-create temporary state entries from now until the last second of the month.
 */
using Jalrinix.PlanScheduling.Plan;
using Jalrinix.PlanScheduling.Plan.Manager;
using Microsoft.Extensions.Configuration;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.BackgroundWorkers.Quartz;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using IUnitOfWork = Volo.Abp.Uow.IUnitOfWork;
using IUnitOfWorkManager = Volo.Abp.Uow.IUnitOfWorkManager;

namespace Jalrinix.PlanScheduling.BackGroundWork
{
    public class PlanLoopWorker : QuartzBackgroundWorkerBase
    {
        private readonly IPlanSchedulingManager _planSchedulingManager;
        private readonly IUnitOfWorkManager _iuniUnitOfWorkManager;
        private readonly IRepository<PlanSchedulingLoop> _planSchedulingLoopsRepository;
        private readonly ICurrentTenant _currentTenant;
        private readonly IRepository<PlanSchedulings> _planSchedulingsRepository;
        private readonly IDataFilter _dataFilter;

        public PlanLoopWorker(
            IDataFilter dataFilter,
            IUnitOfWorkManager iuniUnitOfWorkManager,
            NotificationManagement.Notifications.INotificationAppService notificationAppService,
            ICurrentTenant currentTenant,
            IRepository<PlanSchedulings> planSchedulingsRepository,
            IRepository<PlanSchedulingLoop> planSchedulingLoopsRepository,
            IPlanSchedulingManager planSchedulingManager,
            IRepository<PlanJob> planJobRepository
            )
        {
            _dataFilter = dataFilter;
            _iuniUnitOfWorkManager = iuniUnitOfWorkManager;
            _currentTenant = currentTenant;
            _planSchedulingsRepository = planSchedulingsRepository;
            _planSchedulingLoopsRepository = planSchedulingLoopsRepository;
            _planSchedulingManager = planSchedulingManager;

            //每月1日0点执行，扫描循环计划
            AutoRegister = true;
            // The job and trigger share the class name as identity. With AutoRegister set, the ABP
            // Quartz module schedules them without any manual registration.
            JobDetail = JobBuilder.Create<PlanLoopWorker>().WithIdentity(nameof(PlanLoopWorker)).Build();
            // Quartz cron fields are seconds, minutes, hours, day-of-month, month, day-of-week and
            // year. This expression therefore fires at 00:00:00 on day 1 of every month, in every
            // year.
            Trigger = TriggerBuilder.Create()
                .WithIdentity(nameof(PlanLoopWorker))
                .WithCronSchedule("0 0 0 1 * ? *")
                .StartNow().Build();
        }

        public async override Task Execute(IJobExecutionContext context)
        {
            var planLoops = new List<PlanSchedulingLoop>();
            //待执行的循环计划列表
            using (var scope = _iuniUnitOfWorkManager.Begin())
            {
                // Disabling the IMultiTenant filter lets one run see plans and loops of all
                // tenants. Outside this block, queries only return rows of the current tenant.
                using (_dataFilter.Disable<IMultiTenant>())
                {
                    var queryable = await _planSchedulingsRepository.GetQueryableAsync();
                    // Only looping plans whose state is still UnSend or UnStart are picked up. Of
                    // their loops, only those with no EndDate are kept.
                    var plans = queryable.Where(t => t.IsLoop && (t.State == Enums.PlanJobItemState.UnSend || t.State == Enums.PlanJobItemState.UnStart)).ToList();
                    var planIds = plans.Select(t => t.Id);
                    var queryableLoop = await _planSchedulingLoopsRepository.GetQueryableAsync();
                    planLoops = queryableLoop.Where(t => t.EndDate == null && planIds.Contains(t.PlanId)).ToList();
                }

                //计算本月剩余的计划
                var now = DateTime.Now;
                // Taking AddMonths(1) before reading the year makes a December run roll over to
                // January 1 of the next year. Subtracting one second then gives the last moment of
                // the current month, for example day 30 at 23:59:59 in a 30-day month.
                var nextMonthBeginDay = new DateTime(now.AddMonths(1).Year, now.AddMonths(1).Month, 1, 0, 0, 0);
                var currentMonthEndDay = nextMonthBeginDay.AddSeconds(-1);

                foreach (var loop in planLoops)
                {
                    // The tenant filter is active again here. Changing to the loop's tenant makes
                    // the plan lookup, and the manager call, work inside that tenant's data.
                    using (_currentTenant.Change(loop.TenantId))
                    {
                        var queryable = await _planSchedulingsRepository.GetQueryableAsync();
                        var plan = queryable.FirstOrDefault(t => t.Id == loop.PlanId);

                        await _planSchedulingManager.PreCreateTempState(loop.Mode, loop.WorkHours, loop.PlanId, plan.JobId, now, currentMonthEndDay, loop.AllowBeginHours, loop.AllowEndHours);
                    }
                }
                // All entries created for every loop are committed together when the scope
                // completes.
                await scope.CompleteAsync();
            }
        }
    }
}
