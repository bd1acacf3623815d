// dotnet run --project host -- <pluginDir> [--fast]: the plug-in in <pluginDir>, driven by <pluginDir>/commands.txt,
// reporting to <pluginDir>/results.log; frames are paced to real time unless --fast; `quit` ends it.
using System;
using System.Linq;
using Lanvevex.Host;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Host <pluginDir> [--fast]");
    return 1;
}
World.Start(args[0]);
World.Run(args.Contains("--fast"));
return 0;
