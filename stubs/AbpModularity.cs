// Stand-in for the ABP framework (Volo.Abp.*), which no package registry serves: module system,
// dependency-injection markers and the loader that registers each module's services by convention.
// Written from the callers in this repository; only what they use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Guids;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.DependencyInjection
{
    public interface ITransientDependency { }

    public interface ISingletonDependency { }
}

namespace Volo.Abp.Modularity
{
    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(Microsoft.Extensions.DependencyInjection.IServiceCollection services) => Services = services;

        public Microsoft.Extensions.DependencyInjection.IServiceCollection Services { get; }
    }

    public abstract class AbpModule
    {
        protected internal ServiceConfigurationContext ServiceConfigurationContext { get; internal set; }

        public virtual void ConfigureServices(ServiceConfigurationContext context) { }

        protected void Configure<TOptions>(Action<TOptions> configureOptions) where TOptions : class
            => Microsoft.Extensions.DependencyInjection.OptionsServiceCollectionExtensions.Configure(ServiceConfigurationContext.Services, configureOptions);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class DependsOnAttribute : Attribute
    {
        public DependsOnAttribute(params Type[] dependedTypes) => DependedTypes = dependedTypes;

        public Type[] DependedTypes { get; }
    }
}

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule { }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperModule : AbpModule { }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpApplicationServiceCollectionExtensions
    {
        /// <summary>Loads the module and all it depends on, dependencies first, and configures their services.</summary>
        public static IServiceCollection AddApplication<TStartupModule>(this IServiceCollection services) where TStartupModule : AbpModule
        {
            services.AddHttpContextAccessor();
            services.AddScoped<ICurrentTenant, CurrentTenant>();
            services.AddScoped<IDataFilter, DataFilter>();
            services.AddScoped<ICurrentUser, CurrentUser>();
            services.AddScoped<IUnitOfWorkManager, UnitOfWorkManager>();
            services.AddScoped<ILocalEventBus, LocalEventBus>();
            services.AddSingleton<IGuidGenerator, SimpleGuidGenerator>();
            services.AddSingleton<IStringLocalizerFactory, JsonStringLocalizerFactory>();
            services.AddTransient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>));
            services.AddTransient(typeof(IRepository<>), typeof(EfCoreRepository<>));
            services.AddTransient(typeof(IRepository<,>), typeof(EfCoreRepository<,>));

            var modules = new List<Type>();
            Visit(typeof(TStartupModule), modules);
            var assemblies = new HashSet<Assembly>();
            foreach (var moduleType in modules)
            {
                if (assemblies.Add(moduleType.Assembly))
                {
                    RegisterByConvention(services, moduleType.Assembly);
                }
                var module = (AbpModule)Activator.CreateInstance(moduleType)!;
                module.ServiceConfigurationContext = new ServiceConfigurationContext(services);
                // Only ConfigureServices is called here, one module at a time, whereas ABP runs
                // PreConfigureServices on every module before any ConfigureServices, and
                // PostConfigureServices after them all.
                module.ConfigureServices(module.ServiceConfigurationContext);
            }
            return services;
        }

        private static void Visit(Type moduleType, List<Type> modules)
        {
            if (modules.Contains(moduleType))
            {
                return;
            }
            foreach (var depended in moduleType.GetCustomAttributes<DependsOnAttribute>().SelectMany(a => a.DependedTypes))
            {
                Visit(depended, modules);
            }
            modules.Add(moduleType);
        }

        private static void RegisterByConvention(IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
            {
                ServiceLifetime lifetime;
                // Only the singleton and transient markers are recognised in this stub, while ABP
                // also registers classes marked with IScopedDependency as scoped.
                if (typeof(ISingletonDependency).IsAssignableFrom(type)) lifetime = ServiceLifetime.Singleton;
                else if (typeof(ITransientDependency).IsAssignableFrom(type)) lifetime = ServiceLifetime.Transient;
                else continue;

                services.Add(new ServiceDescriptor(type, sp =>
                {
                    var instance = ActivatorUtilities.CreateInstance(sp, type);
                    if (instance is ApplicationService applicationService)
                    {
                        applicationService.LazyServiceProvider = sp;
                    }
                    return instance;
                }, lifetime));
                // This stub registers every interface the class implements, whereas ABP by default
                // exposes only the class itself and the interfaces whose names match it by its
                // naming convention.
                foreach (var serviceType in type.GetInterfaces())
                {
                    services.Add(new ServiceDescriptor(serviceType, sp => sp.GetRequiredService(type), lifetime));
                }
                if (typeof(IApplicationService).IsAssignableFrom(type))
                {
                    services.AddSingleton(new AppServiceType(type));
                }
            }
        }
    }

    /// <summary>An application service class served over HTTP.</summary>
    public record AppServiceType(Type Type);
}
