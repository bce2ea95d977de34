/*
 * Reacts in process to the plan publish event by giving a single plan its first schedule entry.
 * The entry spans the plan's own begin and end and uses the priority carried by the event.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.PlanScheduling.Plan.Manager.Dto;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;

namespace Jalrinix.PlanScheduling.Plan.Manager
{
    /// <summary>
    /// 计划发布：单次计划尚无排程时生成其排程，循环计划由 CreatePlanTempStateByLoop 生成
    /// </summary>
    public class PlanCreatedEventHandler : ILocalEventHandler<PlanCreatedEventData>, ITransientDependency
    {
        private readonly IRepository<PlanSchedulings, Guid> _planRepository;
        private readonly IRepository<PlanSchedulingStateTemp> _tempStateRepository;
        private readonly PlanSchedulingManager _planSchedulingManager;

        public PlanCreatedEventHandler(
            IRepository<PlanSchedulings, Guid> planRepository,
            IRepository<PlanSchedulingStateTemp> tempStateRepository,
            PlanSchedulingManager planSchedulingManager)
        {
            _planRepository = planRepository;
            _tempStateRepository = tempStateRepository;
            _planSchedulingManager = planSchedulingManager;
        }

        public async Task HandleEventAsync(PlanCreatedEventData eventData)
        {
            // GetAsync throws if no plan has this id, so the event fails rather than being
            // silently dropped.
            var plan = await _planRepository.GetAsync(eventData.Id);
            // Loop plans are skipped, and so is any plan that already has an entry. A repeated
            // event therefore adds no second entry.
            if (plan.IsLoop || await _tempStateRepository.AnyAsync(t => t.PlanId == plan.Id))
            {
                return;
            }
            await _planSchedulingManager.InsertTempStateAsync(plan, plan.BeginTime, plan.EndTime, eventData.PriorityLevel);
        }
    }
}
