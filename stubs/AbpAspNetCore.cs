// Stand-in for the ABP framework's ASP.NET Core and Quartz integration (Volo.Abp.AspNetCore.*,
// Volo.Abp.BackgroundWorkers.Quartz), which no package registry serves: every application service as an HTTP
// endpoint at api/app/{service}/{method}, [Authorize] honoured, one unit of work a request, UserFriendlyException
// answered 403, and the Quartz scheduling of background workers. Sign-in is not rebuilt: the header X-User-Id
// (and X-User-Name) signs a request in as that user, and __tenant (header or query) names its tenant.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Quartz;
using Volo.Abp;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Microsoft.AspNetCore.Builder
{
    public static class AbpApplicationBuilderExtensions
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>Signs requests in from their headers and serves every application service at api/app/{service}/{method}.</summary>
        public static WebApplication InitializeApplication(this WebApplication app)
        {
            app.Use(async (context, next) =>
            {
                var userId = context.Request.Headers["X-User-Id"].ToString();
                if (Guid.TryParse(userId, out _))
                {
                    context.User = new ClaimsPrincipal(new ClaimsIdentity(new[]
                    {
                        new Claim(ClaimTypes.NameIdentifier, userId),
                        new Claim(ClaimTypes.Name, context.Request.Headers["X-User-Name"].ToString())
                    }, "X-User"));
                }
                var tenant = context.Request.Headers["__tenant"].ToString();
                // Only a tenant Guid is taken; ABP also accepts a tenant name in __tenant.
                if (Guid.TryParse(tenant == "" ? context.Request.Query["__tenant"].ToString() : tenant, out var tenantId))
                {
                    context.RequestServices.GetRequiredService<ICurrentTenant>().Change(tenantId);
                }
                await next();
            });
            var services = app.Services.GetServices<AppServiceType>().Select(s => s.Type).ToList();
            app.Map("api/app/{service}/{method}", context => InvokeAsync(context, services));
            return app;
        }

        private static string Normalize(string name, string suffix)
        {
            name = name.Replace("-", "").ToLowerInvariant();
            return name.EndsWith(suffix) ? name[..^suffix.Length] : name;
        }

        private static async Task InvokeAsync(HttpContext context, System.Collections.Generic.List<Type> serviceTypes)
        {
            var serviceName = Normalize((string)context.Request.RouteValues["service"]!, "appservice");
            var methodName = Normalize((string)context.Request.RouteValues["method"]!, "async");
            var serviceType = serviceTypes.FirstOrDefault(t => Normalize(t.Name, "appservice") == serviceName);
            var method = serviceType?.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.DeclaringType != typeof(object) && !m.IsSpecialName && Normalize(m.Name, "async") == methodName);
            if (method == null)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            // Only GET versus non-GET is checked, so POST, PUT and DELETE all reach any method
            // whose name does not start with Get. ABP's conventions bind Create to POST, Update to
            // PUT and Delete to DELETE.
            if (HttpMethods.IsGet(context.Request.Method) != method.Name.StartsWith("Get"))
            {
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
            }
            // Only sign-in is checked: a policy or roles named on [Authorize] are ignored, and
            // [AllowAnonymous] counts only on the method. ASP.NET Core and ABP enforce the policy
            // and also honour [AllowAnonymous] on the class.
            var authorize = serviceType.GetCustomAttributes<AuthorizeAttribute>(true).Any() || method.GetCustomAttributes<AuthorizeAttribute>(true).Any();
            if (authorize && method.GetCustomAttribute<AllowAnonymousAttribute>() == null && context.User.Identity?.IsAuthenticated != true)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            var arguments = new object[method.GetParameters().Length];
            foreach (var parameter in method.GetParameters())
            {
                arguments[parameter.Position] = IsSimple(parameter.ParameterType)
                    ? Convert(context.Request.Query[parameter.Name!].ToString(), parameter)
                    : HttpMethods.IsGet(context.Request.Method)
                        ? FromQuery(context.Request.Query, parameter.ParameterType)
                        : await JsonSerializer.DeserializeAsync(context.Request.Body, parameter.ParameterType, JsonOptions);
            }

            object result;
            try
            {
                var service = context.RequestServices.GetRequiredService(serviceType);
                var task = (Task)method.Invoke(service, arguments)!;
                await task;
                result = method.ReturnType.IsGenericType ? method.ReturnType.GetProperty("Result")!.GetValue(task) : null;
                var dbContext = context.RequestServices.GetService<DbContext>();
                if (dbContext != null)
                {
                    await dbContext.SaveChangesAsync();
                }
            }
            catch (Exception exception) when ((exception is TargetInvocationException ? exception.InnerException : exception) is UserFriendlyException friendly)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new { error = new { message = friendly.Message } }, JsonOptions);
                return;
            }
            await context.Response.WriteAsJsonAsync(result, method.ReturnType.IsGenericType ? method.ReturnType.GetGenericArguments()[0] : typeof(object), JsonOptions);
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(decimal);
        }

        private static object Convert(string value, ParameterInfo parameter)
        {
            if (value == "")
            {
                return parameter.HasDefaultValue ? parameter.DefaultValue : parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
            }
            return TypeDescriptor.GetConverter(parameter.ParameterType).ConvertFromInvariantString(value);
        }

        private static object FromQuery(IQueryCollection query, Type type)
        {
            var instance = Activator.CreateInstance(type)!;
            foreach (var property in type.GetProperties().Where(p => p.CanWrite && IsSimple(p.PropertyType)))
            {
                var key = query.Keys.FirstOrDefault(k => string.Equals(k, property.Name, StringComparison.OrdinalIgnoreCase));
                if (key != null && query[key].ToString() != "")
                {
                    property.SetValue(instance, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(query[key].ToString()));
                }
            }
            return instance;
        }
    }
}

namespace Volo.Abp.BackgroundWorkers.Quartz
{
    /// <summary>Runs Quartz in the host and schedules every worker that asks for it.</summary>
    public class AbpBackgroundWorkersQuartzModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddQuartz();
            context.Services.AddHostedService<QuartzBackgroundWorkerScheduler>();
            context.Services.AddQuartzHostedService();
        }
    }

    public class QuartzBackgroundWorkerScheduler : IHostedService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<QuartzBackgroundWorkerScheduler> _logger;

        public QuartzBackgroundWorkerScheduler(IServiceProvider serviceProvider, ILogger<QuartzBackgroundWorkerScheduler> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            var scheduler = await _serviceProvider.GetRequiredService<ISchedulerFactory>().GetScheduler(cancellationToken);
            using var scope = _serviceProvider.CreateScope();
            foreach (var worker in scope.ServiceProvider.GetServices<IJob>().OfType<QuartzBackgroundWorkerBase>().Where(w => w.AutoRegister))
            {
                var next = await scheduler.ScheduleJob(worker.JobDetail, worker.Trigger, cancellationToken: cancellationToken);
                _logger.LogInformation("Quartz job {Job} scheduled, next run at {Next}", worker.JobDetail.Key, next);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
