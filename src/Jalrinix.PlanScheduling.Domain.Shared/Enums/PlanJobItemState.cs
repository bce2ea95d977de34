namespace Jalrinix.PlanScheduling.Enums
{
    /// <summary>
    /// 计划状态
    /// </summary>
    public enum PlanJobItemState
    {
        /// <summary>
        /// 未发布
        /// </summary>
        UnSend = 0,

        /// <summary>
        /// 待执行
        /// </summary>
        UnStart = 1,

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
