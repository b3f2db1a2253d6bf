using System;

namespace OnionQOL.Example
{
    /// <summary>
    /// Lays out the run, loads the plug-in, then runs one frame per command read from standard input.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var run = GameRun.Start(Environment.CurrentDirectory);
            Console.WriteLine("Commands: key K, click X Y, rclick X Y, move X Y, wait N, enter ID, map, scene NAME, screen, quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var output = run.Do(line);
                if (output.Length > 0)
                    Console.Write(output);
            }
        }
    }
}
