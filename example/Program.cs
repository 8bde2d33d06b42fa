// The example host's start: reads commands from standard input, one a line (see README).
using System;
using PeakChallengeHost;

bool sakura = Array.IndexOf(args, "--sakura") >= 0;
string configDir = Array.Find(args, a => !a.StartsWith("--"));
var host = new HostSession(configDir, sakura);
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "quit") break;
    string output = host.Execute(line);
    if (output.Length > 0) Console.WriteLine(output);
}
