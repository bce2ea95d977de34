namespace Jalrinix.PlanScheduling.Localization
{
    /// <summary>
    /// 计划排程本地化资源，文本见 Localization/PlanScheduling/*.json
    /// </summary>
    public class PlanSchedulingResource
    {
    }
}
