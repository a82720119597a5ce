using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimBarber.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValheimBarber.Tests;

/// <summary>
/// Each test runs in a fresh working directory, so with a fresh settings file, reads what the
/// plugin logs, and destroys every scene it started, and with it the plugin and its patches.
/// </summary>
public abstract class PluginTest : IDisposable
{
    protected const string SettingsFile = "BepInEx/config/galvomex.valheimbarber.cfg";
    protected const string EyeKey = "ValheimBarber_EyeColor";

    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly string oldDir = Directory.GetCurrentDirectory();
    private readonly TextWriter oldOut = Console.Out;
    private readonly StringWriter log = new StringWriter();
    private readonly List<Scene> scenes = new List<Scene>();

    protected PluginTest()
    {
        Directory.SetCurrentDirectory(dir);
        Console.SetOut(log);
    }

    protected string Log => log.ToString();

    protected static void WriteSettings(string lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        File.WriteAllText(SettingsFile, "[Eyes]\n" + lines);
    }

    /// <summary>Loads the plugin and the scene, lets the test change the scene, then runs frames.</summary>
    protected Scene Start(Action<Scene> before = null, int frames = 2, bool server = false, string language = "English")
    {
        var s = Scene.Build(server, language);
        scenes.Add(s);
        before?.Invoke(s);
        s.Frames(frames);
        return s;
    }

    protected static void Stop(Scene s) => s.Destroy();

    /// <summary>Clicks the Edit row's right button, as a user does, and lets a frame show the eyes.</summary>
    protected static void EyesMode(Scene s)
    {
        Assert.True(s.Click(">", 2));
        s.Frames(1);
    }

    protected static string[] Lines(Scene s) => s.ScreenLines().ToArray();

    protected static float[] Values(Scene s) => s.Sliders.Select(x => x.value).ToArray();

    protected static string Saved(Player p) => p.m_customData.TryGetValue(EyeKey, out var v) ? v : null;

    protected static Vector3 ZdoEyes(Scene s) => s.Zdo.GetVec3(Scene.EyeZdoKey, Vector3.zero);

    protected static bool EyesShown(Player p) => Scene.Eyes(p)?.gameObject.activeInHierarchy == true;

    protected static Vector3 EyeColor(Player p)
    {
        var c = Scene.Eyes(p).sharedMaterial.GetColor("_Color");
        return new Vector3(c.r, c.g, c.b);
    }

    protected static void Near(Vector3 expected, Vector3 actual)
        => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

    protected static void Near(float[] expected, float[] actual)
        => Assert.True(expected.Length == actual.Length && expected.Zip(actual).All(p => Math.Abs(p.First - p.Second) < 1e-3f),
            $"expected [{string.Join(", ", expected)}], got [{string.Join(", ", actual)}]");

    public void Dispose()
    {
        foreach (var s in scenes) s.Destroy();
        Console.SetOut(oldOut);
        Directory.SetCurrentDirectory(oldDir);
        Directory.Delete(dir, true);
    }
}
