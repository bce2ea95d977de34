/*
 * Lets a user change how many minutes before a temp entry's BeginTime the warning fires. The
 * entry's Hangfire job is replaced to match. Edit loads the entry, deletes its existing scheduled
 * job, sends a notification right away, stores the new minutes, and then schedules a fresh
 * notification job. The new job's id is kept on the entry.
 */
using AutoMapper;
using Hangfire;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.NotificationManagement.Notifications;
using Jalrinix.PlanScheduling.Enums;
using Jalrinix.PlanScheduling.Plan;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
// PlanScheduling平台状态暂存表AppService实现
namespace Jalrinix.PlanScheduling.PlanStateTemp
{
    public class PlanStateTempAppService : PlanSchedulingAppService, IPlanStateTempAppService
    {
        private readonly Volo.Abp.Domain.Repositories.IRepository<Jalrinix.PlanScheduling.Plan.PlanSchedulingStateTemp> _planSchedulingStateTempRepository;
        private readonly INotificationAppService _notificationAppService;
        public PlanStateTempAppService(Volo.Abp.Domain.Repositories.IRepository<Jalrinix.PlanScheduling.Plan.PlanSchedulingStateTemp> planSchedulingStateTempRepository, 
            INotificationAppService notificationAppService)
        {
            _planSchedulingStateTempRepository = planSchedulingStateTempRepository;
            _notificationAppService = notificationAppService;
        }


        #region 计划暂存表用户修改

        /// <summary>
        ///  *修改
        /// </summary>
        public async Task Edit(Guid tempId,int EarlierWarnMinite)
        {
            var queryable =  await _planSchedulingStateTempRepository.GetQueryableAsync();
            var tempEdit = queryable.FirstOrDefault(t => t.Id == tempId);
            // The old job is removed first so that only one reminder stays scheduled for the
            // entry.
            BackgroundJob.Delete(tempEdit.BackgroundJobId);
            await _notificationAppService.CreateNotificationAsync(new CreateNotificationDto());
            tempEdit.EarlierWarnMinite = EarlierWarnMinite;
            // The delay equals BeginTime minus the warning minutes, minus now. For example, with
            // BeginTime at 10:00, 15 minutes and now at 9:00, the job fires 45 minutes later.
            tempEdit.BackgroundJobId = BackgroundJob.Schedule<INotificationAppService>(t => t.CreateNotificationAsync(new CreateNotificationDto()),
                tempEdit.BeginTime.AddMinutes(-(tempEdit.EarlierWarnMinite.Value)) - DateTime.Now);
        }
        #endregion
    }
}
