// Shared set-up: the engine stand-in is one world, so tests run one at a time, and each starts
// with every object destroyed, a fresh scene, a fresh working folder (config and log) and no
// music folder beside the plug-in.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NAudio.Wave;
using PatronLogo;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The game's run manager and level, as the background reads them by reflection.
public class Level : Object { }
public class RunManager { public static RunManager instance; public Level levelCurrent; }
// A type that fails to load, as a game assembly may hold, so the background must find RunManager
// past it.
[StructLayout(LayoutKind.Explicit)]
struct Overlapping { [FieldOffset(0)] object reference; [FieldOffset(0)] long number; }

public abstract class PluginTest : IDisposable
{
    protected static readonly string MusicDir = Path.Combine(AppContext.BaseDirectory, "music");
    protected const string ConfigPath = "BepInEx/config/local.patron.logo.cfg";
    static readonly string start = Directory.GetCurrentDirectory();
    string folder;

    protected PluginTest() => Reset();

    protected void Reset()
    {
        foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(go);
        if (Directory.Exists(MusicDir)) Directory.Delete(MusicDir, true);
        Dispose();
        folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        Directory.SetCurrentDirectory(folder);
        RunManager.instance = null;
        SceneManager.LoadScene("Empty");
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(start);
        if (folder != null) Directory.Delete(folder, true);
    }

    // Starts the plug-in as BepInEx does, after writing the user's config text when given.
    protected static Plugin Load(string config = null)
    {
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        var host = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(host);
        return host.AddComponent<Plugin>();
    }

    protected static void Run(float seconds)
    {
        for (float t = 0; t < seconds - 0.001f; t += 0.05f) Engine.Frame(0.05f);
    }

    protected static string Log => File.ReadAllText("BepInEx/LogOutput.log");
    protected static int Count(string text, string part) => text.Split(part).Length - 1;
    protected static string[] Plays => Regex.Matches(Log, "Играет: (\\S+)").Select(m => m.Groups[1].Value).ToArray();
    protected static Canvas RainCanvas => Resources.FindObjectsOfTypeAll<Canvas>().Single(c => c.name == "PatronRainCanvas");
    protected static AudioSource Music => Resources.FindObjectsOfTypeAll<AudioSource>().SingleOrDefault(a => a.name == "PatronRain");

    protected static T Add<T>(string name, Component parent = null) where T : Component
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    protected static Texture2D Texture(string name) => new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };

    protected static Sprite SpriteNamed(string name)
    {
        var sprite = Sprite.Create(Texture(name), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    // A silent WAV track of the given length in the music folder beside the plug-in.
    protected static void Track(string name, double seconds)
    {
        Directory.CreateDirectory(MusicDir);
        using var writer = new WaveFileWriter(Path.Combine(MusicDir, name), new WaveFormat(8000, 16, 1));
        var data = new byte[(int)(seconds * 8000) * 2];
        writer.Write(data, 0, data.Length);
    }

    // A looping game sound kept across scenes, as the game's audio manager keeps its music.
    protected static AudioSource GameSound(string name, string clip)
    {
        var source = Add<AudioSource>(name);
        Object.DontDestroyOnLoad(source.gameObject);
        source.clip = AudioClip.Create(clip, 44100 * 60, 2, 44100, false);
        source.loop = true;
        source.Play();
        return source;
    }
}
