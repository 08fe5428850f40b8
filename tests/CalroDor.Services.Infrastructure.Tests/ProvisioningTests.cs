/*
 * Exercises the provisioning queue through IProvisioningService: queuing tasks, running them from
 * the pending list or by id, and how a task's status, attempt count, error and next due time
 * change on success, on a missing provider and on failures up to its retry limit. Providers are
 * found by their ProviderType string, PrivateWebCP tasks are rerouted to BasicTenant, and a
 * throwing provider is registered for the exception path. Tasks that must start in a given state
 * are written straight to the database through SeedTaskAsync instead of QueueTaskAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Provisioning;
using CalroDor.Services.Core.Interfaces.Services;

namespace CalroDor.Services.Infrastructure.Tests;

public class ProvisioningTests
{
    [Fact]
    public async Task ProcessQueue_CompletesTasksAndActivatesOnlyFreeSubscriptions()
    {
        await using var host = await TestHost.CreateAsync();
        // A price of zero is all that separates the free subscription from the priced one; both
        // belong to the same user.
        var free = await host.SeedSubscriptionAsync("nina", SubscriptionStatus.PendingPayment, s => s.PriceGBP = 0m);
        var priced = await host.SeedSubscriptionAsync("nina", SubscriptionStatus.PendingPayment);
        var provisioning = host.Get<IProvisioningService>();
        await provisioning.QueueTaskAsync(free.Id, "setup", "Placeholder", "{}");
        var pricedTask = await provisioning.QueueTaskAsync(priced.Id, "setup", "Placeholder", "{}");

        // ProcessTaskAsync takes a task object from the pending list, while ExecuteTaskAsync below
        // loads one by id, so both entry points are covered.
        await provisioning.ProcessTaskAsync((await provisioning.GetPendingTasksAsync()).Single(t => t.SubscriptionId == free.Id));
        await provisioning.ExecuteTaskAsync(pricedTask.Id);

        var db = host.NewDb();
        // Both tasks must end Completed after exactly one attempt, carrying the placeholder
        // provider's result text.
        Assert.All(db.ProvisioningTasks, t =>
        {
            Assert.Equal((ProvisioningTaskStatus.Completed, 1), (t.Status, t.AttemptCount));
            Assert.Contains("placeholder", t.ResultDataJson);
        });
        Assert.Equal(SubscriptionStatus.Active, (await db.Subscriptions.FindAsync(free.Id))!.Status);
        // A completed task activates its subscription only when the price is zero; the priced one
        // still waits for payment.
        Assert.Equal(SubscriptionStatus.PendingPayment, (await db.Subscriptions.FindAsync(priced.Id))!.Status);
    }

    [Fact]
    public async Task PrivateWebCpTasks_AreRedirectedToBasicTenantWhenQueuedAndWhenRun()
    {
        await using var host = await TestHost.CreateAsync();
        // A new subdomain each run, because the tenant API answering this process keeps every
        // subdomain it has issued and refuses a repeat with Conflict.
        var subdomain = "legacy" + Guid.NewGuid().ToString("N")[..8];
        var subscription = await host.SeedSubscriptionAsync("omar", SubscriptionStatus.PendingPayment, s => s.TenantHostname = $"{subdomain}.hosting.example");
        var provisioning = host.Get<IProvisioningService>();
        // Even written as privateWebCP, the type is rewritten to BasicTenant when the task is
        // queued.
        Assert.Equal("BasicTenant", (await provisioning.QueueTaskAsync(subscription.Id, "create_tenant", "privateWebCP", "{}")).ProviderType);
        // Seeded directly so the PrivateWebCP type reaches the run step unchanged, with
        // ProviderConfigJson left at its default.
        var legacy = await SeedTaskAsync(host, new ProvisioningTask { SubscriptionId = subscription.Id, ProviderType = "PrivateWebCP" });

        await provisioning.ExecuteTaskAsync(legacy.Id);

        var run = await host.NewDb().ProvisioningTasks.FindAsync(legacy.Id);
        Assert.Equal(("BasicTenant", ProvisioningTaskStatus.Completed), (run!.ProviderType, run.Status));
        // The run rewrites the stored config with the subdomain taken from the subscription's
        // TenantHostname, the label before .hosting.example.
        Assert.Contains($"\"subdomain\":\"{subdomain}\"", run.ProviderConfigJson);
        // The result carries the hostname the tenant API built from that subdomain.
        Assert.Contains($"{subdomain}.platform.example", run.ResultDataJson);
    }

    [Fact]
    public async Task MissingProvider_GoesToRetryWithoutCountingAnAttempt()
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("pia", SubscriptionStatus.PendingPayment);
        var provisioning = host.Get<IProvisioningService>();
        var task = await provisioning.QueueTaskAsync(subscription.Id, "setup", "Unknown", "{}");

        await provisioning.ProcessTaskAsync(task);

        var saved = await host.NewDb().ProvisioningTasks.FindAsync(task.Id);
        // An unknown provider type leaves the task Pending with AttemptCount still 0 and pushes
        // ScheduledFor into the future, so it is tried again later without using up a retry.
        Assert.Equal((ProvisioningTaskStatus.Pending, 0, "No provider found for type Unknown"), (saved!.Status, saved.AttemptCount, saved.ErrorMessage));
        Assert.True(saved.ScheduledFor > DateTime.UtcNow);
    }

    /// <summary>
    /// Two failure routes: BasicTenant returns a failed result because the config has a userId but
    /// no subdomain and the seeded subscription has no TenantHostname to recover one from, and the
    /// Throwing provider raises an exception whose message becomes the task's error.
    /// </summary>
    [Theory]
    [InlineData("BasicTenant", "Invalid provisioning configuration: missing subdomain or user id")]
    [InlineData("Throwing", "provider crashed")]
    public async Task FailedAttempts_AreRetriedUntilMaxRetriesThenFail(string providerType, string error)
    {
        // The extra provider is registered next to the ones AddInfrastructure adds, so the service
        // can find it by the type Throwing.
        await using var host = await TestHost.CreateAsync(configure: services => services.AddScoped<IProvisioningProvider, ThrowingProvider>());
        var subscription = await host.SeedSubscriptionAsync("quin", SubscriptionStatus.PendingPayment);
        var provisioning = host.Get<IProvisioningService>();
        // MaxRetries of 2 makes the second failed run the last: the first leaves the task Pending
        // with one attempt, the second marks it Failed with two.
        var task = await SeedTaskAsync(host, new ProvisioningTask
        {
            SubscriptionId = subscription.Id, ProviderType = providerType, ProviderConfigJson = """{"userId":"quin"}""", MaxRetries = 2
        });

        await provisioning.ExecuteTaskAsync(task.Id);
        var retried = await host.NewDb().ProvisioningTasks.FindAsync(task.Id);
        Assert.Equal((ProvisioningTaskStatus.Pending, 1, error), (retried!.Status, retried.AttemptCount, retried.ErrorMessage));
        Assert.True(retried.ScheduledFor > DateTime.UtcNow);

        await provisioning.ExecuteTaskAsync(task.Id);
        var failed = await host.NewDb().ProvisioningTasks.FindAsync(task.Id);
        Assert.Equal((ProvisioningTaskStatus.Failed, 2), (failed!.Status, failed.AttemptCount));
        Assert.NotNull(failed.LastAttemptAt);
    }

    [Fact]
    public async Task ExecuteTask_RefusesUnknownCompletedAndInProgressTasks()
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("rosa", SubscriptionStatus.Active);
        var provisioning = host.Get<IProvisioningService>();
        // Seeded in states QueueTaskAsync never produces, so ExecuteTaskAsync's refusals can be
        // reached.
        var running = await SeedTaskAsync(host, new ProvisioningTask { SubscriptionId = subscription.Id, ProviderType = "Placeholder", Status = ProvisioningTaskStatus.InProgress });
        var done = await SeedTaskAsync(host, new ProvisioningTask { SubscriptionId = subscription.Id, ProviderType = "Placeholder", Status = ProvisioningTaskStatus.Completed });

        Assert.EndsWith("not found", (await Assert.ThrowsAsync<InvalidOperationException>(() => provisioning.ExecuteTaskAsync(Guid.NewGuid()))).Message);
        Assert.EndsWith("is already in progress", (await Assert.ThrowsAsync<InvalidOperationException>(() => provisioning.ExecuteTaskAsync(running.Id))).Message);
        Assert.EndsWith("is already completed", (await Assert.ThrowsAsync<InvalidOperationException>(() => provisioning.ExecuteTaskAsync(done.Id))).Message);
        // Refusing an in-progress task must not count an attempt.
        Assert.Equal(0, (await host.NewDb().ProvisioningTasks.FindAsync(running.Id))!.AttemptCount);
    }

    [Fact]
    public async Task GetPendingTasks_ReturnsDueTasksByPriorityThenDueTime()
    {
        await using var host = await TestHost.CreateAsync();
        var subscription = await host.SeedSubscriptionAsync("sam", SubscriptionStatus.Active);
        var now = DateTime.UtcNow;
        // Builds a task with the given priority, due time and status; the name goes into TaskType
        // so the returned order can be read back.
        ProvisioningTask Task(string name, int priority, DateTime due, ProvisioningTaskStatus status = ProvisioningTaskStatus.Pending) =>
            new() { SubscriptionId = subscription.Id, TaskType = name, ProviderType = "Placeholder", Priority = priority, ScheduledFor = due, Status = status };
        var db = host.NewDb();
        db.ProvisioningTasks.AddRange(
            Task("late", 5, now.AddMinutes(-9)),
            Task("second", 1, now.AddMinutes(-1)),
            Task("first", 1, now.AddMinutes(-3)),
            Task("future", 0, now.AddMinutes(5)),
            Task("done", 0, now.AddMinutes(-5), ProvisioningTaskStatus.Completed));
        await db.SaveChangesAsync();
        var provisioning = host.Get<IProvisioningService>();

        // Only Pending tasks already due come back, lower Priority first and earlier ScheduledFor
        // breaking ties: first (1, −3 min), second (1, −1 min), late (5, −9 min); future is not
        // yet due and done is Completed.
        Assert.Equal(new[] { "first", "second", "late" }, (await provisioning.GetPendingTasksAsync()).Select(t => t.TaskType));
        // The count argument cuts the same ordering down to its first two.
        Assert.Equal(new[] { "first", "second" }, (await provisioning.GetPendingTasksAsync(2)).Select(t => t.TaskType));
    }

    [Fact]
    public async Task PlaceholderProvider_CompletesAnyTask()
    {
        await using var host = await TestHost.CreateAsync();
        var placeholder = host.Get<IEnumerable<IProvisioningProvider>>().Single(p => p.ProviderType == "Placeholder");

        // The placeholder ignores the task type and succeeds even with a config that is not JSON.
        var result = await placeholder.ExecuteAsync(new ProvisioningTask { TaskType = "anything", ProviderConfigJson = "not json" });

        Assert.True(result.IsSuccess);
        Assert.Contains("Provisioning completed (placeholder)", result.ResultDataJson);
        Assert.True(await placeholder.ValidateConfigurationAsync("not json"));
    }

    /// <summary>
    /// Adds a task through a context of its own, so a test can set any status, provider type or
    /// retry limit; the returned object carries the Id it was saved with.
    /// </summary>
    private static async Task<ProvisioningTask> SeedTaskAsync(TestHost host, ProvisioningTask task)
    {
        var db = host.NewDb();
        db.ProvisioningTasks.Add(task);
        await db.SaveChangesAsync();
        return task;
    }

    /// <summary>
    /// A provider whose run throws, for the exception path of the queue.
    /// </summary>
    private sealed class ThrowingProvider : IProvisioningProvider
    {
        public string ProviderType => "Throwing";

        public Task<ProvisioningResult> ExecuteAsync(ProvisioningTask task, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("provider crashed");

        public Task<bool> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default) => Task.FromResult(true);
    }
}
