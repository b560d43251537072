// Stand-in for the game's patch and account server.
using var server = new LauncherServer.LauncherServer(args[0], int.Parse(args[1]));
server.Start();
Console.WriteLine($"Serving {args[0]} on http://127.0.0.1:{args[1]}/ - press Enter to stop.");
if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
