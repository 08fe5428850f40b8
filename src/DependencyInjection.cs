using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using CalroDor.Services.Core.Interfaces.Provisioning;
using CalroDor.Services.Core.Interfaces.Repositories;
using CalroDor.Services.Core.Interfaces.Services;
using CalroDor.Services.Infrastructure.Data;
using CalroDor.Services.Infrastructure.Provisioning;
using CalroDor.Services.Infrastructure.Repositories;
using CalroDor.Services.Infrastructure.Services;

namespace CalroDor.Services.Infrastructure;

/// <summary>
/// Registers the infrastructure's context, repositories, services and provisioning providers
/// </summary>
public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // BasicTenantProvider and WalletService read the caller's configuration.
        services.TryAddSingleton(configuration);

        services.AddDbContext<ServicesDbContext>(options =>
            options.UseSqlite(configuration.GetConnectionString("ServicesDb")));

        services.AddScoped<ISubscriptionRepository, SubscriptionRepository>();
        services.AddScoped<IInvoiceRepository, InvoiceRepository>();
        services.AddScoped<IProvisioningTaskRepository, ProvisioningTaskRepository>();
        services.AddScoped<IServiceRepository, ServiceRepository>();

        services.AddScoped<ISubscriptionService, SubscriptionService>();
        services.AddScoped<IInvoicingService, InvoicingService>();
        services.AddScoped<IProvisioningService, ProvisioningService>();
        services.AddHttpClient<IWalletService, WalletService>();

        services.AddHttpClient();
        services.AddScoped<IProvisioningProvider, BasicTenantProvider>();
        services.AddScoped<IProvisioningProvider, PlaceholderProvisioningProvider>();

        return services;
    }
}
