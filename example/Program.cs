// The start: plays the game's part for the plugin. Reads commands from the file named as the first
// argument, or from standard input, and prints what the player would see. See README.md.
using System;
using System.IO;
using TeleportCreatures.Example;

var input = args.Length > 0 ? new StreamReader(args[0]) : System.Console.In;
var host = new Host();
for (var line = input.ReadLine(); line != null && !host.Quit; line = input.ReadLine())
{
    if (args.Length > 0 && !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#")) System.Console.WriteLine("> " + line);
    var output = host.Run(line);
    if (output.Length > 0) System.Console.Write(output);
}
host.Run("quit");
