using Microsoft.EntityFrameworkCore;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Enums;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Infrastructure.Data;

namespace CalroDor.Services.Infrastructure.Repositories;

public class ProvisioningTaskRepository : IProvisioningTaskRepository
{
    /// <summary>
    /// How long a failed task waits before it is due again.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);

    private readonly ServicesDbContext _context;

    public ProvisioningTaskRepository(ServicesDbContext context)
    {
        _context = context;
    }

    public async Task<ProvisioningTask?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _context.ProvisioningTasks.FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
    }

    public async Task<IEnumerable<ProvisioningTask>> GetBySubscriptionIdAsync(
        Guid subscriptionId,
        CancellationToken cancellationToken = default)
    {
        return await _context.ProvisioningTasks
            .Where(t => t.SubscriptionId == subscriptionId)
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns Pending tasks that are due, lowest priority number first, then the earliest due.
    /// </summary>
    public async Task<IEnumerable<ProvisioningTask>> GetPendingTasksAsync(
        int batchSize,
        CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        return await _context.ProvisioningTasks
            .Where(t => t.Status == ProvisioningTaskStatus.Pending && t.ScheduledFor <= now)
            .OrderBy(t => t.Priority)
            .ThenBy(t => t.ScheduledFor)
            .Take(batchSize)
            .ToListAsync(cancellationToken);
    }

    public async Task<ProvisioningTask> AddAsync(ProvisioningTask task, CancellationToken cancellationToken = default)
    {
        _context.ProvisioningTasks.Add(task);
        await _context.SaveChangesAsync(cancellationToken);
        return task;
    }

    public async Task UpdateAsync(ProvisioningTask task, CancellationToken cancellationToken = default)
    {
        _context.ProvisioningTasks.Update(task);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task CompleteTaskAsync(Guid taskId, string? resultDataJson, CancellationToken cancellationToken = default)
    {
        var task = await _context.ProvisioningTasks.FindAsync(new object[] { taskId }, cancellationToken);
        if (task is not null)
        {
            task.Status = ProvisioningTaskStatus.Completed;
            task.CompletedAt = DateTime.UtcNow;
            task.ResultDataJson = resultDataJson;
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Stores the error; while AttemptCount is below MaxRetries the task goes back to Pending and
    /// is due again after the retry delay, otherwise it is Failed.
    /// </summary>
    public async Task RetryTaskAsync(Guid taskId, string errorMessage, CancellationToken cancellationToken = default)
    {
        var task = await _context.ProvisioningTasks.FindAsync(new object[] { taskId }, cancellationToken);
        if (task is not null)
        {
            task.ErrorMessage = errorMessage;
            if (task.AttemptCount < task.MaxRetries)
            {
                task.Status = ProvisioningTaskStatus.Pending;
                task.ScheduledFor = DateTime.UtcNow.Add(RetryDelay);
            }
            else
            {
                task.Status = ProvisioningTaskStatus.Failed;
            }
            await _context.SaveChangesAsync(cancellationToken);
        }
    }
}
