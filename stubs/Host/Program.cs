// Stand-in host's command line: starts a HostSession and plays a script on it, one command a line, from the
// file given (or standard input). Usage: Host [SCRIPT [WORKING_FOLDER]]; the working folder (the current one
// by default) holds BepInEx/config, as the game's folder does.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        string folder = args.Length < 2 ? Environment.CurrentDirectory : args[1];
        HostSession session = HostSession.Start(folder);
        using TextReader script = args.Length > 0 ? File.OpenText(args[0]) : System.Console.In;
        for (string line = script.ReadLine(); line != null; line = script.ReadLine())
        {
            string output = session.Run(line);
            if (output.Length > 0) System.Console.WriteLine(output);
        }
        return session.Errors > 0 ? 1 : 0;
    }
}
