using CalroDor.Services.Core.Enums;

namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Queued provisioning work for a subscription, run by the provider named in ProviderType
/// </summary>
public class ProvisioningTask
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SubscriptionId { get; set; }
    public string TaskType { get; set; } = "";
    public string ProviderType { get; set; } = "";
    public string ProviderConfigJson { get; set; } = "{}";
    public int Priority { get; set; }
    public ProvisioningTaskStatus Status { get; set; }
    public DateTime ScheduledFor { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public int AttemptCount { get; set; }
    public int MaxRetries { get; set; } = 3;
    public string? ResultDataJson { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
