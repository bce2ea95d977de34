/*
 * Defines the AutoMapper maps from plan scheduling entities and user types to their DTOs. The
 * AutoIngnore extension uses reflection to mark certain destination properties as ignored: those
 * with no public source property of the same name, and those whose same-named source property has
 * a different type. This lets the maps in the profile pass the validation that the application
 * module turns on.
 */
using AutoMapper;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Jalrinix.PlanScheduling.Plan;
using Jalrinix.PlanScheduling.Plan.Dto;
using Jalrinix.AbpExtensions.Users;
using System.Linq;
using System.Reflection;
using Volo.Abp.Users;
using UserDataDto = Jalrinix.AbpExtensions.Users.UserDataDto;

namespace Jalrinix.PlanScheduling;

public static class AutoMapperHelper
{
    /// <summary>
    /// Compares public properties by name and then by exact type. For example, if the destination
    /// has string Status and the source has int Status, Status is ignored and stays unset rather
    /// than being converted.
    /// </summary>
    public static IMappingExpression<TSource, TDestination> AutoIngnore<TSource, TDestination>(
        this IMappingExpression<TSource, TDestination> map)
    {
        var souccesProperties = typeof(TSource).GetProperties();
        typeof(TDestination).GetProperties()
            .Where(x => (souccesProperties.All(s => s.Name != x.Name)) ||
                        ((souccesProperties.Any(s => s.Name == x.Name) &&
                          souccesProperties.FirstOrDefault(s => s.Name == x.Name).PropertyType != x.PropertyType)))
            .ToList().ForEach(t =>
            {
                // Ignores by member name, so only matching properties that have the same type are
                // mapped by AutoMapper's convention.
                map.ForMember(t.Name, d => d.Ignore());
            });
        return map;
    }
}

public class PlanSchedulingApplicationAutoMapperProfile : Profile
{
    public PlanSchedulingApplicationAutoMapperProfile()
    {
        CreateMap<PlanJob, PlanJobDto>().AutoIngnore();
        CreateMap<PlanSchedulingState, PlanJobStateOutput>().AutoIngnore();
        CreateMap<PlanJobRecord, PlanJobRecordDto>().AutoIngnore();
        CreateMap<PlanSchedulingState, PlanStateDto>().AutoIngnore();
        CreateMap<PlanSchedulings, PlanJobItemForEditDto>().AutoIngnore();
        CreateMap<UserDataDto, UserOutputDto>().AutoIngnore();


        // These maps use MemberList.Destination without AutoIngnore, so validation requires every
        // destination member to be matched by a source member.
        CreateMap<Volo.Abp.Users.UserData, Dto.UserListDto>(MemberList.Destination);
        CreateMap<HdIdentityUserDto, Volo.Abp.Users.UserData>(MemberList.Destination);

        CreateMap<PlanSchedulingStateTemp, PlanSchedulingStateTempOutPut>(MemberList.Destination);
        CreateMap<PlanSchedulings, PlanSchedulingOutPut>(MemberList.Destination);
        CreateMap<PlanSchedulingStateTemp, PlanJobStateOutput>().AutoIngnore();
        CreateMap<PlanSchedulings, PlanJobStateOutput>().AutoIngnore();
    }
}
