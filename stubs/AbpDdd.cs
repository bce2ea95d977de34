// Stand-in for the ABP framework (Volo.Abp.*), which no package registry serves: entities, multi-tenancy,
// the tenant data filter, current user, repositories over an EF Core DbContext and the unit of work.
// Written from the callers in this repository; only what they use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        protected Entity(TKey id) => Id = id;

        public TKey Id { get; protected set; }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    /// <summary>An entity whose creation time and creator the repository fills in on insert.</summary>
    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>
    {
        protected CreationAuditedEntity(TKey id) : base(id) { }

        public DateTime CreationTime { get; set; }

        public Guid? CreatorId { get; set; }
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }

    public interface ICurrentTenant
    {
        Guid? Id { get; }

        IDisposable Change(Guid? id);
    }

    public class CurrentTenant : ICurrentTenant
    {
        /// <summary>
        /// The tenant is held on this instance rather than in an async-local context as in ABP, so
        /// a Change is seen only by code that holds the same instance.
        /// </summary>
        public Guid? Id { get; private set; }

        public IDisposable Change(Guid? id)
        {
            var previous = Id;
            Id = id;
            return new DisposeAction(() => Id = previous);
        }
    }
}

namespace Volo.Abp
{
    public class DisposeAction : IDisposable
    {
        private readonly Action _action;

        public DisposeAction(Action action) => _action = action;

        public void Dispose() => _action();
    }
}

namespace Volo.Abp.Data
{
    public interface IDataFilter
    {
        IDisposable Disable<TFilter>() where TFilter : class;

        bool IsEnabled<TFilter>() where TFilter : class;
    }

    public class DataFilter : IDataFilter
    {
        private readonly HashSet<Type> _disabled = new();

        public IDisposable Disable<TFilter>() where TFilter : class
            => _disabled.Add(typeof(TFilter)) ? new DisposeAction(() => _disabled.Remove(typeof(TFilter))) : new DisposeAction(() => { });

        public bool IsEnabled<TFilter>() where TFilter : class => !_disabled.Contains(typeof(TFilter));
    }
}

namespace Volo.Abp.Users
{
    public interface ICurrentUser
    {
        Guid? Id { get; }

        string UserName { get; }
    }

