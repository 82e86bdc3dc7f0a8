// Stand-in for the licence server: `dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5080`.
AlwaysAwake.LicenseServer.LicenseServerStandIn.Build(args, TimeProvider.System).Run();
