namespace CalroDor.Services.Core.Enums;

/// <summary>
/// State of a queued provisioning task
/// </summary>
public enum ProvisioningTaskStatus
{
    Pending,
    InProgress,
    Completed,
    Failed
}
