// Stand-in for the program's backend, which cannot be had here (calls in README.md).
welvatia.Stub.StubServer.Create(args).Run();
