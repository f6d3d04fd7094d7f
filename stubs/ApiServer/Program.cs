// Stand-in for the program's backend, which cannot be had here: a loopback-only minimal API that
// answers the calls of src/Services in the convention of stubs/ApiServer/README.md.
// Run: dotnet run --project stubs/ApiServer [--urls http://127.0.0.1:5080]
welvatia.Stub.StubServer.Create(args).Run();
