/*
 * Runs xUnit checks against the scheduling service held by the shared HostFixture, driving its
 * plan-job endpoints and comparing the refusal messages they return. Each test creates its own
 * jobs under distinct names, builds plans with PlanInput, and reads back scheduled occurrences
 * through Temps or the calendar and per-user queries. Jobs and groups persist across tests in the
 * collection, so a reused name would trip the duplicate-name rule. The test dates hang on
 * Tomorrow, which the expected times treat as a midnight, so cron counts and begin times can be
 * traced exactly.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using static Jalrinix.PlanScheduling.Tests.HostFixture;

namespace Jalrinix.PlanScheduling.Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    [Collection(nameof(HostFixture))]
    public class RuleTests
    {
        /// <summary>
        /// One fixture instance is shared by every class in the HostFixture collection, so data
        /// created here stays visible to other tests.
        /// </summary>
        private readonly HostFixture _host;

        /// <summary>
        /// xUnit injects the collection fixture; no per-test setup or teardown is done.
        /// </summary>
        public RuleTests(HostFixture host) => _host = host;

        [Fact]
        public async Task Names_AreCheckedForJobsAndGroups()
        {
            // A name of only whitespace counts as empty.
            Assert.Equal("工作名称不能为空", await _host.Refused("plan-job/create-job", new { jobName = " ", isDailyScheduling = true }));
            await _host.NewJob("作业-重名");
            // The first creation succeeds, so the second with the same name hits the duplicate
            // check.
            Assert.Equal("计划名称重复", await _host.Refused("plan-job/create-job", new { jobName = "作业-重名", isDailyScheduling = true }));
            // A freshly generated group id cannot match any stored group.
            Assert.Equal("不存在该计划分组", await _host.Refused("plan-job/create-job", new { jobName = "作业-无分组", isDailyScheduling = true, groupId = Guid.NewGuid() }));

            await _host.Post("plan-job/add-or-update-plan-job-group", new { name = "分组-重名" });
            var other = (await _host.Post("plan-job/add-or-update-plan-job-group", new { name = "分组-其他" })).GetProperty("id").GetGuid();
            Assert.Equal("名称【分组-重名】的分组已经存在！", await _host.Refused("plan-job/add-or-update-plan-job-group", new { name = "分组-重名" }));
            // Passing the other group's id takes the update path, which still compares the new
            // name against the rest of the groups.
            Assert.Equal("名称【分组-重名】的分组已经存在！", await _host.Refused("plan-job/add-or-update-plan-job-group", new { id = other, name = "分组-重名" }));
        }

        [Fact]
        public async Task DeleteJob_IsRefusedWhileTheJobHasChildrenOrPlans()
        {
            var parent = await _host.NewJob("作业-父");
            await _host.Post("plan-job/create-job", new { jobName = "作业-子", isDailyScheduling = true, parentId = parent });
            // A job with a child job cannot be removed.
            Assert.Equal("存在子节点,不能删除", await _host.Refused("plan-job/delete-job", new { jobId = parent }));

            var planned = await _host.NewJob("作业-有计划");
            // startNow: false leaves the plan unsent, yet its mere existence blocks deleting the
            // job.
            await _host.Post("plan-job/create-plan", PlanInput(planned, Tomorrow.AddHours(10), startNow: false));
            Assert.Equal("数据已被使用,不能删除", await _host.Refused("plan-job/delete-job", new { jobId = planned }));
        }

        [Fact]
        public async Task CreatePlan_ChecksDepartmentsUsersWorkHoursAndCronTimes()
        {
            var job = await _host.NewJob("作业-校验");
            // DeptA with no users is refused as deeper than three levels.
            Assert.Equal("所选部门超过三级，请选择下级部门", await _host.Refused("plan-job/create-plan", PlanInput(job, Tomorrow, dept: DeptA, users: new Guid[0])));
            // Guid.Empty with an empty user list leaves no department and no person.
            Assert.Equal("请选择部门或人员", await _host.Refused("plan-job/create-plan", PlanInput(job, Tomorrow, dept: Guid.Empty, users: new Guid[0])));
            Assert.Equal("工作时长必须大于0", await _host.Refused("plan-job/create-plan", PlanInput(job, Tomorrow, cron: "0 0 9 * * ?", workHours: 0)));
            // A daily 09:00 cron from Tomorrow to Tomorrow+101 days would fire 101 times, above
            // the cap of 100.
            Assert.Equal("循环次数超过100次，请缩短结束时间或修改循环方式",
                await _host.Refused("plan-job/create-plan", PlanInput(job, Tomorrow, cron: "0 0 9 * * ?", end: Tomorrow.AddDays(101))));

            // 部门内的计划：三级以内可选，100次以内的循环可建
            await _host.Post("plan-job/create-plan", PlanInput(job, Tomorrow, users: new Guid[0], cron: "0 0 9 * * ?", end: Tomorrow.AddDays(20)));
            // From Tomorrow midnight to Tomorrow+20 midnight the 09:00 cron fires on days 0
            // through 19, giving 20 occurrences.
            Assert.Equal(20, (await _host.Temps(job)).Length);

            // 结束前再无触发时间的cron：计划照建，不添排程
            await _host.Post("plan-job/create-plan", PlanInput(job, Tomorrow, cron: "0 0 9 * * ? 2020", end: Tomorrow.AddDays(3)));
            // A cron limited to a past year has no firing before the end, so the count for the job
            // stays at 20.
            Assert.Equal(20, (await _host.Temps(job)).Length);
        }

        [Fact]
        public async Task Occurrences_AreNotAddedTwice()
        {
            var job = await _host.NewJob("作业-不重复");
            var plan = await _host.NewPlan(job, PlanInput(job, Tomorrow.AddHours(10)));
            await _host.Post("plan-job/send-plan", new { planId = plan });
            // Sending the plan again leaves one occurrence, not two.
            Assert.Single(await _host.Temps(job));

            var loopJob = await _host.NewJob("作业-循环不重复");
            var loop = await _host.NewPlan(loopJob, PlanInput(loopJob, Tomorrow, cron: "0 0 9,12 * * ?", end: Tomorrow.AddDays(3)));
            await _host.Post("plan-job/send-plan", new { planId = loop });
            // Two firings a day (09:00 and 12:00) over three days gives 6, unchanged by the extra
            // send.
            Assert.Equal(6, (await _host.Temps(loopJob)).Length);
        }

        [Fact]
        public async Task CarryingOut_IsKeptToTheDutyPeopleAndToOccurrencesNotStarted()
        {
            var job = await _host.NewJob("作业-执行人");
            await _host.NewPlan(job, PlanInput(job, Tomorrow.AddHours(10), users: new Guid[0]));
            var temp = (await _host.Temps(job))[0].GetProperty("tempId").GetGuid();
            await _host.Post("plan-job/start-plan", new { tempId = temp });
            // U2 is not among the plan's duty people, so marking is refused.
            Assert.Equal("当前用户不可以标记当前计划", await _host.Refused("plan-job/plan-complete", new { stateTempId = temp }, U2));
            Assert.Equal("WorkflowId参数错误", await _host.Refused("plan-job/plan-complete",
                new { stateTempId = temp, workflowResult = new[] { new { workflowId = Guid.NewGuid().ToString() } } }));
            // After the refusals the default user can still complete the started occurrence.
            await _host.Post("plan-job/plan-complete", new { stateTempId = temp });
            Assert.Equal("StateTempId参数错误", await _host.Refused("plan-job/plan-complete", new { stateTempId = Guid.NewGuid() }));

            var started = await _host.NewJob("作业-已启动");
            await _host.Post("plan-job/create-plan", PlanInput(started, DateTime.Now.AddHours(-1)));
            // The day is taken from the plan's own start, an hour back, so the lookup still finds
            // it just after midnight.
            var day = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd");
            var startedTemp = (await _host.Get($"plan-job/get-plan-by-user-and-day?beginDate={day}&endDate={day}")).EnumerateArray()
                .Single(t => t.GetProperty("jobName").GetString() == "作业-已启动").GetProperty("tempId").GetGuid();
            await _host.Post("plan-job/start-plan", new { tempId = startedTemp });
            // Once started, an occurrence can no longer be removed by its temp state id.
            Assert.Equal("排程已经启动！", await _host.Refused($"plan-job/remove-plan-by-temp-state-id?tempStateId={startedTemp}"));
            Assert.Equal("排程不存在！", await _host.Refused($"plan-job/remove-plan-by-temp-state-id?tempStateId={Guid.NewGuid()}"));
        }

        [Fact]
        public async Task CalendarAndMyTasks_GiveEachRowItsStepsCreatorAndOwnState()
        {
            // 未发布计划的一行也列出作业步骤
            var step = Guid.NewGuid();
            var unsent = await _host.NewJob("作业-未发布的步骤", step);
            await _host.Post("plan-job/create-plan", PlanInput(unsent, Tomorrow.AddHours(10), startNow: false));
            var row = (await _host.Get($"plan-job/get-plan-by-date?beginDate={Tomorrow:yyyy-MM-dd}&endDate={Tomorrow:yyyy-MM-dd}&jobId={unsent}")).EnumerateArray().Single();
            // Even an unsent plan's calendar row carries the job's procedure ids.
            Assert.Equal(step, row.GetProperty("procedureIds").EnumerateArray().Single().GetProperty("procedureId").GetGuid());

            // 李四建的循环计划：张三完成其中一次，其余各次仍在张三的任务中，创建人是李四
            var job = await _host.NewJob("作业-我的任务", user: U2);
            // Created by U2 from now until Tomorrow+3 midnight, the daily 09:00 cron yields
            // Tomorrow, Tomorrow+1 and Tomorrow+2 in the queried range.
            await _host.Post("plan-job/create-plan", PlanInput(job, DateTime.Now, cron: "0 0 9 * * ?", end: Tomorrow.AddDays(3)), U2);
            async Task<JsonElement[]> Tasks() => (await _host.Get($"plan-job/get-plan-by-user-and-day?beginDate={Tomorrow:yyyy-MM-dd}&endDate={Tomorrow.AddDays(3):yyyy-MM-dd}"))
                .EnumerateArray().Where(t => t.GetProperty("jobName").GetString() == "作业-我的任务").ToArray();
            // The first row is taken as the earliest, Tomorrow 09:00; completing it should leave
            // the other two.
            var first = (await Tasks())[0].GetProperty("tempId").GetGuid();
            await _host.Post("plan-job/start-plan", new { tempId = first });
            await _host.Post("plan-job/plan-complete", new { stateTempId = first });
            var tasks = await Tasks();
            // The remaining rows are expected in begin-time order and still listed for the default
            // user.
            Assert.Equal(new[] { Tomorrow.AddDays(1).AddHours(9), Tomorrow.AddDays(2).AddHours(9) }, tasks.Select(t => t.GetProperty("beginTime").GetDateTime()));
            // Every remaining row reports U2's name as creator, not the user who completed the
            // first one.
            Assert.All(tasks, t => Assert.Equal("四", t.GetProperty("creatorName").GetString()));
        }
    }
}
