// The host example's entry point: starts the game in the current folder, then reads console
// commands from standard input until it ends, and lets the game run a few seconds more so that
// what the last command started can finish.
using System.IO;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            HostGame game = HostGame.Start(Directory.GetCurrentDirectory(), System.Console.WriteLine);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                System.Console.WriteLine("> " + line);
                game.Type(line);
            }
            game.RunFrames(50);
        }
    }
}
