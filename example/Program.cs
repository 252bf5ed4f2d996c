// Plays the Unity player's part: makes the Engine object, runs frames at about 30 a second until
// Application.Quit, and turns each typed line "Object Method [arg]" into a click:
// GameObject.Find(Object).SendMessage(Method, arg).
// Usage: Example <update server address> <data folder>
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        Directory.CreateDirectory(args[1]);
        Application.persistentDataPath = Path.GetFullPath(args[1]);
        Engine engine = new GameObject("Engine").AddComponent<Engine>();
        engine.masterAddress = args[0];

        Queue<string> typed = new Queue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lock (typed) typed.Enqueue(line);
            }
        }) { IsBackground = true }.Start();

        Stopwatch clock = Stopwatch.StartNew();
        float last = 0;
        while (true)
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            if (!Player.RunFrame(now - last)) break;
            last = now;
            lock (typed)
            {
                while (typed.Count > 0) Click(typed.Dequeue());
            }
            Thread.Sleep(33);
        }
    }

    static void Click(string line)
    {
        string[] parts = line.Trim().Split(' ', 3);
        if (parts.Length < 2) return;
        GameObject target = GameObject.Find(parts[0]);
        if (target == null)
        {
            UnityEngine.Debug.Log("No active object " + parts[0]);
            return;
        }
        target.SendMessage(parts[1], parts.Length > 2 ? parts[2] : null);
    }
}
