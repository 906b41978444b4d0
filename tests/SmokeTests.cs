/*
 * Smoke test showing that creating the host and installing the plug-in leaves exactly four
 * schedule tasks and lets the manager be built.
 */
using MelveVo.Plugin.Marketplace.Bol;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace Bol.Tests;

public class SmokeTests
{
    [Fact]
    public async Task Install_adds_the_four_tasks()
    {
        await using var host = await TestHost.CreateAsync();
        var tasks = await host.Get<IScheduleTaskService>().GetAllTasksAsync(true);
        Assert.Equal(4, tasks.Count);
        Assert.NotNull(host.Manager);
    }
}
