/*
 * Event payload naming the plan by id and the priority given to its generated schedule entry.
 */
using System;
using Jalrinix.PlanScheduling.Enums;

namespace Jalrinix.PlanScheduling.Plan.Manager.Dto
{
    /// <summary>
    /// 计划发布事件
    /// </summary>
    public class PlanCreatedEventData
    {
        public Guid Id { get; set; }

        public PriorityLevel PriorityLevel { get; set; }
    }
}
