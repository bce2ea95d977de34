/*
 * Declares a sample service with two calls, GetAsync and GetAuthorizedAsync, each returning a
 * SampleDto that holds one integer.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;

namespace Jalrinix.PlanScheduling.Samples
{
    public interface ISampleAppService : IApplicationService
    {
        Task<SampleDto> GetAsync();

        Task<SampleDto> GetAuthorizedAsync();
    }

    public class SampleDto
    {
        public int Value { get; set; }
    }
}
