// Stand-in for the ObtaLia server that the café runs: a plain in-memory ASP.NET Core minimal API for tries and tests.
// Start: dotnet run --project stubs/ObtaLiaServer -- --urls http://127.0.0.1:5080
ObtaLia.Server.ServerApp.Build(args).Run();
