// Starts the example host: loads the assemblies given as arguments, as the other mods in
// MelonLoader's Mods folder would be, then the mod, then reads one command a line until quit.
using System;
using System.Reflection;
using GTA6_HUD.Example;

foreach (string path in args) Assembly.LoadFrom(path);
var host = new Host();
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit") host.Run(line);
