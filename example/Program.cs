Host.Start(System.IO.Path.Combine(System.AppContext.BaseDirectory, "BepInEx"));
