using CalroDor.Services.Core.Entities;

namespace CalroDor.Services.Core.Interfaces.Provisioning;

/// <summary>
/// Runs provisioning tasks whose ProviderType matches its own
/// </summary>
public interface IProvisioningProvider
{
    string ProviderType { get; }
    Task<ProvisioningResult> ExecuteAsync(ProvisioningTask task, CancellationToken cancellationToken = default);
    Task<bool> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default);
}
