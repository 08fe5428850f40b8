// Stand-in server for the auth server's tenant API and the SilverDotPay API, for running the
// library's example and tests on this machine. Not either real service.
PlatformStub.PlatformStubApp.Build(args).Run();
