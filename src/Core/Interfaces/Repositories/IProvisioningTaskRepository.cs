using CalroDor.Services.Core.Entities;

namespace CalroDor.Services.Core.Interfaces.Repositories;

/// <summary>
/// Storage of provisioning tasks, which also decides whether a failed task is retried
/// </summary>
public interface IProvisioningTaskRepository
{
    Task<ProvisioningTask?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IEnumerable<ProvisioningTask>> GetBySubscriptionIdAsync(Guid subscriptionId, CancellationToken cancellationToken = default);
    Task<IEnumerable<ProvisioningTask>> GetPendingTasksAsync(int batchSize, CancellationToken cancellationToken = default);
    Task<ProvisioningTask> AddAsync(ProvisioningTask task, CancellationToken cancellationToken = default);
    Task UpdateAsync(ProvisioningTask task, CancellationToken cancellationToken = default);
    Task CompleteTaskAsync(Guid taskId, string? resultDataJson, CancellationToken cancellationToken = default);
    Task RetryTaskAsync(Guid taskId, string errorMessage, CancellationToken cancellationToken = default);
}
