// The host's part: loads the plug-in as BepInEx does, then plays the game from one command a line
// on standard input and prints what each command grew.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

Host.Load();
string line;
while ((line = Console.ReadLine()) != null)
{
    string output = Host.Run(line.Trim());
    if (output != null) Console.WriteLine(output);
}

public static class Host
{
    public static PerformantGrass.PerformantGrass Plugin;
    public static Vector3 Player;
    public static int Frames;
    static GameObject loader, world;

    // BepInEx makes a game object and adds the plug-in to it, so Unity calls its Awake.
    public static void Load()
    {
        if (Plugin != null) return;
        loader = new GameObject("BepInEx_Manager");
        Plugin = loader.AddComponent<PerformantGrass.PerformantGrass>();
    }

    // A world's or the main menu's clutter system, woken once its scene is set up.
    public static void Start(bool menu)
    {
        if (world != null) UnityEngine.Object.Destroy(world);
        world = new GameObject(menu ? "Menu" : "_GameMain");
        world.SetActive(false);
        world.AddComponent<ClutterSystem>().m_menuHack = menu;
        world.SetActive(true);
    }

    // One frame at 60 frames a second: the grass, then the plug-in.
    public static void Frame()
    {
        ClutterSystem.instance?.UpdateGrass(Player);
        loader.SendMessage("Update");
        Time.time += 1f / 60f;
        Frames++;
    }

    // Frames run until one grows nothing: every patch in range is there.
    static void Settle()
    {
        int grown;
        do
        {
            grown = ClutterSystem.patchesGrown;
            Frame();
        } while (grown != ClutterSystem.patchesGrown);
    }

    static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    public static string Run(string line)
    {
        if (line == "" || line.StartsWith("#")) return null;
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int grownBefore = ClutterSystem.patchesGrown;
        Frames = 0;
        try
        {
            switch (words[0])
            {
                case "set": Plugin.Config[words[1], words[2]].SetSerializedValue(words[3]); break;
                case "world": Start(false); break;
                case "menu": Start(true); break;
                case "go": Player = new Vector3(Number(words[1]), 0f, Number(words[2])); break;
                case "wait": for (float end = Time.time + Number(words[1]); Time.time < end;) Frame(); break;
                case "quality":
                    ClutterSystem.pickedQuality = Enum.Parse<ClutterSystem.Quality>(words[1]);
                    ClutterSystem.instance?.ApplySettings();
                    break;
                case "amount": ClutterSystem.instance?.m_amountScale = Number(words[1]); break;
                case "reset": ClutterSystem.instance?.ResetGrass(new Vector3(Number(words[1]), 0f, Number(words[2])), Number(words[3])); break;
                default: return $"{line}: unknown command";
            }
        }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException
            || e is KeyNotFoundException)
        {
            return $"{line}: {e.Message}";
        }
        Settle();
        return $"{line}: patches {ClutterSystem.patchesGrown - grownBefore}, worked out {ClutterSystem.placementsRun}, frames {Frames}, " +
            $"checksum {Checksum():F2}, far cut {FarCut():F1}";
    }

    // Where a part's plants stand: each instance of an instanced part, or the loose part itself.
    public static IEnumerable<Vector3> Plants(GameObject part) =>
        part.GetComponent<InstanceRenderer>()?.Positions() ?? new[] { part.transform.position };

    // A sum over every grass position, instanced ones included.
    public static double Checksum() => Parts().Sum(part => Plants(part).Sum(p => p.x + 2.0 * p.z));

    // The largest LOD far cut among instanced parts.
    public static float FarCut() => Parts().Select(part => part.GetComponent<InstanceRenderer>()?.m_lodMaxDistance ?? 0f).DefaultIfEmpty().Max();

    static GameObject[] Parts() =>
        ClutterSystem.instance?.GrownParts().Values.SelectMany(parts => parts).ToArray() ?? new GameObject[0];
}
