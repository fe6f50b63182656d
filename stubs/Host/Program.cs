// Stand-in host's command line: starts a HostSession and plays a script on it, one command a line, from the
// file given (or standard input). Usage: Host [SCRIPT [WORKING_FOLDER]]; without a working folder, a fresh
// temporary one is used and removed at the end, so every run starts from the default config.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        bool temporary = args.Length < 2;
        string folder = temporary ? Path.Combine(Path.GetTempPath(), "standin-host-" + Guid.NewGuid().ToString("N")) : args[1];
        try
        {
            HostSession session = HostSession.Start(folder);
            using TextReader script = args.Length > 0 ? File.OpenText(args[0]) : System.Console.In;
            for (string line = script.ReadLine(); line != null; line = script.ReadLine())
            {
                string output = session.Run(line);
                if (output.Length > 0) System.Console.WriteLine(output);
            }
            return session.Errors > 0 ? 1 : 0;
        }
        finally
        {
            if (temporary && Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
