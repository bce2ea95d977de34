namespace Jalrinix.PlanScheduling.Enums
{
    /// <summary>
    /// 任务级别
    /// </summary>
    public enum PriorityLevel
    {
        /// <summary>
        /// 普通
        /// </summary>
        Normal = 0,

        /// <summary>
        /// 重要
        /// </summary>
        High = 1,

        /// <summary>
        /// 紧急
        /// </summary>
        Urgent = 2
    }
}
