/*
 * Acts as a provisioning provider that performs no work: every task reports success with a fixed
 * message and a UTC completion time, and every configuration passes validation.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Interfaces.Provisioning;

namespace CalroDor.Services.Infrastructure.Provisioning;

public class PlaceholderProvisioningProvider : IProvisioningProvider
{
    private readonly ILogger<PlaceholderProvisioningProvider> _logger;

    public PlaceholderProvisioningProvider(ILogger<PlaceholderProvisioningProvider> logger)
    {
        _logger = logger;
    }

    public string ProviderType => "Placeholder";

    /// <summary>
    /// The task is only logged; its configuration and subscription are never read, and the returned
    /// task is already completed.
    /// </summary>
    public Task<ProvisioningResult> ExecuteAsync(ProvisioningTask task, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Placeholder provider executing task {TaskId}, type {TaskType}",
            task.Id, task.TaskType);

        // Simulate a successful provisioning
        return Task.FromResult(ProvisioningResult.Success(JsonSerializer.Serialize(new
        {
            Message = "Provisioning completed (placeholder)",
            CompletedAt = DateTime.UtcNow
        })));
    }

    /// <summary>
    /// Accepts any string, including malformed JSON.
    /// </summary>
    public Task<bool> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }
}
