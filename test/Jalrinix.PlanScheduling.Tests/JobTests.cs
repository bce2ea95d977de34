/*
 * Exercises the module end to end through HostFixture: jobs, job types and groups, creating and
 * editing plans, publishing, cancelling, carrying out, lists, calendar views, reminders and the
 * monthly worker. All tests share one host and therefore one database. Each test makes its own job
 * with a distinct name and checks only that job's plans, so data left by other tests does not
 * matter. A few checks go beyond HTTP: they read Hangfire's storage for reminder states, read
 * stored occurrences from the repository, or run PlanLoopWorker directly.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Hangfire;
using Jalrinix.PlanScheduling.BackGroundWork;
using Jalrinix.PlanScheduling.Configuration;
using Jalrinix.PlanScheduling.Plan;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Xunit;
using static Jalrinix.PlanScheduling.Tests.HostFixture;

namespace Jalrinix.PlanScheduling.Tests
{
    /// <summary>One test a job of the module, called over HTTP as a user would.</summary>
    [Collection(nameof(HostFixture))]
    public class JobTests
    {
        private readonly HostFixture _host;

        public JobTests(HostFixture host) => _host = host;

        [Fact]
        public async Task WorkJobs_AreCreatedUpdatedListedAndDeleted()
        {
            var job = await _host.NewJob("作业-增删改");
            var step = Guid.NewGuid();
            // The update replaces both the name and the list of steps.
            await _host.Post("plan-job/update-job", new
            {
                jobId = job, jobName = "作业-已改", isDailyScheduling = true,
                procedureIds = new[] { new { procedureId = step, procedureName = "步骤一" } }
            });
            // Single also asserts that the job appears exactly once in the full list.
            var listed = (await _host.Get("plan-job/get-all-plan-job")).EnumerateArray().Single(j => j.GetProperty("id").GetGuid() == job);
            Assert.Equal("作业-已改", listed.GetProperty("jobName").GetString());
            Assert.Equal(step, listed.GetProperty("procedureIds")[0].GetGuid());

            await _host.Post("plan-job/delete-job", new { jobId = job });
            Assert.DoesNotContain((await _host.Get("plan-job/get-all-plan-job")).EnumerateArray(), j => j.GetProperty("id").GetGuid() == job);
        }

        [Fact]
        public async Task JobTypes_HaveTheDefaultsAndAreAdministered()
        {
            // The endpoint returns the new type's id. The names must include the three defaults of
            // JobTypeCode and the new type.
            var custom = (await _host.Post("plan-job/create-job-type?name=自定义")).GetGuid();
            var names = (await _host.Get("plan-job/get-job-types")).EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
            Assert.Subset(names.ToHashSet(), new[] { "作业流程", "文本", "日程", "自定义" }.ToHashSet());

            await _host.Post("plan-job-type-admin/insert", new { name = "管理员类型" });
            await _host.Post("plan-job-type-admin/update", new { id = custom, name = "自定义-改" });
            // The type is deleted after its rename, so the renamed name must be gone. A second
            // delete, and an update of the deleted type, must both be refused with the not-found
            // message.
            await _host.Post($"plan-job-type-admin/delete?id={custom}");
            names = (await _host.Get("plan-job/get-job-types")).EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
            Assert.Contains("管理员类型", names);
            Assert.DoesNotContain("自定义-改", names);
            Assert.Equal("作业类型不存在", await _host.Refused($"plan-job-type-admin/delete?id={custom}"));
            Assert.Equal("作业类型不存在", await _host.Refused("plan-job-type-admin/update", new { id = custom, name = "已删" }));
        }

        [Fact]
        public async Task JobGroups_AreSavedAssignedAndRemoved()
        {
            // Without an id the group is created; the second call, with the id, renames it.
            var group = (await _host.Post("plan-job/add-or-update-plan-job-group", new { name = "分组-甲" })).GetProperty("id").GetGuid();
            await _host.Post("plan-job/add-or-update-plan-job-group", new { id = group, name = "分组-乙" });
            var job = await _host.NewJob("作业-分组");
            await _host.Post("plan-job/add-or-update-jobs-group", new { jobId = job, groupId = group });

            Assert.Contains((await _host.Get("plan-job/get-plan-job-groups")).EnumerateArray(), g => g.GetProperty("name").GetString() == "分组-乙");
            var listed = (await _host.Get("plan-job/get-all-plan-job")).EnumerateArray().Single(j => j.GetProperty("id").GetGuid() == job);
            Assert.Equal(group, listed.GetProperty("groupId").GetGuid());

            await _host.Post($"plan-job/remove-plan-job-group?id={group}");
            Assert.DoesNotContain((await _host.Get("plan-job/get-plan-job-groups")).EnumerateArray(), g => g.GetProperty("id").GetGuid() == group);
        }

        [Fact]
        public async Task CreatePlan_GivesOneOffAndLoopPlansTheirOccurrences()
        {
            var job = await _host.NewJob("作业-新建计划");
            // A one-off plan at 10:00 tomorrow, and a loop from now firing at 9:00 on weekdays
            // until midnight 14 days after tomorrow.
            await _host.Post("plan-job/create-plan", PlanInput(job, Tomorrow.AddHours(10)));
            await _host.Post("plan-job/create-plan", PlanInput(job, DateTime.Now, cron: "0 0 9 ? * MON-FRI", end: Tomorrow.AddDays(14)));

            var begins = (await _host.Temps(job)).Select(t => t.GetProperty("beginTime").GetDateTime()).ToList();
            Assert.Contains(Tomorrow.AddHours(10), begins);
            // The expected days are tomorrow through tomorrow plus 13, at 9:00, with weekends
            // dropped. Today's 9:00 falls before the Temps window, and the loop's end, at
            // midnight, comes before 9:00 on the fourteenth day after tomorrow. Filtering on hour
            // 9 leaves out the one-off at 10:00.
            Assert.Equal(Enumerable.Range(1, 14).Select(d => Tomorrow.AddDays(d - 1).AddHours(9))
                .Where(d => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)), begins.Where(b => b.Hour == 9).OrderBy(b => b));
        }

        [Fact]
        public async Task EditPlan_MovesAOneOffPlanAndTurnsItIntoALoop()
        {
            var job = await _host.NewJob("作业-修改计划");
            var plan = await _host.NewPlan(job, PlanInput(job, Tomorrow.AddHours(10)));
            var temp = (await _host.Temps(job))[0].GetProperty("tempId").GetGuid();
            // Priority 2 is Urgent in PriorityLevel.
            await _host.Post($"plan-job/edit-plan-priority-level?stateTempId={temp}&priorityLevel=2");
            Assert.Equal(2, (await _host.Temps(job))[0].GetProperty("priorityLevel").GetInt32());

            // The one-off moves to 15:00; Single also proves that the 10:00 occurrence did not
            // remain.
            await _host.Post("plan-job/edit-plan", new { planId = plan, jobId = job, name = "改后", beginTime = Tomorrow.AddHours(15), startNow = true,
                departmentIdAndUserIds = new { departMentId = DeptB, userIds = new[] { U1 } } });
            Assert.Equal(Tomorrow.AddHours(15), (await _host.Temps(job)).Single().GetProperty("beginTime").GetDateTime());

            // The plan becomes a daily loop at 08:30 until midnight two days after tomorrow; the
            // day after tomorrow at 08:30 must be among its occurrences.
            await _host.Post("plan-job/edit-plan", new { planId = plan, jobId = job, name = "循环", beginTime = DateTime.Now, endTime = Tomorrow.AddDays(2),
                isLoop = true, startNow = true, loop = new { mode = "0 30 8 * * ?", workHours = 2 },
                departmentIdAndUserIds = new { departMentId = DeptB, userIds = new[] { U1 } } });
            Assert.Contains(await _host.Temps(job), t => t.GetProperty("beginTime").GetDateTime() == Tomorrow.AddDays(1).AddHours(8.5));
            var forEdit = await _host.Get($"plan-job/get-plan-item-for-edit?planId={plan}");
            Assert.Equal("0 30 8 * * ?", forEdit.GetProperty("loop").GetProperty("mode").GetString());
            // The department display is DeptB's name from the directory.
            Assert.Equal("生产部", forEdit.GetProperty("departmentDisplay").GetString());

            // 结束前再无触发时间的cron
            await _host.Post("plan-job/edit-plan", new { planId = plan, jobId = job, name = "循环", beginTime = DateTime.Now, endTime = Tomorrow.AddDays(2),
                isLoop = true, startNow = true, loop = new { mode = "0 0 9 * * ? 2020", workHours = 2 },
                departmentIdAndUserIds = new { departMentId = DeptB, userIds = new[] { U1 } } });
        }

        [Fact]
        public async Task PublishCancelAndDelete_ChangeThePlansAndTheirOccurrences()
        {
            var job = await _host.NewJob("作业-发布");
            // Neither plan starts now, so there are no occurrences until they are published. Each
            // plan has a 10-minute warning, so each occurrence gets a reminder.
            await _host.Post("plan-job/create-plan", PlanInput(job, Tomorrow.AddHours(10), startNow: false, warn: 10));
            await _host.Post("plan-job/create-plan", PlanInput(job, Tomorrow.AddHours(11), startNow: false, warn: 10));
            Assert.Empty(await _host.Temps(job));
            var plans = await _host.PlanList(job);
            // One plan is published alone and the rest by job. The test expects exactly two
            // occurrences, and both plans at state 1, UnStart.
            await _host.Post("plan-job/send-plan", new { planId = plans[0].GetProperty("planId").GetGuid() });
            await _host.Post("plan-job/send-plan-batch", new { jobId = job });
            var temps = await _host.Temps(job);
            Assert.Equal(2, temps.Length);
            Assert.All(await _host.PlanList(job), p => Assert.Equal(1, p.GetProperty("state").GetInt32()));

            // The stored occurrence is read to get the Hangfire id of its reminder.
            var reminder = (await Temp(temps[0].GetProperty("tempId").GetGuid())).BackgroundJobId;
            await _host.Post($"plan-job/remove-plan-by-temp-state-id?tempStateId={temps[0].GetProperty("tempId")}");
            using (var connection = JobStorage.Current.GetConnection())
            {
                // Removing the occurrence must have deleted its reminder in Hangfire.
                Assert.Equal("Deleted", connection.GetStateData(reminder).Name);
            }
            var cancelled = temps[1].GetProperty("planId").GetGuid();
            // After cancel-all the job has no occurrences left, and the plan's latest run has
            // status 3, Invalid.
            await _host.Post($"plan-job/cancel-all?planId={cancelled}");
            Assert.Empty(await _host.Temps(job));
            Assert.Equal(3, (await _host.Get($"plan-job/get-plan-exec-detail?planId={cancelled}")).GetProperty("items")[0].GetProperty("status").GetInt32());

            var unsent = await _host.NewJob("作业-删除未发布");
            // This plan is never published, so the delete-plan-no-send endpoint may remove it.
            var plan = await _host.NewPlan(unsent, PlanInput(unsent, Tomorrow.AddHours(9), startNow: false));
            await _host.Post("plan-job/delete-plan-no-send", new { planId = plan });
            Assert.Empty(await _host.PlanList(unsent));
        }

        [Fact]
        public async Task CarryingOut_StartsCompletesAndRecordsAnOccurrence()
        {
            // Two jobs share the same step id; the detail below must still show exactly one step
            // for this job, carrying the posted result.
            var step = Guid.NewGuid();
            await _host.NewJob("作业-同一步骤", step);
            var job = await _host.NewJob("作业-执行", step);
            var plan = await _host.NewPlan(job, PlanInput(job, Tomorrow.AddHours(10)));
            var temp = (await _host.Temps(job))[0].GetProperty("tempId").GetGuid();

            // The answer is the new execution state, whose id the detail and cancel calls below
            // use.
            var state = await _host.Post("plan-job/start-plan", new { tempId = temp });
            Assert.Equal("执行中", state.GetProperty("statusDisplay").GetString());
            await _host.Post("plan-job/submit-job-record", new { stateTempId = temp, items = new[] { new { content = "已巡检" } } });
            // Step results are sent with the step id as a string and a status of 1.
            await _host.Post("plan-job/plan-complete", new { stateTempId = temp, executor = U1.ToString(),
                workflowResult = new[] { new { workflowId = step.ToString(), workflowStatus = 1 } } });

            var detail = await _host.Get($"plan-job/get-plan-detail?jobId={job}&planId={plan}&tempId={temp}&stateId={state.GetProperty("id")}");
            Assert.Equal(1, detail.GetProperty("procedureIds").EnumerateArray().Single().GetProperty("workflowStatus").GetInt32());
            Assert.Equal(6, detail.GetProperty("status").GetInt32());
            Assert.Equal("已完成", detail.GetProperty("statusDisplay").GetString());
            var record = (await _host.Get($"plan-job/get-work-records?stateTempId={temp}"))[0];
            Assert.Equal("已巡检", record.GetProperty("content").GetString());
            // The record's user name comes from the directory entry of the default caller, U1.
            Assert.Equal("张三", record.GetProperty("userName").GetString());

            // Cancelling the execution state turns the latest run's status to 2, Cancel.
            await _host.Post("plan-job/cancel-plan-state", new { stateId = state.GetProperty("id").GetGuid() });
            Assert.Equal(2, (await _host.Get($"plan-job/get-plan-exec-detail?planId={plan}")).GetProperty("items")[0].GetProperty("status").GetInt32());
        }

        [Fact]
        public async Task PlanLists_ShowTheJobsPlans()
        {
            var job = await _host.NewJob("作业-列表");
            var plan = await _host.NewPlan(job, PlanInput(job, Tomorrow.AddHours(10)));

            // The next execution time shown is the begin of the plan's only occurrence.
            var listed = (await _host.PlanList(job)).Single();
            Assert.Equal("生产部", listed.GetProperty("departmentDisplay").GetString());
            Assert.Equal("张三", listed.GetProperty("userName").GetString());
            Assert.Equal(Tomorrow.AddHours(10), listed.GetProperty("nextExecutionTime").GetDateTime());
            // Searching by U1, who is on the plan, finds it. The test expects U2 to find nothing
            // and a search without a user to find it.
            var found = await _host.Post("plan-job/search-plan", new { userId = U1, jobId = job });
            Assert.Equal(plan, found.GetProperty("items")[0].GetProperty("planId").GetGuid());
            Assert.Equal(0, (await _host.Post("plan-job/search-plan", new { userId = U2, jobId = job })).GetProperty("totalCount").GetInt32());
            Assert.Equal(plan, (await _host.Post("plan-job/search-plan", new { jobId = job })).GetProperty("items")[0].GetProperty("planId").GetGuid());
            // Nothing has run yet, so the plan has no execution rows.
            Assert.Equal(0, (await _host.Get($"plan-job/get-plan-exec-detail?planId={plan}")).GetProperty("totalCount").GetInt32());
        }

        [Fact]
        public async Task CalendarAndMyTasks_ShowTheOccurrencesToTheirUser()
        {
            var job = await _host.NewJob("作业-日程");
            await _host.NewPlan(job, PlanInput(job, Tomorrow.AddHours(10), warn: 30));
            var temp = (await _host.Temps(job)).Single().GetProperty("tempId").GetGuid();

            // With onlySelf, U1 sees the occurrence and U2 does not.
            Assert.Single(await _host.Temps(job, U1, onlySelf: true));
            Assert.Empty(await _host.Temps(job, U2, onlySelf: true));
            // The day list of the default caller, U1, must include the occurrence, and U2's must
            // not.
            var mine = await _host.Get($"plan-job/get-plan-by-user-and-day?beginDate={Tomorrow:yyyy-MM-dd}&endDate={Tomorrow.AddDays(1):yyyy-MM-dd}");
            Assert.Contains(mine.EnumerateArray(), t => t.GetProperty("tempId").GetGuid() == temp);
            Assert.DoesNotContain((await _host.Get($"plan-job/get-plan-by-user-and-day?beginDate={Tomorrow:yyyy-MM-dd}&endDate={Tomorrow.AddDays(1):yyyy-MM-dd}", U2)).EnumerateArray(),
                t => t.GetProperty("tempId").GetGuid() == temp);

            // 进行中的排程：TempId 一栏给出的是执行状态的ID
            var state = (await _host.Post("plan-job/start-plan", new { tempId = temp })).GetProperty("id").GetGuid();
            var days = await _host.Get($"plan-job/get-user-plan-detail-by-date?beginDate={DateTime.Today:yyyy-MM-dd}");
            Assert.Contains(days.EnumerateArray().SelectMany(d => d.GetProperty("planDetails").EnumerateArray()), d => d.GetProperty("tempId").GetGuid() == state);

            // 计划与排程的每一行，人员各列一次
            var loop = await _host.NewJob("作业-日程-循环");
            // Two identical loop plans, each for U1 and U2, firing daily at 9:00 until midnight
            // two days after tomorrow.
            for (var i = 0; i < 2; i++)
            {
                await _host.Post("plan-job/create-plan", PlanInput(loop, DateTime.Now, users: new[] { U1, U2 }, cron: "0 0 9 * * ?", end: Tomorrow.AddDays(2)));
            }
            // The rows from today to tomorrow are joined with the occurrences from tomorrow on, so
            // some occurrences may appear twice.
            var rows = (await _host.Get($"plan-job/get-plan-by-date?beginDate={DateTime.Today:yyyy-MM-dd}&endDate={Tomorrow:yyyy-MM-dd}&jobId={loop}")).EnumerateArray()
                .Concat(await _host.Temps(loop)).ToList();
            // Exactly two plan rows, those with a null tempId, are expected.
            Assert.Equal(2, rows.Count(r => r.GetProperty("tempId").ValueKind == JsonValueKind.Null));
            // Each row's user names are split and sorted ordinally, so their order does not
            // matter; both users must appear, each once.
            Assert.All(rows, r => Assert.Equal(new[] { "张三", "李四" }, r.GetProperty("userName").GetString().Split(',').Order(StringComparer.Ordinal)));
        }

        [Fact]
        public async Task Reminder_IsRescheduledWithTheNewWarningMinutes()
        {
            var job = await _host.NewJob("作业-提醒");
            // The 10-minute warning gives the occurrence a scheduled reminder.
            await _host.NewPlan(job, PlanInput(job, Tomorrow.AddHours(10), warn: 10));
            var tempId = (await _host.Temps(job))[0].GetProperty("tempId").GetGuid();
            var before = await Temp(tempId);

            // This call goes to IPlanStateTempAppService.Edit with a lead of 60 minutes.
            await _host.Post($"plan-state-temp/edit?tempId={tempId}&EarlierWarnMinite=60");
            var after = await Temp(tempId);
            Assert.Equal(60, after.EarlierWarnMinite);
            using var connection = JobStorage.Current.GetConnection();
            // The old reminder must be deleted and a new one scheduled under a different job id.
            Assert.Equal("Deleted", connection.GetStateData(before.BackgroundJobId).Name);
            Assert.Equal("Scheduled", connection.GetStateData(after.BackgroundJobId).Name);
        }

        private async Task<PlanSchedulingStateTemp> Temp(Guid id)
        {
            // A new scope gives the repository read its own services, apart from the HTTP calls.
            using var scope = _host.Services.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<IRepository<PlanSchedulingStateTemp, Guid>>().GetAsync(id);
        }

        [Fact]
        public async Task MonthlyWorker_AddsTheMonthsOccurrencesOfAnEndlessLoopOnce()
        {
            var job = await _host.NewJob("作业-每月");
            // An endless loop plan that is not started, firing every 30 minutes, has no
            // occurrences until the worker runs.
            var plan = await _host.NewPlan(job, PlanInput(job, DateTime.Now, startNow: false, cron: "0 0/30 * * * ?"));
            Assert.Equal(0, await RunWorkerAndCount(plan, run: false));

            var count = await RunWorkerAndCount(plan);
            // This counts the whole half hours from now to the first of next month: with 95
            // minutes left, (int)95 / 30 is 3. The range of plus or minus one allows for a
            // half-hour boundary passing during the test.
            var halfHoursLeft = (int)(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1) - DateTime.Now).TotalMinutes / 30;
            Assert.InRange(count, halfHoursLeft - 1, halfHoursLeft + 1);
            // A second run must add no occurrence that is already there.
            Assert.Equal(count, await RunWorkerAndCount(plan));
        }

        /// <summary>
        /// With run false, it only counts the plan's stored occurrences.
        /// </summary>
        private async Task<int> RunWorkerAndCount(Guid plan, bool run = true)
        {
            using var scope = _host.Services.CreateScope();
            if (run)
            {
                await scope.ServiceProvider.GetRequiredService<PlanLoopWorker>().Execute(null);
            }
            return (await scope.ServiceProvider.GetRequiredService<IRepository<PlanSchedulingStateTemp>>().GetQueryableAsync()).Count(t => t.PlanId == plan);
        }

        [Fact]
        public async Task Sample_AnswersSignedInUsersOnly()
        {
            // With the fixture's user headers, both endpoints answer 42.
            Assert.Equal(42, (await _host.Get("sample/get")).GetProperty("value").GetInt32());
            Assert.Equal(42, (await _host.Get("sample/get-authorized")).GetProperty("value").GetInt32());
            // A bare client sends no user headers, so the authorized endpoint answers 401.
            var response = await _host.CreateClient().GetAsync("/api/app/sample/get-authorized");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public void Configuration_IsReadFromAppSettings()
        {
            // The accessor must give the appsettings value, not the directory.json override that
            // HostFixture adds to the host's configuration.
            var configuration = _host.Services.GetRequiredService<IAppConfigurationAccessor>().Configuration;
            Assert.Equal("sample-directory.json", configuration["DataPipeline:DirectoryFile"]);
        }
    }
}
