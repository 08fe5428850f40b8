// Stand-in for the auth server's tenant API, written from BasicTenantProvider's call alone: it
// hands out tenant domains and remembers the subdomains taken.
using System.Collections.Concurrent;

namespace PlatformStub;

public static class TenantApi
{
    public record BasicTenantRequest(string UserId, string Subdomain, string DisplayName, string[] EnabledModules);

    public static void MapTenantApi(this WebApplication app)
    {
        var tenants = new ConcurrentDictionary<string, BasicTenantRequest>(StringComparer.OrdinalIgnoreCase);

        app.MapPost("/api/tenant/basic", (BasicTenantRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Subdomain) || !tenants.TryAdd(request.Subdomain, request))
            {
                return Results.Conflict(new { error = $"Subdomain '{request.Subdomain}' is not available" });
            }

            return Results.Ok(new
            {
                domainId = Guid.NewGuid().ToString(),
                hostname = $"{request.Subdomain}.platform.example",
                ssoClientId = $"tenant-{request.Subdomain}"
            });
        });
    }
}
