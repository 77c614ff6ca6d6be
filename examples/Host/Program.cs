/*
 * The start: a console program that does the host's part for the Omni Replacer plugin on the engine
 * and BepInEx stand-ins. Given a game folder, it loads the demo scene, loads CoreScanner and the
 * plugin as BepInEx's chainloader does, then reads commands from standard input, one a line:
 *   frames N            run N frames (60 a second)
 *   key NAME            hold a key (a KeyCode name) down for one frame
 *   scene NAME INDEX    load a new scene holding the demo objects
 *   spawn               build the demo objects once more in the active scene
 *   dump                print each object's path and the state rules change
 *   quit
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Host <gameFolder>");
                return 2;
            }
            Paths.SetGameRoot(Path.GetFullPath(args[0]));
            Directory.CreateDirectory(Paths.PluginPath);
            SceneManager.LoadScene("DemoScene", 0, DemoScene.Build);
            Chainloader.Start(typeof(CoreScanner.CoreScannerPlugin).Assembly, typeof(OmniReplacer.Plugin).Assembly);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                switch (p[0].ToLowerInvariant())
                {
                    case "frames" when p.Length == 2 && int.TryParse(p[1], out int n):
                        EngineLoop.RunFrames(n);
                        break;
                    case "key" when p.Length == 2 && Enum.TryParse(p[1], true, out KeyCode key):
                        Input.PressKey(key);
                        EngineLoop.Frame();
                        break;
                    case "scene" when p.Length == 3 && int.TryParse(p[2], out int index):
                        SceneManager.LoadScene(p[1], index, DemoScene.Build);
                        break;
                    case "spawn":
                        DemoScene.Build();
                        break;
                    case "dump":
                        Dump.Write(Console.Out);
                        break;
                    case "quit":
                        return 0;
                    default:
                        Console.Error.WriteLine("commands: frames N | key NAME | scene NAME INDEX | spawn | dump | quit");
                        break;
                }
            }
            return 0;
        }
    }
}
