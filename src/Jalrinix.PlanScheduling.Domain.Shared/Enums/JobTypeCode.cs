namespace Jalrinix.PlanScheduling.Enums
{
    /// <summary>
    /// 作业类型编码
    /// </summary>
    public enum JobTypeCode
    {
        /// <summary>
        /// 作业流程
        /// </summary>
        Procedure = 0,

        /// <summary>
        /// 文本
        /// </summary>
        Text = 1,

        /// <summary>
        /// 日程
        /// </summary>
        Daily = 2
    }
}
