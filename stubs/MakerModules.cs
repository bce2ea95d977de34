// Stand-ins for the maker's other modules, which are not to be had: DataPipeline (the directory of
// organization units and users, here read from the JSON file named by the setting DataPipeline:DirectoryFile),
// NotificationManagement (records each notification it is sent), AuditApprove (its contracts module) and
// AbpExtensions (its user-friendly exception and user DTO). Written from the callers in this repository.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Users;

namespace DataPipeline.Application.Contracts
{
    public class DataPipelineApplicationContractsModule : AbpModule { }
}

namespace DataPipeline.Application.Contracts.OrgaizationUnits
{
    public class HdOrganizationUnitWithDetailsDto
    {
        public Guid Id { get; set; }

        public Guid? ParentId { get; set; }

        public string DisplayName { get; set; }
    }

    public class HdIdentityUserDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }

        public List<Guid> OrganizationUnitIds { get; set; } = new();
    }

    public class HdGetIdentityUsersInput { }

    public interface IHdOrganizationUnitLookupAppService
    {
        /// <summary>The unit, null when there is none.</summary>
        Task<HdOrganizationUnitWithDetailsDto> GetAsync(Guid id);

        /// <summary>The unit and every unit below it; all units when no id is given.</summary>
        Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetListAllAsync(Guid? id = null);

        Task<PagedResultDto<HdIdentityUserDto>> GetMembersAsync(Guid id, HdGetIdentityUsersInput input);
    }
}

namespace DataPipeline.Application.Contracts.Users
{
    public interface IHdUserAppService
    {
        Task<UserData> FindByIdAsync(Guid id);

        Task<List<HdOrganizationUnitWithDetailsDto>> GetOrganizationUnitsAsync(Guid userId);
    }

    /// <summary>The directory, read once from the JSON file of the setting DataPipeline:DirectoryFile.</summary>
    public class HdDirectoryAppService : IHdUserAppService, IHdOrganizationUnitLookupAppService, ISingletonDependency
    {
        private readonly Lazy<Directory> _directory;

        public HdDirectoryAppService(IConfiguration configuration)
        {
            _directory = new Lazy<Directory>(() => JsonSerializer.Deserialize<Directory>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, configuration["DataPipeline:DirectoryFile"]!)),
                new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
        }

        private List<HdOrganizationUnitWithDetailsDto> Units => _directory.Value.OrganizationUnits;

        private List<HdIdentityUserDto> Users => _directory.Value.Users;

        public Task<HdOrganizationUnitWithDetailsDto> GetAsync(Guid id)
            => Task.FromResult(Units.FirstOrDefault(u => u.Id == id));

        public Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetListAllAsync(Guid? id = null)
        {
            var result = id.HasValue ? Units.Where(u => u.Id == id).ToList() : Units.ToList();
            for (var i = 0; id.HasValue && i < result.Count; i++)
            {
                result.AddRange(Units.Where(u => u.ParentId == result[i].Id));
            }
            return Task.FromResult(new ListResultDto<HdOrganizationUnitWithDetailsDto> { Items = result });
        }

        public Task<PagedResultDto<HdIdentityUserDto>> GetMembersAsync(Guid id, HdGetIdentityUsersInput input)
        {
            var members = Users.Where(u => u.OrganizationUnitIds.Contains(id)).ToList();
            return Task.FromResult(new PagedResultDto<HdIdentityUserDto> { Items = members, TotalCount = members.Count });
        }

        public Task<UserData> FindByIdAsync(Guid id)
        {
            var user = Users.FirstOrDefault(u => u.Id == id);
            return Task.FromResult(user == null ? null : new UserData { Id = user.Id, Name = user.Name, Surname = user.Surname });
        }

        public Task<List<HdOrganizationUnitWithDetailsDto>> GetOrganizationUnitsAsync(Guid userId)
            => Task.FromResult(Units.Where(u => Users.Any(m => m.Id == userId && m.OrganizationUnitIds.Contains(u.Id))).ToList());

        private class Directory
        {
            public List<HdOrganizationUnitWithDetailsDto> OrganizationUnits { get; set; } = new();

            public List<HdIdentityUserDto> Users { get; set; } = new();
        }
    }
}

namespace Jalrinix.NotificationManagement.Notifications
{
    public class CreateNotificationDto { }

    public interface INotificationAppService
    {
        Task CreateNotificationAsync(CreateNotificationDto input);
    }

    /// <summary>Records every notification it is sent.</summary>
    public class NotificationAppService : INotificationAppService, ISingletonDependency
    {
        public ConcurrentQueue<CreateNotificationDto> Sent { get; } = new();

        public Task CreateNotificationAsync(CreateNotificationDto input)
        {
            Sent.Enqueue(input);
            return Task.CompletedTask;
        }
    }
}

namespace Jalrinix.AuditApprove
{
    public class AuditApproveApplicationContractsModule : AbpModule { }
}

namespace Jalrinix.AbpExtensions.ErrorCodes
{
    public class JalrizoUserFriendlyException : UserFriendlyException
    {
        public JalrizoUserFriendlyException(string message) : base(message) { }
    }
}

namespace Jalrinix.AbpExtensions.Users
{
    public class UserDataDto
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }
}
