/*
 * Queues provisioning tasks for subscriptions and runs each one through the injected provider
 * whose ProviderType matches the task's. A task naming "PrivateWebCP" is switched to "BasicTenant"
 * when queued and again when processed, so stored tasks that still name it are rewritten and saved
 * before running. ProcessTaskAsync marks the task InProgress, calls the provider, then completes
 * it or hands the error to RetryTaskAsync without throwing. ExecuteTaskAsync is the by-id entry
 * point and refuses completed or running tasks. After success, a zero-price subscription still in
 * PendingPayment is activated.
 */
using Microsoft.Extensions.Logging;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Provisioning;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Core.Interfaces.Services;

namespace CalroDor.Services.Infrastructure.Services;

/// <summary>
/// Service for managing provisioning tasks
/// </summary>
public class ProvisioningService : IProvisioningService
{
    private readonly IProvisioningTaskRepository _taskRepository;
    private readonly ISubscriptionRepository _subscriptionRepository;
    /// <summary>
    /// Searched for the first provider whose ProviderType equals the task's exactly. The match is
    /// case-sensitive, and a later registration with the same type is never used.
    /// </summary>
    private readonly IEnumerable<IProvisioningProvider> _providers;
    private readonly ILogger<ProvisioningService> _logger;

    public ProvisioningService(
        IProvisioningTaskRepository taskRepository,
        ISubscriptionRepository subscriptionRepository,
        IEnumerable<IProvisioningProvider> providers,
        ILogger<ProvisioningService> logger)
    {
        _taskRepository = taskRepository;
        _subscriptionRepository = subscriptionRepository;
        _providers = providers;
        _logger = logger;
    }

