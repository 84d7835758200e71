// Stand-in for the till's cloud service (the real one can't be had here). See Server.cs.
CloudServer.Server.Build(args).Run();
