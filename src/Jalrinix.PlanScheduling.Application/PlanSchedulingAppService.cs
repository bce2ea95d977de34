/*
 * Base class that points derived application services at this module's localization resource and
 * object-mapping configuration.
 */
using Jalrinix.PlanScheduling.Localization;
using Volo.Abp.Application.Services;

namespace Jalrinix.PlanScheduling;

/* Inherit your application services from this class.
 */
public abstract class PlanSchedulingAppService : ApplicationService
{
    protected PlanSchedulingAppService()
    {
        // Lets the inherited L localizer resolve texts from this resource.
        LocalizationResource = typeof(PlanSchedulingResource);
        ObjectMapperContext = typeof(PlanSchedulingApplicationModule);
    }
}
