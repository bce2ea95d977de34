/*
 * Provides admin create, rename and delete operations for plan job types, all through the plan job
 * type repository. Update and delete first check that the id exists. If it does not, they throw a
 * user-friendly exception with the localized "JobTypeNotExists" text.
 */
using Hangfire;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.PlanScheduling.Localization;
using Jalrinix.PlanScheduling.Plan;
using Jalrinix.PlanScheduling.PlanJobType.Dto;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Jalrinix.PlanScheduling.PlanJobType
{
    /// <summary>
    /// 计划作业类型后台管理者AppService实现
    /// </summary>
    public class PlanJobTypeAdminAppService: PlanSchedulingAppService, IPlanJobTypeAdminAppService
    {
        private readonly Volo.Abp.Domain.Repositories.IRepository<Jalrinix.PlanScheduling.Plan.PlanJobType> _planJobTypeRepository;
        private readonly Volo.Abp.Domain.Repositories.IRepository<Jalrinix.PlanScheduling.Plan.PlanJob> _planJobRepository;
        private readonly IStringLocalizer<PlanSchedulingResource> _stringLocalizer;

        public PlanJobTypeAdminAppService(
            Volo.Abp.Domain.Repositories.IRepository<Jalrinix.PlanScheduling.Plan.PlanJobType> planJobTypeRepository,
            Volo.Abp.Domain.Repositories.IRepository<Jalrinix.PlanScheduling.Plan.PlanJob> planJobRepository,
            IStringLocalizer<PlanSchedulingResource> stringLocalizer)
        {
            _planJobTypeRepository = planJobTypeRepository;
            _planJobRepository = planJobRepository;
            _stringLocalizer = stringLocalizer;
        }

        /// <summary>
        /// * 增加
        /// </summary>
        /// <param name="planJobTypeDto"></param>
        /// <returns></returns>
        public async Task InsertAsync(PlanJobTypeInsertDto planJobTypeDto)
        {
            // A new type gets a fresh Guid and is bound to the calling tenant's id. Only its name
            // is taken from the input.
            var newPlanJobType = new  Jalrinix.PlanScheduling.Plan.PlanJobType(Guid.NewGuid(), CurrentTenant.Id)
            {
                Name = planJobTypeDto.Name,
            };
            await _planJobTypeRepository.InsertAsync(newPlanJobType);
        }

        /// <summary>
        /// * 修改
        /// </summary>
        /// <param name="planJobTypeUpdateDto"></param>
        /// <returns></returns>
        public async Task UpdateAsync(PlanJobTypeUpdateDto planJobTypeUpdateDto)
        {
            // FindAsync returns null instead of throwing when no row matches, which is why the
            // explicit null check follows.
            var planJobType = await _planJobTypeRepository.FindAsync(t => t.Id == planJobTypeUpdateDto.Id);
            if (planJobType == null)
            {
                throw new JalrizoUserFriendlyException(_stringLocalizer["JobTypeNotExists"]);
            }
            planJobType.Name = planJobTypeUpdateDto.Name;
            // Only the Name is changed; the type keeps its id and tenant.
            await _planJobTypeRepository.UpdateAsync(planJobType);
        }

        /// <summary>
        /// * 删除
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public async Task DeleteAsync(Guid Id)
        {
            // The existence check is a separate query before the delete. Without it, deleting a
            // missing id by predicate would just remove nothing instead of reporting an error.
            if (!(await _planJobTypeRepository.GetQueryableAsync()).Any(t => t.Id == Id))
            {
                throw new JalrizoUserFriendlyException(_stringLocalizer["JobTypeNotExists"]);
            }
            await _planJobTypeRepository.DeleteAsync(t => t.Id == Id);
        }
    }
}
