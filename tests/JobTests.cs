// One short test for each job of the plug-in, through the plug-in as its host loads it.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class JobTests : PluginTest
{
    [Fact]
    public void AwakeWritesEverySettingWithDefaultAndDescription()
    {
        // No config text is given, so each value checked below is the default that Bind wrote.
        Load();
        var config = File.ReadAllText(ConfigPath);
        // Bools appear in lower case because the config writer lowercases them. The appended
        // newline makes each expected line end where its value ends, so "Count = 30" cannot match
        // "Count = 300".
        foreach (var line in new[] { "[General]", "LogCandidates = true", "NameKeywords = logo,repo", "SemiworkKeywords = semiwork", "SemiworkScale = 2",
            "[Rain]", "SceneKeywords = menu", "ForceAlways = false", "Mode = Camera", "OverlayOrder = -500", "Count = 30", "MinSize = 90", "MaxSize = 220", "MinSpeed = 120", "MaxSpeed = 380",
            "[Music]", "Enabled = true", "Volume = 0.5", "Shuffle = true", "MuteGameMusic = true", "MuteKeywords = music" })
            Assert.Contains(line + "\n", config.Replace("\r", ""));
        // Four General, nine Rain and five Music settings make 18. Each bound entry writes one ##
        // line, so any other count means a setting is missing or bound twice.
        Assert.Equal(18, Regex.Matches(config, "^## .+", RegexOptions.Multiline).Count);
    }

    [Fact]
    public void MenuLogoIsReplacedInLoadedScenesFor30sAndAfterEachSceneLoad()
    {
        Load();
        var image = Add<Image>("Title");
        image.sprite = SpriteNamed("game_logo");
        var spriteRenderer = Add<SpriteRenderer>("Repo Sign");
        var asset = Add<Image>("logo");
        // A default Scene has handle 0, so IsValid is false. This logo stands for an asset outside
        // any loaded scene, and the assertion below expects it untouched.
        asset.gameObject.scene = default;
        Run(0.3f);
        Assert.Equal("patron_Main", image.sprite.name);
        Assert.True(image.preserveAspect);
        Assert.Equal("patron_Main", spriteRenderer.sprite.name);
        Assert.Null(asset.sprite);

        // Timeline from Load: late appears at 20.3 s and is replaced by 21.3 s. afterScans appears
        // at 36.3 s and is still untouched at 38.3 s, so scanning stops somewhere between 21.3 and
        // 36.3 s.
        Run(20);
        var late = Add<Image>("logo");
        Run(1);
        Assert.Equal("patron_Main", late.sprite.name);
        Run(15);
        var afterScans = Add<Image>("logo");
        Run(2);
        Assert.Null(afterScans.sprite);

        // A scene load starts a new scanning window, so a logo added just after it is replaced
        // within 0.3 s.
        SceneManager.LoadScene("Next");
        var next = Add<Image>("logo");
        Run(0.3f);
        Assert.Equal("patron_Main", next.sprite.name);
    }

    [Fact]
    public void SplashLogoIsFittedToTheOriginalBoxTimesScale()
    {
        Load();
        var canvas = Add<Canvas>("Canvas");
        var anchored = Add<RawImage>("Semiwork", canvas);
        anchored.texture = Texture("splash");
        anchored.rectTransform.sizeDelta = new Vector2(800, 400);
        var stretched = Add<RawImage>("Intro", canvas);
        stretched.texture = Texture("semiwork_full");
        stretched.rectTransform.anchorMin = Vector2.zero;
        stretched.rectTransform.anchorMax = Vector2.one;
        Run(1);
        // 1000x250 fitted into 800x400 is 800x200, times the default scale 2.
        Assert.Equal("patron_Semiworks", anchored.texture.name);
        Assert.Equal(new Vector2(1600, 400), anchored.rectTransform.sizeDelta);
        Assert.Equal("patron_Semiworks", stretched.texture.name);
        // The stretched picture takes its size from its anchors, so it is enlarged through
        // localScale while its sizeDelta stays at the default 100x100.
        Assert.Equal(2f, stretched.transform.localScale.x);
        Assert.Equal(new Vector2(100, 100), stretched.rectTransform.sizeDelta);
    }

    [Fact]
    public void MeshTextureIsReplacedOnTheRenderersOwnMaterialCopy()
    {
        Load();
        var material = new Material { mainTexture = Texture("sign_logo") };
        var sign = Add<MeshRenderer>("Sign");
        sign.sharedMaterial = material;
        var prefab = Add<MeshRenderer>("Prefab Sign");
        prefab.sharedMaterial = material;
        // An object outside any loaded scene keeps the shared material object itself, with no copy
        // made.
        prefab.gameObject.scene = default;
        // This mesh is named like a logo but textured wood. Meshes are chosen by texture name, not
        // object name, so it keeps its texture.
        var byObjectName = Add<MeshRenderer>("logo");
        byObjectName.sharedMaterial = new Material { mainTexture = Texture("wood") };
        Run(0.3f);
        Assert.Equal("patron_Main", sign.sharedMaterial.mainTexture.name);
        // The shared material still shows sign_logo, so the new texture went onto the sign's own
        // copy.
        Assert.Equal("sign_logo", material.mainTexture.name);
        Assert.Same(material, prefab.sharedMaterial);
        Assert.Equal("wood", byObjectName.sharedMaterial.mainTexture.name);
    }

    [Theory, InlineData(true), InlineData(false)]
    public void CandidatesAreLoggedOnceOnlyWhenLogCandidatesIsOn(bool on)
    {
        Load("[General]\nLogCandidates = " + on.ToString().ToLowerInvariant() + "\n");
        Add<Image>("Button").sprite = SpriteNamed("btn");
        Add<RawImage>("Photo");
        Add<SpriteRenderer>("Tree");
        Add<MeshRenderer>("Rock").sharedMaterial = new Material { mainTexture = Texture("stone") };
        Run(3);
        // An empty res marks a RawImage without a texture and a SpriteRenderer without a sprite.
        // Over 3 s of frames each candidate is logged once, not once per frame.
        foreach (var line in new[] { "[Image] obj='Button' res='btn'", "[RawImage] obj='Photo' res=''", "[SpriteRenderer] obj='Tree' res=''", "[Mesh] obj='Rock' res='stone'" })
            Assert.Equal(on ? 1 : 0, Count(Log, line));
    }

    [Fact]
    public void BackgroundShowsInMenusWithFallingSpinningPicturesAndHidesElsewhere()
    {
        // Equal minimum and maximum speeds pin every picture's fall at 100 units a second, so the
        // drop after 0.1 s is exactly 10 units.
        Load("[Rain]\nCount = 4\nMinSpeed = 100\nMaxSpeed = 100\n");
        SceneManager.LoadScene("Main Menu");
        Run(0.1f);
        var canvas = RainCanvas;
        Assert.True(canvas.gameObject.activeSelf);
        // Besides the pictures, the canvas holds a child Image named Dark.
        Assert.Contains(Resources.FindObjectsOfTypeAll<Image>(), i => i.name == "Dark" && i.transform.parent == canvas.transform);
        var pictures = Resources.FindObjectsOfTypeAll<RawImage>().Where(r => r.transform.parent == canvas.transform).Select(r => r.rectTransform).ToArray();
        Assert.Equal(4, pictures.Length);
        var picture = pictures[0];
        var (y, angle) = (picture.anchoredPosition.y, picture.localRotation.eulerAngles.z);
        Run(0.1f);
        Assert.Equal(y - 10, picture.anchoredPosition.y, 2);
        Assert.NotEqual(angle, picture.localRotation.eulerAngles.z);

        // At 100 units a second every picture falls below the bottom within 13 s and comes back above the top.
        bool cameBack = false;
        // 300 frames of 50 ms cover 15 s, more than the 13 s a fall can take.
        for (int i = 0; i < 300; i++)
        {
            y = picture.anchoredPosition.y;
            Run(0.05f);
            // A rise between two frames that lands at or above 1080 plus half the picture's height
            // can only be the jump back above the top, since falling never raises y.
            cameBack |= picture.anchoredPosition.y > y && picture.anchoredPosition.y >= 1080 + picture.sizeDelta.y / 2;
        }
        Assert.True(cameBack);
        // The context is logged once for the whole menu stay despite hundreds of frames, with the
        // loaded scene's name first.
        Assert.Equal(1, Count(Log, "Контекст: 'Main Menu | '"));

        SceneManager.LoadScene("Level - Factory");
        Run(0.3f);
        Assert.False(canvas.gameObject.activeSelf);
        // A level outside the menu keywords hides the background, and the new context is logged.
        Assert.Contains("Контекст: 'Level - Factory | '", Log);
    }

    [Fact]
    public void CameraModeDrawsInTheMainCameraAndRebindsWhenItChanges()
    {
        Load();
        SceneManager.LoadScene("Main Menu");
        var main = Add<Camera>("Main Camera");
        main.gameObject.tag = "MainCamera";
        main.nearClipPlane = 0.5f;
        // The UI camera has the higher depth, yet the tagged main camera is the one chosen.
        Add<Camera>("UI Camera").depth = 10;
        Run(0.3f);
        var canvas = RainCanvas;
        Assert.Equal(RenderMode.ScreenSpaceCamera, canvas.renderMode);
        Assert.Same(main, canvas.worldCamera);
        // planeDistance lands just beyond the 0.5 near clip plane, with a sortingOrder of 32000.
        Assert.Equal(0.55f, canvas.planeDistance, 3);
        Assert.Equal(32000, canvas.sortingOrder);

        SceneManager.LoadScene("Lobby Menu");
        var next = Add<Camera>("Main Camera");
        next.gameObject.tag = "MainCamera";
        Run(0.3f);
        // The same canvas survives the scene load and switches to the new main camera after the
        // old one is destroyed.
        Assert.Same(next, canvas.worldCamera);
    }

    [Fact]
    public void CamerasRootCanvasesAndPlayingSourcesAreLoggedEachTimeTheBackgroundTurnsOn()
    {
        Load();
        // Each of the two passes shows and then hides the background, so every expected line
        // appears exactly twice, once per showing.
        for (int shown = 0; shown < 2; shown++)
        {
            SceneManager.LoadScene("Main Menu");
            Add<Camera>("Main Camera").depth = 2;
            Add<Canvas>("Inner", Add<Canvas>("Menu Canvas"));
            var wind = Add<AudioSource>("Ambience");
            wind.clip = AudioClip.Create("wind", 44100 * 60, 1, 44100, false);
            wind.Play();
            Add<AudioSource>("Idle");
            Run(0.3f);
            SceneManager.LoadScene("Level");
            Run(0.3f);
        }
        var log = Log;
        // Only root canvases and playing sources are listed: Inner sits under Menu Canvas, and
        // Idle never plays.
        Assert.Equal(2, Count(log, "[Cam] Main Camera depth=2 rt=False mask=-1"));
        Assert.Equal(2, Count(log, "[Canvas] Menu Canvas mode=ScreenSpaceOverlay order=0 active=True"));
        Assert.Equal(2, Count(log, "[Audio] Ambience clip=wind group= loop=False"));
        Assert.DoesNotContain("[Canvas] Inner", log);
        Assert.DoesNotContain("[Audio] Idle", log);
    }

    [Fact]
    public void MenuMusicLoadsTracksInNameOrderAndPlaysThemFadingInToVolume()
    {
        // The tracks are created out of name order, and notes.txt is not audio. With Shuffle off,
        // playback follows a, b, c, and the text file is skipped.
        Track("b.wav", 1);
        Track("a.wav", 1);
        Track("c.wav", 1);
        File.WriteAllText(Path.Combine(MusicDir, "notes.txt"), "");
        Load("[Music]\nShuffle = false\nVolume = 0.8\n");
        SceneManager.LoadScene("Main Menu");
        Run(0.3f);
        Assert.True(Music.isPlaying);
        // A volume between 0 and 0.8 after 0.3 s shows a fade-in, which has finished by 2.8 s.
        Assert.True(Music.volume > 0 && Music.volume < 0.8f);
        Run(2.5f);
        Assert.Equal(0.8f, Music.volume);
        Assert.Equal(new[] { "a.wav", "b.wav", "c.wav" }, Plays);
        Assert.True(Log.IndexOf("Трек загружен: a.wav") < Log.IndexOf("Трек загружен: b.wav"));
        Assert.DoesNotContain("notes.txt", Log);
    }

    [Fact]
    public void GameMusicIsMutedWhileTheBackgroundShowsAndUnmutedWhenItHides()
    {
        Track("a.wav", 30);
        // The blank entries after the commas match nothing, as the door staying audible shows.
        Load("[Music]\nMuteKeywords = music, ,\n");
        // Each muted source matches music in a different place, ignoring case: MenuMusic by object
        // name, Speaker by clip name and Radio by its mixer group name Music.
        var menuMusic = GameSound("MenuMusic", "theme");
        var byClip = GameSound("Speaker", "music_loop");
        var byGroup = GameSound("Radio", "song");
        byGroup.outputAudioMixerGroup = new AudioMixerGroup { name = "Music" };
        var door = GameSound("Door", "creak");
        SceneManager.LoadScene("Main Menu");
        Run(3);
        Assert.True(menuMusic.mute && byClip.mute && byGroup.mute);
        Assert.False(door.mute);
        // Logged once, though the mute holds over 3 s of frames.
        Assert.Equal(1, Count(Log, "Заглушён AudioSource: 'MenuMusic' clip='theme'"));

        SceneManager.LoadScene("Level");
        Run(2);
        // Hiding the background in the level gives all three sources their sound back.
        Assert.False(menuMusic.mute || byClip.mute || byGroup.mute);
    }
}
