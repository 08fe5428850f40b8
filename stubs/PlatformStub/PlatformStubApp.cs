// Stand-in server for the auth server's tenant API and the SilverDotPay API, written from
// CalroDor.Services.Infrastructure's calls alone. State is kept in memory.
namespace PlatformStub;

/// <summary>
/// Builds the stand-in server, so that tests can start it in-process and Program.cs can run it
/// </summary>
public static class PlatformStubApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        var app = builder.Build();
        app.MapTenantApi();
        app.MapSilverDotPayApi();
        return app;
    }
}
