// The start: the host's part for RuneTraps (Host.cs), then host actions from standard input, one a line.
// The argument is the config folder (default BepInEx/config).
var host = new Host(args.Length > 0 ? args[0] : "BepInEx/config");
string line;
while ((line = System.Console.ReadLine()) != null)
{
    if (System.Console.IsInputRedirected) System.Console.WriteLine("> " + line);
    host.Do(line);
}
