/*
 * Request and response shapes for jobs: creating, updating and deleting a job, returning it, and
 * writing and reading execution records against a schedule entry. Create and update inputs carry
 * steps as ProcedureItemOutput items, while PlanJobDto returns only their ids. Records are posted
 * as one StateTempId with many items, and each record comes back as a PlanJobRecordDto with the
 * user's name added.
 */
using System;
using System.Collections.Generic;

namespace Jalrinix.PlanScheduling.Plan.Dto
{
    /// <summary>
    /// 作业步骤
    /// </summary>
    public class ProcedureItemOutput
    {
        public Guid ProcedureId { get; set; }

        public string ProcedureName { get; set; }

        public int WorkflowStatus { get; set; }
    }

    public class CreateJobInput
    {
        public string JobName { get; set; }

        public Guid? ParentId { get; set; }

        public Guid? GroupId { get; set; }

        /// <summary>
        /// 是否日程，是则作业类型为日程
        /// </summary>
        public bool IsDailyScheduling { get; set; }

        /// <summary>
        /// 作业类型
        /// </summary>
        public Guid? TaskType { get; set; }

        public string Desc { get; set; }

        public string Labels { get; set; }

        public string Accessory { get; set; }

        public Guid? GttProjectId { get; set; }

        /// <summary>
        /// Starts as an empty list, so a request that omits the field still yields a list to
        /// iterate rather than null.
        /// </summary>
        public List<ProcedureItemOutput> ProcedureIds { get; set; } = new();
    }

    /// <summary>
    /// Has no ParentId, GroupId or GttProjectId, so those values cannot be changed through this
    /// input. Group membership is set through AddOrUpdateJobsGroupInput.
    /// </summary>
    public class UpdateJobInput
    {
        public Guid JobId { get; set; }

        public string JobName { get; set; }

        public bool IsDailyScheduling { get; set; }

        public Guid? TaskType { get; set; }

        public string Desc { get; set; }

        public string Labels { get; set; }

        public string Accessory { get; set; }

        /// <summary>
        /// Same empty-list default as on CreateJobInput.
        /// </summary>
        public List<ProcedureItemOutput> ProcedureIds { get; set; } = new();
    }

    public class DeleteJobInput
    {
        public Guid JobId { get; set; }
    }

    public class PlanJobDto
    {
        public Guid Id { get; set; }

        public Guid? ParentId { get; set; }

        public Guid? GroupId { get; set; }

        /// <summary>
        /// Not nullable here, unlike the optional TaskType on the inputs, and it matches
        /// PlanJob.TaskType.
        /// </summary>
        public Guid TaskType { get; set; }

        public string JobName { get; set; }

        public string Desc { get; set; }

        public string Labels { get; set; }

        public string Accessory { get; set; }

        /// <summary>
        /// Typed as object, so its entries have no fixed shape in this contract. Accessory beside
        /// it keeps the raw comma-separated file id string that UploadFileHelper.GetFileIds splits.
        /// </summary>
        public List<object> AccessoryList { get; set; }

        public List<Guid> ProcedureIds { get; set; }
    }

    public class PlanJobRecordDto
    {
        public Guid Id { get; set; }

        public Guid StateTempId { get; set; }

        public Guid? WorkItemId { get; set; }

        public string Content { get; set; }

        public Guid UserId { get; set; }

        public string UserName { get; set; }

        public DateTime RecordTime { get; set; }
    }

    public class JobRecordInput
    {
        public Guid StateTempId { get; set; }

        /// <summary>
        /// Defaults to an empty list. Each item pairs an optional step id with its text, all under
        /// the one StateTempId.
        /// </summary>
        public List<JobRecordItemInput> Items { get; set; } = new();
    }

    public class JobRecordItemInput
    {
        public Guid? WorkItemId { get; set; }

        public string Content { get; set; }
    }
}
