// Stand-in for the game and for the patcher that the launcher starts: it appends
// its own file name and its arguments, as one line, to started.txt and exits.
using System;
using System.IO;
using System.Reflection;

class StandIn
{
	static void Main(string [] args)
	{
		string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
		File.AppendAllText("started.txt", name + (args.Length > 0 ? " " : "") + String.Join(" ", args) + "\n");
	}
}