    /// <summary>The signed-in user of the current HTTP request, none outside a request.</summary>
    public class CurrentUser : ICurrentUser
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentUser(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        private ClaimsPrincipal Principal => _httpContextAccessor.HttpContext?.User;

        public Guid? Id => Guid.TryParse(Principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;

        public string UserName => Principal?.FindFirst(ClaimTypes.Name)?.Value;
    }

    public class UserData
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Surname { get; set; }
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class SimpleGuidGenerator : IGuidGenerator
    {
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.Uow
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class UnitOfWorkAttribute : Attribute { }

    public interface IUnitOfWork : IDisposable
    {
        Task CompleteAsync();
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Begin();
    }

    /// <summary>Every unit of work of a scope saves the scope's DbContext; a request saves it once more at its end.</summary>
    public class UnitOfWorkManager : IUnitOfWorkManager, IUnitOfWork
    {
        private readonly IServiceProvider _serviceProvider;

        public UnitOfWorkManager(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        /// <summary>
        /// Begin hands back this one object, so there is no nesting, no transaction and no
        /// rollback. Disposing without CompleteAsync leaves the changes tracked for the next save,
        /// where ABP would discard them.
        /// </summary>
        public IUnitOfWork Begin() => this;

        public Task CompleteAsync() => _serviceProvider.GetRequiredService<DbContext>().SaveChangesAsync();

        public void Dispose() { }
    }
}

namespace Volo.Abp.EntityFrameworkCore
{
    /// <summary>A DbContext that keeps every <see cref="IMultiTenant"/> entity to the current tenant while that filter is enabled.</summary>
    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        private readonly ICurrentTenant _currentTenant;
        private readonly IDataFilter _dataFilter;

        protected AbpDbContext(DbContextOptions<TDbContext> options, ICurrentTenant currentTenant, IDataFilter dataFilter) : base(options)
        {
            _currentTenant = currentTenant;
            _dataFilter = dataFilter;
        }

        public Guid? CurrentTenantId => _currentTenant.Id;

        public bool IsMultiTenantFilterEnabled => _dataFilter.IsEnabled<IMultiTenant>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => typeof(IMultiTenant).IsAssignableFrom(t.ClrType)).ToList())
            {
                var entity = Expression.Parameter(entityType.ClrType, "e");
                var tenantId = Expression.Call(typeof(EF), nameof(EF.Property), new[] { typeof(Guid?) }, entity, Expression.Constant(nameof(IMultiTenant.TenantId)));
                var context = Expression.Constant(this);
                var filter = Expression.OrElse(
                    Expression.Not(Expression.Property(context, nameof(IsMultiTenantFilterEnabled))),
                    Expression.Equal(tenantId, Expression.Property(context, nameof(CurrentTenantId))));
                modelBuilder.Entity(entityType.ClrType).HasQueryFilter(Expression.Lambda(filter, entity));
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpEfCoreServiceCollectionExtensions
    {
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services, Action<IServiceProvider, DbContextOptionsBuilder> optionsAction) where TDbContext : DbContext
        {
            services.AddDbContext<TDbContext>(optionsAction);
            services.AddScoped<DbContext>(sp => sp.GetRequiredService<TDbContext>());
            return services;
        }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity> : IQueryable<TEntity> where TEntity : class
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();

        Task<List<TEntity>> GetListAsync();

        Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true);

        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false);

        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false);

        Task DeleteAsync(TEntity entity, bool autoSave = false);

        Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false);
    }

    public interface IRepository<TEntity, TKey> : IRepository<TEntity> where TEntity : class
    {
        Task<TEntity> GetAsync(TKey id);
    }

    /// <summary>A repository over the scope's DbContext; it is the entity set's query itself.</summary>
    public class EfCoreRepository<TEntity> : IRepository<TEntity> where TEntity : class
    {
        public EfCoreRepository(DbContext dbContext, ICurrentUser currentUser)
        {
            DbContext = dbContext;
            CurrentUser = currentUser;
        }

        protected DbContext DbContext { get; }

        protected ICurrentUser CurrentUser { get; }

        protected DbSet<TEntity> DbSet => DbContext.Set<TEntity>();

        public Type ElementType => typeof(TEntity);

        public Expression Expression => ((IQueryable)DbSet).Expression;

        public IQueryProvider Provider => ((IQueryable)DbSet).Provider;

        public IEnumerator<TEntity> GetEnumerator() => ((IEnumerable<TEntity>)DbSet).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbSet);

        public Task<List<TEntity>> GetListAsync() => DbSet.ToListAsync();

        /// <summary>
        /// includeDetails is ignored, so navigation properties are not loaded; in ABP, true loads
        /// the entity's details.
        /// </summary>
        public Task<TEntity> FindAsync(Expression<Func<TEntity, bool>> predicate, bool includeDetails = true) => DbSet.FirstOrDefaultAsync(predicate);

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false)
        {
            if (entity is CreationAuditedEntity<Guid> audited)
            {
                // The time is always overwritten, and only on repository inserts of Guid-keyed
                // entities. ABP fills it on save for any added entity and keeps a time that is
                // already set.
                audited.CreationTime = DateTime.Now;
                audited.CreatorId ??= CurrentUser.Id;
            }
            DbSet.Add(entity);
            await SaveAsync(autoSave);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false)
        {
            DbSet.Update(entity);
            await SaveAsync(autoSave);
            return entity;
        }

        public async Task DeleteAsync(TEntity entity, bool autoSave = false)
        {
            DbSet.Remove(entity);
            await SaveAsync(autoSave);
        }

        public async Task DeleteAsync(Expression<Func<TEntity, bool>> predicate, bool autoSave = false)
        {
            DbSet.RemoveRange(await DbSet.Where(predicate).ToListAsync());
            await SaveAsync(autoSave);
        }

        private Task SaveAsync(bool autoSave) => autoSave ? DbContext.SaveChangesAsync() : Task.CompletedTask;
    }

    public class EfCoreRepository<TEntity, TKey> : EfCoreRepository<TEntity>, IRepository<TEntity, TKey> where TEntity : class
    {
        public EfCoreRepository(DbContext dbContext, ICurrentUser currentUser) : base(dbContext, currentUser) { }

        public async Task<TEntity> GetAsync(TKey id)
            => await DbSet.FindAsync(id) ?? throw new InvalidOperationException($"{typeof(TEntity).Name} {id} 不存在");
    }
}
