namespace Jalrinix.PlanScheduling.Enums
{
    /// <summary>
    /// 计划执行状态
    /// </summary>
    public enum PlanJobStateStatus
    {
        /// <summary>
        /// 执行中
        /// </summary>
        Running = 0,

        /// <summary>
        /// 已完成
        /// </summary>
        Finished = 1,

        /// <summary>
        /// 已作废
        /// </summary>
        Cancel = 2,

        /// <summary>
        /// 失效
        /// </summary>
        Invalid = 3
    }
}
