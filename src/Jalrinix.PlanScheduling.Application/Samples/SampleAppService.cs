/*
 * Sample service that returns the same fixed DTO twice: once to any caller and once only to
 * authenticated callers.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Services;

namespace Jalrinix.PlanScheduling.Samples;

public class SampleAppService : PlanSchedulingAppService, ISampleAppService
{
    public Task<SampleDto> GetAsync()
    {
        // Task.FromResult wraps the value because no asynchronous work happens.
        return Task.FromResult(
            new SampleDto
            {
                Value = 42
            }
        );
    }

    /// <summary>
    /// ABP rejects unauthenticated callers before the body runs.
    /// </summary>
    [Authorize]
    public Task<SampleDto> GetAuthorizedAsync()
    {
        // The read result is discarded and does not affect the returned value.
        _ = CurrentUser; //Get current user..
        return Task.FromResult(
            new SampleDto
            {
                Value = 42
            }
        );
    }
}
