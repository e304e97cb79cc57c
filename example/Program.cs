// Starts the mod as the game's loader would and plays a map with an input script:
//   dotnet run --project example -- example/map.txt example/input.txt
using System;
using System.IO;

namespace Example;

public static class Program
{
    public static void Main(string[] args)
    {
        using var host = new Host(Console.WriteLine);
        host.LoadMap(File.ReadAllText(args[0]));
        foreach (string step in File.ReadLines(args[1]))
            host.Run(step);
    }
}
