// Stand-in for the SpaceMMO game client, which this machine lacks. It says that it started, from
// which folder and with which arguments, stays running a short while so that the launcher shows
// "Game running", and exits.
Console.WriteLine($"SpaceMMO stand-in game started in {AppContext.BaseDirectory} with arguments: {string.Join(" ", args)}");
Thread.Sleep(TimeSpan.FromSeconds(20));
