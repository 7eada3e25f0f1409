// The example host: does BepInEx's part (loads the plug-in beside it) and the game's part (a menu
// scene, a level, the menu again) on the engine stand-in, then prints what the plug-in changed.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The game's level asset and run manager, which the plug-in reads by reflection.
public class Level : UnityEngine.Object { }
/// <summary>
/// Main and BuildMenu set levelCurrent right after each LoadScene, so while frames run it names the
/// scene being played: "Level - Main Menu" in both menus and "Level - Factory" in the level.
/// </summary>
public class RunManager { public static RunManager instance = new RunManager(); public Level levelCurrent; }

static class Program
{
    /// <summary>
    /// These fields point at the most recently built menu. BuildMenu overwrites them, so the lines
    /// printed at the end describe the second menu, built after the level.
    /// </summary>
    static Image logo;
    static RawImage splash;
    static SpriteRenderer truckLogo;
    static MeshRenderer signA, signB;
    static Material material;
    static AudioSource menuMusic;

    static void Main()
    {
        // BepInEx's part: every [BepInPlugin] class in PatronLogo.dll becomes a component of one kept object.
        var manager = new GameObject("BepInEx_Manager");
        // LoadScene destroys every object whose scene is not the kept one, so without this the
        // plug-in components added below would vanish at the first scene change.
        UnityEngine.Object.DontDestroyOnLoad(manager);
        // Each type carrying the attribute becomes a component. Here AddComponent runs Awake at
        // once, so every plug-in starts before the game builds anything. If PatronLogo.dll is
        // missing, LoadFrom throws and the run ends.
        foreach (var type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PatronLogo.dll")).GetTypes())
            if (type.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(type);

        // The game's part: its music player is kept across scenes and loops its menu theme.
        var audioManager = new GameObject("AudioManager");
        UnityEngine.Object.DontDestroyOnLoad(audioManager);
        var musicGo = new GameObject("MenuMusic");
        // A child's scene is taken from its parent, so parenting MenuMusic under the kept
        // AudioManager is what keeps it alive through every LoadScene.
        musicGo.transform.SetParent(audioManager.transform, false);
        menuMusic = musicGo.AddComponent<AudioSource>();
        // 44100 * 90 samples at 44100 Hz give a 90-second clip. With loop set, Advance wraps the
        // time instead of stopping, so the theme keeps playing through all 43 s of frames.
        menuMusic.clip = AudioClip.Create("menu_theme", 44100 * 90, 2, 44100, false);
        menuMusic.loop = true;
        menuMusic.Play();

        BuildMenu();
        // 35 s at 50 ms a frame is about 700 frames in the first menu; the level and the second
        // menu get about 80 frames each.
        Run(35, "main menu");
        // Loading the level destroys the menu's camera, canvas and renderers. Only the trees under
        // the kept manager and AudioManager remain.
        SceneManager.LoadScene("Level - Factory");
        RunManager.instance.levelCurrent = new Level { name = "Level - Factory" };
        Run(4, "level");
        // Builds a fresh menu with new objects after the level. The final printout reads these
        // objects, not the first menu's destroyed ones.
        BuildMenu();
        Run(4, "main menu again");

        Console.WriteLine("Image '" + logo.name + "': sprite " + logo.sprite.name + ", preserveAspect " + logo.preserveAspect);
        Console.WriteLine("RawImage '" + splash.name + "': texture " + splash.texture.name + " " + splash.texture.width + "x" + splash.texture.height + ", size " + splash.rectTransform.sizeDelta);
        Console.WriteLine("SpriteRenderer '" + truckLogo.name + "': sprite " + truckLogo.sprite.name);
        // Both signs started on the one shared material. If a sign now shows another texture while
        // material still shows sign_logo, the change went to that renderer's own copy, which the
        // material getter creates and stores in sharedMaterial.
        foreach (var sign in new[] { signA, signB })
            Console.WriteLine("MeshRenderer '" + sign.name + "': texture " + sign.sharedMaterial.mainTexture.name + " on its own material; the shared one keeps " + material.mainTexture.name);
    }

    /// <summary>
    /// Parenting at creation makes the child's scene and liveness follow the canvas, so it is
    /// destroyed along with the canvas on the next LoadScene.
    /// </summary>
    static GameObject Child(Component parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>
    /// Only the name and size matter in this engine; the pixel format is fixed at RGBA32 with no
    /// mipmaps.
    /// </summary>
    static Texture2D Texture(string name, int width, int height) => new Texture2D(width, height, TextureFormat.RGBA32, false) { name = name };

    static void BuildMenu()
    {
        // Loading SampleScene first destroys the previous scene's objects, so the objects built
        // below are the only unkept ones in the new scene.
        SceneManager.LoadScene("SampleScene");
        RunManager.instance.levelCurrent = new Level { name = "Level - Main Menu" };
        // The MainCamera tag makes this the camera that Camera.main returns while it is active and
        // enabled.
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        var canvas = new GameObject("Menu Canvas").AddComponent<Canvas>();
        logo = Child(canvas, "Title").AddComponent<Image>();
        logo.sprite = Sprite.Create(Texture("game_logo", 600, 300), new Rect(0, 0, 600, 300), new Vector2(0.5f, 0.5f), 100f);
        // Sprite.Create leaves the name empty, so the texture's name is copied here.
        logo.sprite.name = "game_logo";
        splash = Child(canvas, "Semiwork").AddComponent<RawImage>();
        splash.texture = Texture("splash", 400, 400);
        // The 800x400 box has a different aspect from the 400x400 texture, so any aspect-keeping
        // fit changes sizeDelta, which the final printout shows.
        splash.rectTransform.sizeDelta = new Vector2(800, 400);
        truckLogo = new GameObject("Truck Logo").AddComponent<SpriteRenderer>();
        material = new Material { name = "Sign", mainTexture = Texture("sign_logo", 256, 256) };
        signA = new GameObject("Sign A").AddComponent<MeshRenderer>();
        signB = new GameObject("Sign B").AddComponent<MeshRenderer>();
        // Both renderers share one Material instance; reading either one's material property later
        // splits off a copy for that renderer.
        signA.sharedMaterial = signB.sharedMaterial = material;
    }

    // Runs frames of 50 ms for the given game time, then prints the background's and the music's state.
    static void Run(float seconds, string phase)
    {
        // Adding 0.05 as a float accumulates rounding error, so the frame count can be one more
        // than seconds / 0.05.
        for (float t = 0; t < seconds; t += 0.05f) Engine.Frame(0.05f);
        // First throws if no canvas is named PatronRainCanvas, so each Run call needs the plug-in
        // to have built it. FindObjectsOfTypeAll finds it even while it is inactive.
        var canvas = Resources.FindObjectsOfTypeAll<Canvas>().First(c => c.name == "PatronRainCanvas");
        // GetComponent returns null when the canvas's parent has no AudioSource, and that case
        // prints as music none.
        var own = canvas.transform.parent.GetComponent<AudioSource>();
        // The picture count takes only RawImages directly under the canvas. The muted or audible
        // state refers to the game's MenuMusic, not to the plug-in's own source.
        Console.WriteLine("== after " + seconds + " s in " + phase + ": background " + (canvas.gameObject.activeSelf ? "on" : "off") +
            " (" + canvas.renderMode + (canvas.worldCamera ? " on '" + canvas.worldCamera.name + "'" : "") + ", " + Resources.FindObjectsOfTypeAll<RawImage>().Count(r => r.transform.parent == canvas.transform) + " pictures)" +
            ", music " + (own && own.clip ? "'" + own.clip.name + "' " + (own.isPlaying ? "playing" : "paused") + " at volume " + own.volume : "none") +
            ", game's MenuMusic " + (menuMusic.mute ? "muted" : "audible"));
    }
}
