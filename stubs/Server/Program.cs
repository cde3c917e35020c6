// Stands in for the game server: the program entry (dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080).
GameServer.ServerApp.Build(args).Run();
