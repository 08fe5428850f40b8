using CalroDor.Services.Core.Entities;

namespace CalroDor.Services.Core.Interfaces.Services;

/// <summary>
/// Provisioning task queue
/// </summary>
public interface IProvisioningService
{
    Task<ProvisioningTask> QueueTaskAsync(Guid subscriptionId, string taskType, string providerType, string providerConfigJson, int priority = 5, CancellationToken cancellationToken = default);
    Task<IEnumerable<ProvisioningTask>> GetPendingTasksAsync(int batchSize = 10, CancellationToken cancellationToken = default);
    Task ProcessTaskAsync(ProvisioningTask task, CancellationToken cancellationToken = default);
    Task ExecuteTaskAsync(Guid taskId, CancellationToken cancellationToken = default);
    Task<IEnumerable<ProvisioningTask>> GetSubscriptionTasksAsync(Guid subscriptionId, CancellationToken cancellationToken = default);
}
