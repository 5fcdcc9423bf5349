// Stand-in for the game's MATSCH web service and its Cupid matchmaker: the process entry point.
Backend.BackendApp.Build(args).Run();
