/*
 * Starts the real application in process for the tests and gives them short helpers that call its
 * /api/app endpoints as a chosen user. Each call sends that user's id, by default U1, and a fixed
 * name in headers, and returns the status together with the parsed JSON body. Higher-level helpers
 * assert the expected status, build job and plan inputs, and read plans and occurrences back, so
 * the tests handle only ids and JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace Jalrinix.PlanScheduling.Tests
{
    /// <summary>One host for all the tests: Hangfire keeps its storage in a static.</summary>
    [CollectionDefinition(nameof(HostFixture))]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    /// <summary>The real host in process, on its own in-memory database and the directory in directory.json.</summary>
    public class HostFixture : WebApplicationFactory<Program>
    {
        public static readonly Guid U1 = Guid.Parse("10000000-0000-0000-0000-000000000001"); // 一车间
        public static readonly Guid U2 = Guid.Parse("20000000-0000-0000-0000-000000000002"); // 质检部
        public static readonly Guid DeptA = Guid.Parse("a0000000-0000-0000-0000-00000000000a"); // 四级
        public static readonly Guid DeptB = Guid.Parse("b0000000-0000-0000-0000-00000000000b"); // 生产部，三级

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Each fixture gets a connection string with a fresh Guid, so it has a database of its
            // own, and the directory is read from directory.json.
            builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:Default"] = "Tests-" + Guid.NewGuid(),
                ["DataPipeline:DirectoryFile"] = "directory.json"
            }));
        }

        public async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpMethod method, string path, object body = null, Guid? user = null)
        {
            var request = new HttpRequestMessage(method, "/api/app/" + path);
            // Every call is made as a signed-in user; a request without these headers is refused,
            // as Sample_AnswersSignedInUsersOnly checks.
            request.Headers.Add("X-User-Id", (user ?? U1).ToString());
            request.Headers.Add("X-User-Name", "tester");
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }
            var response = await CreateClient().SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // An empty body gives a default JsonElement, whose ValueKind is Undefined. Clone makes
            // the element independent of its JsonDocument.
            return (response.StatusCode, text == "" ? default : JsonDocument.Parse(text).RootElement.Clone());
        }

        public async Task<JsonElement> Get(string path, Guid? user = null)
        {
            var (status, body) = await Send(HttpMethod.Get, path, null, user);
            Assert.Equal(HttpStatusCode.OK, status);
            return body;
        }

        public async Task<JsonElement> Post(string path, object body = null, Guid? user = null)
        {
            var (status, result) = await Send(HttpMethod.Post, path, body, user);
            // On failure the message shows the path, the status and the body.
            Assert.True(status == HttpStatusCode.OK, $"{path}: {status} {result}");
            return result;
        }

        /// <summary>The message of the 403 that the call answers.</summary>
        public async Task<string> Refused(string path, object body = null, Guid? user = null)
        {
            var (status, result) = await Send(HttpMethod.Post, path, body, user);
            Assert.Equal(HttpStatusCode.Forbidden, status);
            // Reads the message from the error object of the response body.
            return result.GetProperty("error").GetProperty("message").GetString();
        }

        public async Task<Guid> NewJob(string name, Guid? step = null, Guid? user = null)
            => (await Post("plan-job/create-job", new { jobName = name, isDailyScheduling = true,
                procedureIds = step == null ? new object[0] : new[] { new { procedureId = step, procedureName = "步骤" } } }, user)).GetProperty("id").GetGuid();

        /// <summary>
        /// isLoop is true exactly when a cron is given, and workHours is sent only with a loop.
        /// Without other values, the plan goes to DeptB with U1 as its only user.
        /// </summary>
        public static object PlanInput(Guid job, DateTime begin, bool startNow = true, Guid? dept = null, Guid[] users = null,
            string cron = null, DateTime? end = null, int? warn = null, int workHours = 1)
            => new
            {
                jobId = job, name = "计划", beginTime = begin, endTime = end, startNow, isLoop = cron != null, earlierWarnMinite = warn,
                loop = cron == null ? null : new { mode = cron, workHours },
                departmentIdAndUserIds = new { departMentId = dept ?? DeptB, userIds = users ?? new[] { U1 } }
            };

        public async Task<Guid> NewPlan(Guid job, object plan)
        {
            await Post("plan-job/create-plan", plan);
            // Takes the first plan listed for the job, so the job should have no other plan; the
            // tests create a fresh job for this.
            return (await PlanList(job))[0].GetProperty("planId").GetGuid();
        }

        public async Task<JsonElement[]> PlanList(Guid job)
            => (await Get($"plan-job/get-plan-list?jobId={job}&maxResultCount=100")).GetProperty("items").EnumerateArray().ToArray();

        /// <summary>The job's occurrences from tomorrow on.</summary>
        public async Task<JsonElement[]> Temps(Guid job, Guid? user = null, bool onlySelf = false)
            => (await Get($"plan-job/get-plan-by-date?beginDate={Tomorrow:yyyy-MM-dd}&endDate={Tomorrow.AddDays(30):yyyy-MM-dd}&jobId={job}&onlySelf={onlySelf}", user))
                .EnumerateArray().Where(t => t.GetProperty("tempId").ValueKind != JsonValueKind.Null).ToArray();

        /// <summary>
        /// Midnight at the start of tomorrow, local time.
        /// </summary>
        public static DateTime Tomorrow => DateTime.Today.AddDays(1);
    }
}
