/*
 * Declares admin operations to add, rename and delete job types, taking the insert and update
 * shapes and a bare id for deletion.
 */
using System;
using System.Threading.Tasks;
using Jalrinix.PlanScheduling.PlanJobType.Dto;
using Volo.Abp.Application.Services;

namespace Jalrinix.PlanScheduling.PlanJobType
{
    /// <summary>
    /// 计划作业类型后台管理者AppService
    /// </summary>
    public interface IPlanJobTypeAdminAppService : IApplicationService
    {
        Task InsertAsync(PlanJobTypeInsertDto planJobTypeDto);

        Task UpdateAsync(PlanJobTypeUpdateDto planJobTypeUpdateDto);

        Task DeleteAsync(Guid Id);
    }
}
