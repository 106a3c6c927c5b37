// The host's part: builds the race or rider scene and runs the frame loop; lines on stdin are the player's taps.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using VRStandardAssets.Utils;

public static class Program
{
    public static void Main(string[] args)
    {
        string host = Option(args, "--host", "127.0.0.1");
        string web = Option(args, "--web", "http://127.0.0.1:8090/bikegame/index.php");
        // With "rider" as the first argument the rider scene is built, its port read from --port
        // (8084 if absent); any other first argument, or none, builds the race scene.
        if (args.Length > 0 && args[0] == "rider")
        {
            Scenes.BuildRider(host, int.Parse(Option(args, "--port", "8084")));
        }
        else
        {
            // The loader handed to Engine ignores the scene index and always rebuilds the race
            // scene with the same host and web URL.
            Engine.SceneLoader = index => Scenes.BuildRace(host, web);
            Scenes.BuildRace(host, web);
        }

        ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        // Stdin is read on a background thread so the frame loop never waits on input; the
        // concurrent queue hands each trimmed line over to the loop's thread.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Enqueue(line.Trim());
        }) { IsBackground = true }.Start();

        bool quit = false;
        // Each frame drains every queued command before returning the quit flag, which stays true
        // once a "quit" line has arrived.
        Engine.Run(() =>
        {
            while (commands.TryDequeue(out string command))
            {
                if (command == "quit") quit = true;
                else if (command == "vr") UnityEngine.Object.FindObjectOfType<VRInput>()?.Click();
                else if (command.StartsWith("click ")) Engine.Click(command.Substring(6).Trim());
                else Console.WriteLine("commands: click NAME, vr, quit");
            }
            return quit;
        });
        Engine.Reset();
    }

    private static string Option(string[] args, string name, string fallback)
    {
        int i = Array.IndexOf(args, name);
        // The value is the argument right after the flag; a flag that is missing or is the last
        // argument yields the fallback, so "--port" alone gives "8084".
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
    }
}
