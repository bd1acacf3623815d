// dotnet run --project host -- <pluginDir> [--fast] [--server <port> | --client <port>] [--address <ip>]: the plug-in in
// <pluginDir>, driven by <pluginDir>/commands.txt, reporting to <pluginDir>/results.log; frames are paced to real time
// unless --fast; a server listens for clients at the address (loopback unless given), a client joins it; `quit` ends it.
// Lines on standard input press the devices (Devices.Apply).
using System;
using System.Linq;
using Lanvevex.Host;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: Host <pluginDir> [--fast] [--server <port> | --client <port>] [--address <ip>]");
    return 1;
}
string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
ZNet.s_client = Option("--client") != null;
ZNet.s_port = int.Parse(Option("--client") ?? Option("--server") ?? "0");
ZNet.s_address = Option("--address") ?? "127.0.0.1";
World.Start(args[0]);
World.Run(args.Contains("--fast"));
return 0;