    public async Task<ProvisioningTask> QueueTaskAsync(Guid subscriptionId, string taskType, string providerType, string providerConfigJson, int priority = 5, CancellationToken cancellationToken = default)
    {
        // The comparison ignores case, so "privatewebcp" is redirected too. Only the type changes;
        // the caller's config JSON is stored unchanged.
        if (string.Equals(providerType, "PrivateWebCP", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation(
                "Redirecting PrivateWebCP task for subscription {SubscriptionId} to BasicTenant during queueing",
                subscriptionId);
            providerType = "BasicTenant";
        }

        var task = new ProvisioningTask
        {
            SubscriptionId = subscriptionId,
            TaskType = taskType,
            ProviderType = providerType,
            ProviderConfigJson = providerConfigJson,
            Priority = priority,
            Status = ProvisioningTaskStatus.Pending,
            ScheduledFor = DateTime.UtcNow
        };

        await _taskRepository.AddAsync(task, cancellationToken);

        _logger.LogInformation(
            "Queued provisioning task {TaskId} for subscription {SubscriptionId}, type {TaskType}",
            task.Id, subscriptionId, taskType);

        return task;
    }

    public async Task<IEnumerable<ProvisioningTask>> GetPendingTasksAsync(int batchSize = 10, CancellationToken cancellationToken = default)
    {
        return await _taskRepository.GetPendingTasksAsync(batchSize, cancellationToken);
    }

    public async Task ProcessTaskAsync(ProvisioningTask task, CancellationToken cancellationToken = default)
    {
        if (string.Equals(task.ProviderType, "PrivateWebCP", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Redirecting PrivateWebCP task {TaskId} to BasicTenant and persisting to DB", task.Id);
            task.ProviderType = "BasicTenant";

            // When the subscription is missing or has no hostname, the old config stays. The
            // changed provider type is still saved below.
            var tenantSubscription = await _subscriptionRepository.GetByIdAsync(task.SubscriptionId, cancellationToken);
            if (tenantSubscription != null)
            {
                string? subdomain = null;
                if (!string.IsNullOrEmpty(tenantSubscription.TenantHostname))
                {
                    // The subdomain is the text before the first dot: "shop.host.test" gives
                    // "shop". A hostname with no dot, or one starting with a dot, is used whole.
                    var dotIndex = tenantSubscription.TenantHostname.IndexOf('.');
                    subdomain = dotIndex > 0 ? tenantSubscription.TenantHostname.Substring(0, dotIndex) : tenantSubscription.TenantHostname;
                }

                if (!string.IsNullOrEmpty(subdomain))
                {
                    _logger.LogInformation(
                        "Reconstructing BasicTenant config for task {TaskId} with subdomain {Subdomain}",
                        task.Id, subdomain);
                    // Builds the same userId, subdomain and displayName shape that
                    // SubscriptionService queues for BasicTenant; subdomain "shop" gives
                    // displayName "shop's Site".
                    task.ProviderConfigJson = System.Text.Json.JsonSerializer.Serialize(
                        new { userId = tenantSubscription.UserId, subdomain, displayName = $"{subdomain}'s Site" });
                }
            }

            // Saved before the provider lookup, so the redirect persists even if no BasicTenant
            // provider is registered.
            await _taskRepository.UpdateAsync(task, cancellationToken);
        }

        var provider = _providers.FirstOrDefault(p => p.ProviderType == task.ProviderType);
        if (provider == null)
        {
            _logger.LogError("No provider found for type {ProviderType}", task.ProviderType);
            // A missing provider goes through the retry path without throwing. At this point the
            // task has not been marked InProgress and its attempt count has not been raised.
            await _taskRepository.RetryTaskAsync(task.Id, $"No provider found for type {task.ProviderType}", cancellationToken);
            return;
        }

        if (task.Status != ProvisioningTaskStatus.InProgress)
        {
            // A task that already arrives InProgress runs without another attempt being counted or
            // its LastAttemptAt being changed. ExecuteTaskAsync refuses such tasks, so only direct
            // callers reach that case. The log shows the count after the increment, e.g. 1/3 on a
            // first run with MaxRetries 3.
            task.Status = ProvisioningTaskStatus.InProgress;
            task.LastAttemptAt = DateTime.UtcNow;
            task.AttemptCount++;
            await _taskRepository.UpdateAsync(task, cancellationToken);
        }

        _logger.LogInformation(
            "Processing provisioning task {TaskId}, attempt {Attempt}/{MaxRetries}",
            task.Id, task.AttemptCount, task.MaxRetries);

        try
        {
            var result = await provider.ExecuteAsync(task, cancellationToken);

            if (result.IsSuccess)
            {
                await _taskRepository.CompleteTaskAsync(task.Id, result.ResultDataJson, cancellationToken);

                // Activate the subscription if no payment is due; paid subscriptions are activated when their invoice is paid
                var subscription = await _subscriptionRepository.GetByIdAsync(task.SubscriptionId, cancellationToken);
                // A zero price comes from a free service, a OneTime cycle or a missing price in
                // SubscriptionService, so those subscriptions become Active here. Any status other
                // than PendingPayment, such as Suspended, is left alone.
                if (subscription != null && subscription.Status == SubscriptionStatus.PendingPayment && subscription.PriceGBP <= 0m)
                {
                    subscription.Status = SubscriptionStatus.Active;
                    await _subscriptionRepository.UpdateAsync(subscription, cancellationToken);
                }

                _logger.LogInformation("Provisioning task {TaskId} completed successfully", task.Id);
            }
            else
            {
                // A null error message is stored as "Unknown error", so the retry record always
                // has text.
                await _taskRepository.RetryTaskAsync(task.Id, result.ErrorMessage ?? "Unknown error", cancellationToken);
                _logger.LogWarning("Provisioning task {TaskId} failed: {Error}", task.Id, result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            // Any exception inside the try is recorded through RetryTaskAsync with its message,
            // logged and not rethrown. This covers the provider call and the completion and
            // activation calls after it.
            await _taskRepository.RetryTaskAsync(task.Id, ex.Message, cancellationToken);
            _logger.LogError(ex, "Exception processing provisioning task {TaskId}", task.Id);
        }
    }

    public async Task ExecuteTaskAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        var task = await _taskRepository.GetByIdAsync(taskId, cancellationToken);
        if (task == null)
        {
            throw new InvalidOperationException($"Provisioning task {taskId} not found");
        }

        // A missing id, a Completed task and an InProgress task each throw
        // InvalidOperationException. Any other status, including Pending, goes on to
        // ProcessTaskAsync.
        if (task.Status == ProvisioningTaskStatus.Completed)
        {
            throw new InvalidOperationException($"Task {taskId} is already completed");
        }

        if (task.Status == ProvisioningTaskStatus.InProgress)
        {
            throw new InvalidOperationException($"Task {taskId} is already in progress");
        }

        await ProcessTaskAsync(task, cancellationToken);
    }

    public async Task<IEnumerable<ProvisioningTask>> GetSubscriptionTasksAsync(Guid subscriptionId, CancellationToken cancellationToken = default)
    {
        return await _taskRepository.GetBySubscriptionIdAsync(subscriptionId, cancellationToken);
    }
}
