/*
 * Starts the web host: it loads configuration, registers the module graph rooted at
 * PlanSchedulingHttpApiHostModule, and serves requests.
 */
using Jalrinix.PlanScheduling;
using Jalrinix.PlanScheduling.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
// 配置取自 AppConfigurations：appsettings.json、appsettings.{环境}.json 与环境变量
builder.Configuration.AddConfiguration(((IHostingEnvironment)builder.Environment).GetAppConfiguration());
builder.Services.AddApplication<PlanSchedulingHttpApiHostModule>();
var app = builder.Build();
// Must come after Build and before Run, so that the modules' middleware and endpoints are in place
// before requests arrive.
app.InitializeApplication();
app.Run();

public partial class Program
{
}
