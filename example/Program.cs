// The start: does the host's part on the stand-ins in stubs/. It loads a scene, adds the plugin
// as BepInEx's loader does, adds the game's player, runs 130 s of frames and feeds the keyboard.
// Usage: dotnet run --project example -- <scene name> [hold]
using System;
using System.Collections.Generic;
using NullscapeOperator;
using UnityEngine;
using UnityEngine.SceneManagement;

if (args.Length < 1)
{
    Console.WriteLine("Usage: dotnet run --project example -- <scene name> [hold]");
    return 1;
}

const float frame = 1f / 60f;
float startTime = Time.unscaledTime;
string Clock() => "t=" + (Time.unscaledTime - startTime).ToString("0.00") + "s";
AudioSource.played += source => Console.WriteLine(Clock() + " sound: " + source.clip.name);

SceneManager.LoadScene(args[0]);
GameObject manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();
NewMovement player = new GameObject("Player").AddComponent<NewMovement>();
Input.anyKey = args.Length > 1 && args[1] == "hold";

List<Texture2D> imagesSeen = new List<Texture2D>();
Texture2D lastImage = null;
float lastAlpha = -1f;
for (int index = 0; index < (int)(130f / frame); index++)
{
    EngineLoop.RunFrame(frame);
    Texture2D image = GUI.lastTexture;
    if (image == lastImage && (image == null || GUI.lastColor.a == lastAlpha))
        continue;
    lastImage = image;
    lastAlpha = GUI.lastColor.a;
    if (image == null)
    {
        Console.WriteLine(Clock() + " image: none");
        continue;
    }
    if (!imagesSeen.Contains(image))
        imagesSeen.Add(image);
    Rect rect = GUI.lastRect;
    Console.WriteLine(Clock() + " image " + (imagesSeen.IndexOf(image) + 1) + " at (" + rect.x.ToString("0") + ", " +
                      rect.y.ToString("0") + ") size " + rect.width.ToString("0") + "x" + rect.height.ToString("0") +
                      " alpha " + lastAlpha.ToString("0.00"));
}

Console.WriteLine("Player hp: " + player.hp);
UnityEngine.Object.Destroy(manager);
EngineLoop.RunFrame(frame);
return 0;
