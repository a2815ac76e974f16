// Replacement backend for Rennofen.WinUI: `dotnet run --project stubs/Rennofen.Server`
// listens on http://127.0.0.1:5080 unless --urls says otherwise.
Rennofen.Server.ServerApp.Build(args).Run();
