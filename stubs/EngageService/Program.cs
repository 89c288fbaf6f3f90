// Stand-in for the Engage service: starts it as a program, e.g. with --urls http://127.0.0.1:5080.
EngageService.StandIn.Create(args).Run();
