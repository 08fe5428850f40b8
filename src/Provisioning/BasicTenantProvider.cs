/*
 * Provisions a basic tenant domain by calling the authentication server's HTTP API. ExecuteAsync
 * reads the task's JSON configuration, fills a missing user id or subdomain from the subscription
 * held in the repository, posts a create request, and turns the reply into a ProvisioningResult.
 * Every failure path, including thrown exceptions, ends in a Failure result rather than an
 * exception to the caller. ValidateConfigurationAsync checks only the raw JSON and never consults
 * the repository.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CalroDor.Services.Core.Entities;
using CalroDor.Services.Core.Interfaces.Provisioning;
using CalroDor.Services.Core.Interfaces.Repositories;

namespace CalroDor.Services.Infrastructure.Provisioning;

public class BasicTenantProvider : IProvisioningProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ISubscriptionRepository _subscriptionRepository;
    private readonly ILogger<BasicTenantProvider> _logger;

    /// <summary>
    /// Shared across calls so the options are built once; case-insensitive matching lets keys such
    /// as "subdomain" or "SUBDOMAIN" bind to the config properties.
    /// </summary>
    private static readonly JsonSerializerOptions ConfigJsonOptions = new() { PropertyNameCaseInsensitive = true };

    public BasicTenantProvider(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ISubscriptionRepository subscriptionRepository,
        ILogger<BasicTenantProvider> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _subscriptionRepository = subscriptionRepository;
        _logger = logger;
    }

    public string ProviderType => "BasicTenant";

    public async Task<ProvisioningResult> ExecuteAsync(ProvisioningTask task, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "BasicTenant provider executing task {TaskId}, type {TaskType}",
            task.Id, task.TaskType);

        try
        {
            // Deserialize the provider configuration
            var config = JsonSerializer.Deserialize<BasicTenantConfig>(task.ProviderConfigJson, ConfigJsonOptions);

            // A JSON literal null yields a null config, and keys absent from the JSON leave UserId
            // and Subdomain at their empty-string defaults, so all three cases enter recovery.
            if (config is null || string.IsNullOrEmpty(config.Subdomain) || string.IsNullOrEmpty(config.UserId))
            {
                _logger.LogWarning("Provisioning configuration missing data for task {TaskId}, attempting recovery from repository", task.Id);
                
                // Try to load subscription from repository
                var subscription = await _subscriptionRepository.GetByIdAsync(task.SubscriptionId, cancellationToken);
                
                // If no subscription is found, config is left as it was and the second check below
                // rejects the task.
                if (subscription != null)
                {
                    if (config is null)
                    {
                        config = new BasicTenantConfig();
                    }
                    
                    if (string.IsNullOrEmpty(config.UserId))
                    {
                        config.UserId = subscription.UserId;
                    }
                    
                    // Values already present in the configuration win; the subscription only fills
                    // gaps.
                    if (string.IsNullOrEmpty(config.Subdomain))
                    {
                        // Try to derive subdomain from stored data
                        if (!string.IsNullOrEmpty(config.Hostname))
                        {
                            config.Subdomain = config.Hostname.Split('.')[0];
                        }
                        else if (!string.IsNullOrEmpty(config.Domain))
                        {
                            config.Subdomain = config.Domain.Split('.')[0];
                        }
                        else if (!string.IsNullOrEmpty(subscription.TenantHostname))
                        {
                            config.Subdomain = subscription.TenantHostname.Split('.')[0];
                        }
                    }
                }
            }

            // Checked again because recovery can leave either field empty, for example when the
            // subscription has no usable hostname.
            if (config is null || string.IsNullOrEmpty(config.Subdomain) || string.IsNullOrEmpty(config.UserId))
            {
                _logger.LogError("Failed to recover provisioning configuration for task {TaskId}", task.Id);
                return ProvisioningResult.Failure("Invalid provisioning configuration: missing subdomain or user id");
            }

            // The base URL is joined to the API path by plain string concatenation below, with a
            // built-in fallback when the setting is absent.
            var ssoServerUrl = _configuration["AuthServer:BaseUrl"] ?? "https://auth.platform.example";

            // Create basic domain via Auth.Server API
            var httpClient = _httpClientFactory.CreateClient();
            // DisplayName falls back to the subdomain plus " Site", so subdomain "shop" gives
            // "shop Site"; the module list is fixed to a single entry.
            var request = new CreateBasicDomainRequest
            {
                UserId = config.UserId,
                Subdomain = config.Subdomain,
                DisplayName = config.DisplayName ?? $"{config.Subdomain} Site",
                EnabledModules = new[] { "SilverSHELL.Content.Admin" }
            };

            // The hostname in this message is composed for logging only; the real hostname comes
            // back in the response.
            _logger.LogInformation(
                "Creating basic tenant domain for user {UserId}: {Subdomain}.platform.example",
                config.UserId, config.Subdomain);

            var response = await httpClient.PostAsJsonAsync($"{ssoServerUrl}/api/tenant/basic", request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // The error body is logged in full, but only the status code goes into the
                // returned failure message.
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger.LogError("Failed to create basic tenant domain: {StatusCode} - {Error}", response.StatusCode, error);
                return ProvisioningResult.Failure($"Failed to create domain: {response.StatusCode}");
            }

            var result = await response.Content.ReadFromJsonAsync<CreateDomainResponse>(cancellationToken);

            // A body of JSON null deserializes to null and is reported as a parse failure;
            // malformed JSON instead throws and is handled by the catch.
            if (result is null)
            {
                return ProvisioningResult.Failure("Failed to parse domain creation response");
            }

            _logger.LogInformation(
                "Successfully created basic tenant domain {DomainId} at {Hostname}",
                result.DomainId, result.Hostname);

            return ProvisioningResult.Success(JsonSerializer.Serialize(new
            {
                DomainId = result.DomainId,
                Hostname = result.Hostname,
                SsoClientId = result.SsoClientId,
                Status = "Created",
                CreatedAt = DateTime.UtcNow
            }));
        }
        catch (Exception ex)
        {
            // Cancellation, network errors and bad JSON all land here, and the exception message
            // becomes the failure reason.
            _logger.LogError(ex, "BasicTenant provisioning failed for task {TaskId}", task.Id);
            return ProvisioningResult.Failure(ex.Message);
        }
    }

    public Task<bool> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default)
    {
        try
        {
            var config = JsonSerializer.Deserialize<BasicTenantConfig>(configJson, ConfigJsonOptions);
            // Unlike ExecuteAsync, no recovery from the repository is attempted, so a
            // configuration rejected here may still succeed at execution time.
            var isValid = config is not null &&
                          !string.IsNullOrEmpty(config.UserId) &&
                          !string.IsNullOrEmpty(config.Subdomain);
            return Task.FromResult(isValid);
        }
        catch
        {
            // Malformed JSON or any other exception makes the configuration invalid rather than
            // propagating.
            return Task.FromResult(false);
        }
    }

    // Request/response DTOs
    private class BasicTenantConfig
    {
        public string? DisplayName { get; set; }
        public string UserId { get; set; } = "";
        public string Subdomain { get; set; } = "";
        public string? Hostname { get; set; }
        public string? Domain { get; set; }
    }

    private class CreateBasicDomainRequest
    {
        public string UserId { get; set; } = "";
        public string Subdomain { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string[] EnabledModules { get; set; } = Array.Empty<string>();
    }

    private class CreateDomainResponse
    {
        public string DomainId { get; set; } = "";
        public string Hostname { get; set; } = "";
        public string? SsoClientId { get; set; }
    }
}
