/*
 * Starts RevitApp against a constructed UIControlledApplication and checks three things: what
 * OnStartup registers, the static state it publishes, and what OnShutdown releases. That state
 * lives in static members, so each test starts and shuts down its own instance, and the assembly
 * runs tests one at a time. RevitExternalEventExecutor is tested separately by queueing work and
 * stepping the UIApplication's idle loop by hand with RunIdle.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Ixnonex.Revit;
using Ixnonex.Revit.Core;
using Ixnonex.Revit.Diagnostics;
using Ixnonex.Revit.UI;
using Xunit;

namespace Ixnonex.Tests;

public class RevitAppTests
{
    private static UIControlledApplication StartRevit(string year, out RevitApp addin)
    {
        // WriteSettings also resets the profile, so each start reads only this address and has
        // update checks disabled.
        TestHome.WriteSettings("{\"baseUrl\":\"http://127.0.0.1:9\",\"disableUpdateChecks\":true}");
        var revit = new UIControlledApplication(
            new ControlledApplication(year, "Autodesk Revit " + year, year + "0101_1515(x64)", year + ".1"),
            new UIApplication());
        addin = new RevitApp();
        Assert.Equal(Result.Succeeded, addin.OnStartup(revit));
        return revit;
    }

    [Theory]
    [InlineData("2022", true)]
    [InlineData("2025", false)]
    public void Startup_registers_the_button_pane_and_context_menu_and_shutdown_disposes(string year, bool modelessWindow)
    {
        var revit = StartRevit(year, out var addin);

        // Expects exactly one ribbon panel holding exactly one push button, wired to
        // OpenChatCommand.
        var button = Assert.IsType<PushButton>(Assert.Single(Assert.Single(revit.RibbonPanels).GetItems()));
        Assert.Equal("Ixnonex.Revit.Commands.OpenChatCommand", button.ClassName);
        var pane = Assert.Single(revit.DockablePanes);
        Assert.Equal(IxnonexPaneProvider.PaneId, pane.Id);
        Assert.Equal(IxnonexPaneProvider.PaneTitle, pane.Title);
        Assert.IsType<IxnonexPaneProvider>(pane.Provider);

        // Revit creates the commands and availability classes the menu names from the add-in.
        var menu = new ContextMenu();
        // Building into an empty ContextMenu must yield four items. Each item's class names must
        // resolve in the add-in assembly to a command and an availability class, so renaming
        // either side breaks this test.
        Assert.IsType<IxnonexContextMenuCreator>(Assert.Single(revit.ContextMenus).Value).BuildContextMenu(menu);
        Assert.Equal(4, menu.Items.Count);
        foreach (var item in menu.Items.Cast<CommandMenuItem>())
        {
            Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(RevitApp).Assembly.GetType(item.CommandClassName)));
            Assert.True(typeof(IExternalCommandAvailability).IsAssignableFrom(typeof(RevitApp).Assembly.GetType(item.AvailabilityClassName)));
        }

        Assert.Equal(int.Parse(year), RevitApp.RevitVersion);
        Assert.Equal(year, RevitApp.RevitVersionNumber);
        Assert.Equal(year + ".1", RevitApp.RevitUpdate);
        Assert.Equal(year + "0101_1515(x64)", RevitApp.RevitBuild);
        // 2022 gets the modeless chat window and explicit pane activation; 2025 gets neither.
        Assert.Equal(modelessWindow, RevitApp.RequiresModelessWindowChat);
        Assert.Equal(modelessWindow, RevitApp.RequiresExplicitPaneActivation);
        Assert.Equal("http://127.0.0.1:9", RevitApp.Settings!.BaseUrl);
        Assert.NotNull(RevitApp.Executor);
        // Startup writes a log line carrying the Revit version to the logger's file.
        Assert.Contains("[Revit.App] Startup; revitVersion=" + year, File.ReadAllText(RevitLogger.FilePath));

        Assert.Equal(Result.Succeeded, addin.OnShutdown(revit));
        // Shutdown clears the static executor.
        Assert.Null(RevitApp.Executor);
    }

    [Fact]
    public void Unread_count_shows_on_the_ribbon_button_and_zero_clears_it()
    {
        var revit = StartRevit("2025", out var addin);
        var button = Assert.Single(Assert.Single(revit.RibbonPanels).GetItems());

        // A positive count is appended in parentheses; zero restores the plain label.
        RevitApp.UpdateUnreadCount(3);
        Assert.Equal("ixnonex (3)", button.ItemText);
        RevitApp.UpdateUnreadCount(0);
        Assert.Equal("ixnonex", button.ItemText);
        addin.OnShutdown(revit);
    }
}

public class RevitExternalEventExecutorTests
{
    [Fact]
    public void Keeps_order_and_runs_at_most_fifty_actions_a_slot_raising_again_for_the_rest()
    {
        var app = new UIApplication();
        using var executor = new RevitExternalEventExecutor();
        var ran = new List<int>();
        // 120 actions are queued before any idle slot runs, and are expected to run in batches of
        // 50, 50 and 20, in submission order.
        for (var i = 0; i < 120; i++)
        {
            var value = i;
            executor.RunOnRevit(_ => ran.Add(value));
        }

        // RunIdle returns 1 while a raise is pending and 0 once the queue has drained, as the last
        // assertion shows.
        Assert.Equal(1, app.RunIdle());
        Assert.Equal(50, ran.Count);
        app.RunIdle();
        Assert.Equal(100, ran.Count);
        app.RunIdle();
        Assert.Equal(Enumerable.Range(0, 120), ran);
        Assert.Equal(0, app.RunIdle());
    }

    [Fact]
    public async Task Async_requests_complete_with_the_result_or_the_exception_on_the_next_slot()
    {
        var app = new UIApplication();
        using var executor = new RevitExternalEventExecutor();
        // The action receives the UIApplication whose idle slot runs it, hence 42. Neither task
        // completes before RunIdle.
        var result = executor.RunOnRevitAsync(ui => ui == app ? 42 : 0);
        var failure = executor.RunOnRevitAsync<int>(_ => throw new InvalidOperationException("boom"));
        Assert.False(result.IsCompleted);

        app.RunIdle();
        Assert.Equal(42, await result);
        // An exception thrown inside the action faults the task with that same exception.
        Assert.Equal("boom", (await Assert.ThrowsAsync<InvalidOperationException>(() => failure)).Message);
    }

    [Fact]
    public async Task Requests_after_dispose_are_refused_and_queued_ones_fail()
    {
        var app = new UIApplication();
        var executor = new RevitExternalEventExecutor();
        var queued = executor.RunOnRevitAsync(_ => 1);
        executor.Dispose();
        // Dispose faults any work still queued with ObjectDisposedException. The five-second limit
        // stops a hung task from stalling the run.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => queued.WaitAsync(TimeSpan.FromSeconds(5)));

        var ran = false;
        // After dispose, the fire-and-forget call is dropped without throwing while the async call
        // throws, and no idle slot is raised.
        executor.RunOnRevit(_ => ran = true);
        await Assert.ThrowsAsync<ObjectDisposedException>(() => executor.RunOnRevitAsync(_ => 1));
        Assert.Equal(0, app.RunIdle());
        Assert.False(ran);
    }
}
