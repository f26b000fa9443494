// Stands in for the NorveTix service's server program: builds the stand-in and runs it.
NorveTix.StandIn.StandInServer.Build(args).Run();
