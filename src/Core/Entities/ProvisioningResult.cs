namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Outcome of a provider's run of a provisioning task
/// </summary>
public class ProvisioningResult
{
    public bool IsSuccess { get; private init; }
    public string? ResultDataJson { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static ProvisioningResult Success(string resultDataJson) => new() { IsSuccess = true, ResultDataJson = resultDataJson };

    public static ProvisioningResult Failure(string error) => new() { ErrorMessage = error };
}
