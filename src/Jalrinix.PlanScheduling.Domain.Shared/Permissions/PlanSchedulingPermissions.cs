/*
 * Defines permission name constants in four groups under one root: job management, plan
 * management, plan progress and job group management. Each name is built by joining parts with
 * dots, so PlanManage.AddPlan is "PlanScheduling.PlanManage.AddPlan". Every operation name extends
 * its group's Default. Being const, the names can be used in attributes, and their values are
 * fixed at compile time in each assembly that references them.
 */
namespace Jalrinix.PlanScheduling.Domain.Shared.Permissions
{
    /// <summary>
    /// 计划排程权限名称
    /// </summary>
    public static class PlanSchedulingPermissions
    {
        public const string GroupName = "PlanScheduling";

        /// <summary>
        /// 作业管理
        /// </summary>
        public static class PlanManage
        {
            /// <summary>
            /// Every name in this class starts with this value, so renaming the root changes all of
            /// them. Grants that ABP stored under the old names would then no longer match.
            /// </summary>
            public const string Default = GroupName + ".PlanManage";
            public const string AddPlan = Default + ".AddPlan";
            public const string UpdatePlan = Default + ".UpdatePlan";
            public const string DeletePlan = Default + ".DeletePlan";
            public const string LookPlanList = Default + ".LookPlanList";
        }

        /// <summary>
        /// 计划管理
        /// </summary>
        public static class PlanSchedulingManage
        {
            /// <summary>
            /// This class holds nine names: the Default plus eight operations on plans.
            /// </summary>
            public const string Default = GroupName + ".PlanSchedulingManage";
            public const string AddPlanScheduling = Default + ".AddPlanScheduling";
            public const string UpdatePlanScheduling = Default + ".UpdatePlanScheduling";
            public const string DeletePlanScheduling = Default + ".DeletePlanScheduling";
            public const string CancelPlanScheduling = Default + ".CancelPlanScheduling";
            public const string LaunchPlanScheduling = Default + ".LaunchPlanScheduling";
            public const string GetPlanSchedulingList = Default + ".GetPlanSchedulingList";
            public const string LookPlanSchedulingDetail = Default + ".LookPlanSchedulingDetail";
            public const string PlanSchedulingDetail = Default + ".PlanSchedulingDetail";
        }

        /// <summary>
        /// 计划进度
        /// </summary>
        public static class PlanSchedulingProgress
        {
            public const string Default = GroupName + ".PlanSchedulingProgress";
            public const string LookPlanSchedulingProgress = Default + ".LookPlanSchedulingProgress";
            /// <summary>
            /// Removal sits under progress rather than plan management, so it is a separate name
            /// from DeletePlanScheduling.
            /// </summary>
            public const string RemovePlanScheduling = Default + ".RemovePlanScheduling";
        }

        /// <summary>
        /// 作业分组管理
        /// </summary>
        public static class PlanGroupManage
        {
            public const string Default = GroupName + ".PlanGroupManage";
            public const string LookPlanGroup = Default + ".LookPlanGroup";
            public const string AddOrUpdatePlanGroup = Default + ".AddOrUpdatePlanGroup";
            public const string DeletePlanGroup = Default + ".DeletePlanGroup";
        }
    }
}
