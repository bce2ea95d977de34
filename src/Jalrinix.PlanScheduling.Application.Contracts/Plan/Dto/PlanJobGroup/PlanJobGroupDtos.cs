/*
 * Shapes for a tree of job groups. Each group points to its parent by ParentId. One input both
 * adds and renames a group, depending on whether Id is set, and another places a job into a group.
 */
using System;

namespace Jalrinix.PlanScheduling.Plan.Dto.PlanJobGroup
{
    public class PlanJobGroupOutput
    {
        /// <summary>
        /// Sets all three properties at once, so every output is built with its id and parent
        /// already known.
        /// </summary>
        public PlanJobGroupOutput(string name, Guid id, Guid? parentId)
        {
            Name = name;
            Id = id;
            ParentId = parentId;
        }

        public string Name { get; set; }

        public Guid Id { get; set; }

        public Guid? ParentId { get; set; }
    }

    public class AddPlanJobGroupInput
    {
        /// <summary>
        /// 为空时新增
        /// </summary>
        public Guid? Id { get; set; }

        public string Name { get; set; }

        public Guid? ParentId { get; set; }

        public Guid? GttProjectId { get; set; }
    }

    public class AddOrUpdateJobsGroupInput
    {
        public Guid JobId { get; set; }

        /// <summary>
        /// Nullable, matching PlanJob.GroupId, so a job can also be left with no group.
        /// </summary>
        public Guid? GroupId { get; set; }
    }
}
