// Starts the game, then runs each typed line until input ends.
Host.Start(System.IO.Path.Combine(System.AppContext.BaseDirectory, "BepInEx"));
while (System.Console.ReadLine() is { } line)
    Host.Run(line);
