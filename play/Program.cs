using System;
using System.IO;

namespace Play;

/// <summary>
/// The start: boots the game in a folder (the first argument, else ./game), shows the title screen,
/// then reads one player action per line from standard input and prints what the player sees.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var driver = new Driver(args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game"));
        System.Console.Write(driver.Run("screen"));
        while (!driver.Quit)
        {
            if (!System.Console.IsInputRedirected) System.Console.Write("> ");
            string line = System.Console.ReadLine();
            if (line == null) line = "quit";
            else if (System.Console.IsInputRedirected) System.Console.WriteLine("> " + line);
            System.Console.Write(driver.Run(line));
        }
    }
}
