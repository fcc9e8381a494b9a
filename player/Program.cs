/*
 * Runs one scene from the command line and sends whatever print writes to standard output. Exit
 * code 2 means no scene was named. Exit code 1 means an unknown scene, a bad script line or an
 * unreadable script file, with the message on standard error. Exit code 0 means success.
 */
using System;
using System.IO;

namespace Player
{
    /// <summary>
    /// dotnet run --project player -- SCENE [SCRIPT] [--seed N]
    /// Builds the scene and runs the script's commands (from the file, or standard input).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string scene = null, script = null;
            int seed = 0;
            for (int i = 0; i < args.Length; i++)
            {
                // "--seed" counts as the option only when a value follows it; a trailing "--seed"
                // falls through to the positional cases.
                if (args[i] == "--seed" && i + 1 < args.Length)
                    seed = int.Parse(args[++i]);
                else if (scene == null)
                    scene = args[i];
                else
                    script = args[i];
            }
            if (scene == null)
            {
                Console.Error.WriteLine("usage: Player SCENE [SCRIPT] [--seed N]; scenes: " + string.Join(", ", Scenes.Names));
                return 2;
            }
            try
            {
                Host host = Host.Start(scene, seed);
                // Without a script path, commands are read from standard input until it ends.
                using (TextReader reader = script == null ? Console.In : new StreamReader(script))
                    host.Run(reader, Console.Out);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
