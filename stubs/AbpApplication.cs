// Stand-in for the ABP framework (Volo.Abp.*), which no package registry serves: application services, DTOs,
// the AutoMapper object mapper, JSON localization, the local event bus, the Quartz worker base and the
// string and query extensions. Written from the callers in this repository; only what they use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Quartz;
using Volo.Abp.AutoMapper;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp
{
    /// <summary>An error whose message is shown to the user.</summary>
    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string message) : base(message) { }
    }
}

namespace Volo.Abp.Application.Dtos
{
    public class ListResultDto<T>
    {
        public IReadOnlyList<T> Items { get; set; } = new List<T>();
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }
    }

    public class PagedResultRequestDto
    {
        public int SkipCount { get; set; }

        /// <summary>
        /// Nothing here limits this value, unlike ABP, which rejects a MaxResultCount below 1 or
        /// above its maximum of 1000.
        /// </summary>
        public int MaxResultCount { get; set; } = 10;
    }

    public class NameValueDto<T>
    {
        public string Name { get; set; }

        public T Value { get; set; }
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService { }

    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        /// <summary>The scope's services, set when the service is resolved.</summary>
        public IServiceProvider LazyServiceProvider { get; set; }

        protected Type LocalizationResource { get; set; }

        protected Type ObjectMapperContext { get; set; }

        protected IGuidGenerator GuidGenerator => LazyServiceProvider.GetRequiredService<IGuidGenerator>();

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.GetRequiredService<ICurrentTenant>();

        protected ICurrentUser CurrentUser => LazyServiceProvider.GetRequiredService<ICurrentUser>();

        /// <summary>
        /// ObjectMapperContext is ignored, so every service gets the one shared mapper; ABP instead
        /// picks the mapper registered for that context.
        /// </summary>
        protected IObjectMapper ObjectMapper => LazyServiceProvider.GetRequiredService<IObjectMapper>();

        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.GetRequiredService<IUnitOfWorkManager>();

        protected IStringLocalizer L => LazyServiceProvider.GetRequiredService<IStringLocalizerFactory>().Create(LocalizationResource);
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapper _mapper;

        public AutoMapperObjectMapper(IOptions<AbpAutoMapperOptions> options)
        {
            var configuration = new MapperConfiguration(expression =>
            {
                foreach (var assembly in options.Value.Assemblies)
                {
                    expression.AddMaps(assembly);
                }
            });
            if (options.Value.Validate)
            {
                configuration.AssertConfigurationIsValid();
            }
            _mapper = configuration.CreateMapper();
        }

        public TDestination Map<TSource, TDestination>(TSource source) => _mapper.Map<TSource, TDestination>(source);
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Assembly> Assemblies { get; } = new();

        public bool Validate { get; private set; }

        public void AddMaps<TModule>(bool validate = false)
        {
            Assemblies.Add(typeof(TModule).Assembly);
            Validate |= validate;
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
            => services.AddSingleton<IObjectMapper, AutoMapperObjectMapper>();
    }
}

namespace Volo.Abp.Localization
{
    /// <summary>Localizers for a resource class, read from the JSON files embedded under a Localization folder of its assembly.</summary>
    public class JsonStringLocalizerFactory : IStringLocalizerFactory
    {
        public IStringLocalizer Create(Type resourceSource)
        {
            var assembly = resourceSource.Assembly;
            var texts = new Dictionary<string, string>();
            // Files of every culture are merged into one table, so when two files define the same
            // key the last one read wins; ABP keeps texts per culture and picks them by the
            // current UI culture.
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.Contains(".Localization.") && n.EndsWith(".json")))
            {
                using var stream = assembly.GetManifestResourceStream(name)!;
                using var document = JsonDocument.Parse(stream);
                foreach (var text in document.RootElement.GetProperty("texts").EnumerateObject())
                {
                    texts[text.Name] = text.Value.GetString();
                }
            }
            return new DictionaryStringLocalizer(texts);
        }

        public IStringLocalizer Create(string baseName, string location) => throw new NotSupportedException();

        private class DictionaryStringLocalizer : IStringLocalizer
        {
            private readonly Dictionary<string, string> _texts;

            public DictionaryStringLocalizer(Dictionary<string, string> texts) => _texts = texts;

            public LocalizedString this[string name]
                => _texts.TryGetValue(name, out var value) ? new LocalizedString(name, value) : new LocalizedString(name, name, true);

            public LocalizedString this[string name, params object[] arguments]
                => new(name, string.Format(this[name].Value, arguments), this[name].ResourceNotFound);

            public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
                => _texts.Select(t => new LocalizedString(t.Key, t.Value));
        }
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData);
    }

    /// <summary>Hands an event at once to every handler registered in the current scope.</summary>
    public class LocalEventBus : ILocalEventBus
    {
        private readonly IServiceProvider _serviceProvider;

        public LocalEventBus(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public async Task PublishAsync<TEvent>(TEvent eventData)
        {
            // Handlers run at once; ABP's local bus by default waits for the current unit of work
            // to complete before handling the event.
            foreach (var handler in _serviceProvider.GetServices<ILocalEventHandler<TEvent>>())
            {
                await handler.HandleEventAsync(eventData);
            }
        }
    }
}

namespace Volo.Abp.BackgroundWorkers.Quartz
{
    /// <summary>A Quartz job; when <see cref="AutoRegister"/> is set, the host schedules its <see cref="JobDetail"/> with its <see cref="Trigger"/>.</summary>
    public abstract class QuartzBackgroundWorkerBase : IJob, ITransientDependency
    {
        /// <summary>
        /// Defaults to false here, so a worker is scheduled only if it sets this itself; in ABP it
        /// defaults to true.
        /// </summary>
        public bool AutoRegister { get; set; }

        public IJobDetail JobDetail { get; set; }

        public ITrigger Trigger { get; set; }

        public abstract Task Execute(IJobExecutionContext context);

        ValueTask IJob.Execute(IJobExecutionContext context, CancellationToken cancellationToken) => new(Execute(context));
    }
}

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);

        public static bool IsNullOrEmpty<T>(this ICollection<T> source) => source == null || source.Count == 0;
    }
}

namespace System.Linq
{
    public static class AbpQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
            => condition ? query.Where(predicate) : query;

        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, int skipCount, int maxResultCount)
            => query.Skip(skipCount).Take(maxResultCount);
    }
}
