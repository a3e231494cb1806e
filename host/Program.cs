using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The start: plays the engine's part for the game code. Registers the scenes, loads the one named by the first
/// argument, then runs frames of 1/60 s for the commands typed on standard input.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: SCENE [game arguments]   scenes: " + string.Join(", ", Scenes.Names));
            return 2;
        }
        Application.dataPath = Path.Combine(AppContext.BaseDirectory, "Assets");
        Scenes.RegisterAll();
        EngineLoop.LoadScene(args[0]);
        EngineLoop.RunFrame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (!Commands.Run(line, Console.Out))
            {
                break;
            }
        }
        return 0;
    }
}
