using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Jalrinix.PlanScheduling.PlanStateTemp
{
    /// <summary>
    /// 计划暂存表AppService
    /// </summary>
    public interface IPlanStateTempAppService : IApplicationService
    {
        /// <summary>
        /// 修改提前提醒分钟数，重新安排提醒
        /// </summary>
        Task Edit(Guid tempId, int EarlierWarnMinite);
    }
}
