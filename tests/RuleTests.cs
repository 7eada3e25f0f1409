// The rules, branches and error paths the jobs rest on.
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test starts from the base constructor's reset: all objects destroyed, a fresh working
/// folder and scene, and no music folder.
/// </summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void SettingsEditedInTheConfigFileAreReadBackAndKept()
    {
        // The config is written before Load. Count = 3 must yield exactly three RawImage children
        // under the rain canvas. Run(0.3f) advances six 0.05 s frames.
        Load("[General]\nNameKeywords = title\n\n[Rain]\nForceAlways = true\nCount = 3\n");
        var image = Add<Image>("Title Screen");
        Run(0.3f);
        Assert.Equal("patron_Main", image.sprite.name);
        Assert.True(RainCanvas.gameObject.activeSelf);
        Assert.Equal(3, Resources.FindObjectsOfTypeAll<RawImage>().Count(r => r.transform.parent == RainCanvas.transform));
        // The plug-in rewrites the config file on load, and this checks that the user's edited
        // keyword line is still there afterwards.
        Assert.Contains("NameKeywords = title", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void AMissingImageIsWarnedAboutAndItsRuleLeftOut()
    {
        // The image beside the test binaries is moved away, and the finally block moves it back,
        // so later tests still find it even if an assertion throws.
        var file = Path.Combine(System.AppContext.BaseDirectory, "patron_logo.png");
        File.Move(file, file + ".away");
        try
        {
            Load();
            var logo = Add<Image>("logo");
            var splash = Add<RawImage>("Semiwork");
            Run(0.3f);
            Assert.Contains("[Warning: PATRON Logo] Нет файла " + file, Log);
            // With the image missing, its rule and its NameKeywords setting are dropped, while the
            // RawImage rule still gives the splash its texture.
            Assert.DoesNotContain("NameKeywords", File.ReadAllText(ConfigPath));
            Assert.Null(logo.sprite);
            Assert.Equal("patron_Semiworks", splash.texture.name);
        }
        finally { File.Move(file + ".away", file); }
    }

    [Fact]
    public void NamesAreMatchedInOrderSkippingOwnAndEmptyNamesAndEmptyKeywords()
    {
        // The list holds an empty entry and a space-only entry between commas; both must be
        // ignored rather than match every name.
        Load("[General]\nNameKeywords = logo,, ,title\n");
        Image Show(string name, string sprite)
        {
            var image = Add<Image>(name);
            if (sprite != null) image.sprite = SpriteNamed(sprite);
            return image;
        }
        Show("Logo Holder", "semiwork_art");
        // The sprite name contains both "logo" and "semiwork". The Main result shows that the
        // keyword rule is tried before the Semiworks rule.
        var ruleOrder = Show("Box", "logo_semiwork");
        // A sprite already named patron_ is not matched by its own name, so the object name "logo"
        // decides.
        var ownSkipped = Show("logo", "patron_semiwork");
        // An empty sprite name is skipped, so the object name "Title" matches the keyword "title".
        var emptySkipped = Show("Title", "");
        // Neither name contains a keyword, so the sprite must stay untouched.
        var noMatch = Show("Button", "btn");
        Run(0.3f);
        // The sprite name is tried first; once replaced, that name is skipped and the object name decides.
        Assert.Contains("Заменён Image 'Logo Holder' (Semiworks)", Log);
        Assert.Equal("patron_Main", ruleOrder.sprite.name);
        Assert.Equal("patron_Main", ownSkipped.sprite.name);
        Assert.Equal("patron_Main", emptySkipped.sprite.name);
        Assert.Equal("btn", noMatch.sprite.name);
    }

    [Fact]
    public void TheSplashScaleHasAFloorOfOneTenth()
    {
        // The scale is clamped to 0.1, so the width is 800 × 0.1 = 80, not 800 × 0.01 = 8.
        Load("[General]\nSemiworkScale = 0.01\n");
        var splash = Add<RawImage>("Semiwork", Add<Canvas>("Canvas"));
        splash.rectTransform.sizeDelta = new Vector2(800, 400);
        Run(0.3f);
        Assert.Equal(new Vector2(80, 20), splash.rectTransform.sizeDelta);
    }

    [Fact]
    public void TheContextJoinsTheSceneAndTheRunManagersLevelWhenThereIsOne()
    {
        Load();
        SceneManager.LoadScene("SampleScene");
        // The level is set after the scene load. The context joins the scene and level names with
        // " | ", and only this level name turns the background on here.
        RunManager.instance = new RunManager { levelCurrent = new Level { name = "Level - Main Menu" } };
        Run(0.3f);
        Assert.True(RainCanvas.gameObject.activeSelf);
        Assert.Contains("Контекст: 'SampleScene | Level - Main Menu'", Log);
        // With no run manager the level part is empty, and the background hides again.
        RunManager.instance = null;
        Run(0.3f);
        Assert.False(RainCanvas.gameObject.activeSelf);
        Assert.Contains("Контекст: 'SampleScene | '", Log);
    }

    [Fact]
    public void ForceAlwaysShowsTheBackgroundAnywhereWithoutReadingTheContext()
    {
        // "Level" would normally hide the background. ForceAlways shows it and skips the context
        // check, so no context line is logged.
        Load("[Rain]\nForceAlways = true\n");
        SceneManager.LoadScene("Level");
        Run(0.3f);
        Assert.True(RainCanvas.gameObject.activeSelf);
        Assert.DoesNotContain("Контекст", Log);
    }

    [Fact]
    public void WithoutAnEnabledMainCameraTheActiveCameraOfGreatestDepthIsUsed()
    {
        // The tagged main camera is disabled and "Off" sits on an inactive object, so the depth-5
        // camera beats the depth-1 one.
        Load();
        SceneManager.LoadScene("Main Menu");
        var main = Add<Camera>("Main Camera");
        main.gameObject.tag = "MainCamera";
        main.enabled = false;
        Add<Camera>("Low").depth = 1;
        var high = Add<Camera>("High");
        high.depth = 5;
        var off = Add<Camera>("Off");
        off.depth = 9;
        off.gameObject.SetActive(false);
        Run(0.3f);
        Assert.Same(high, RainCanvas.worldCamera);
    }

    [Fact]
    public void OverlayModeKeepsAScreenOverlayAtOverlayOrder()
    {
        // The negative order must be kept as given, and no camera is attached even though a main
        // camera exists.
        Load("[Rain]\nMode = Overlay\nOverlayOrder = -7\n");
        SceneManager.LoadScene("Main Menu");
        Add<Camera>("Main Camera").gameObject.tag = "MainCamera";
        Run(0.3f);
        Assert.Equal(RenderMode.ScreenSpaceOverlay, RainCanvas.renderMode);
        Assert.Equal(-7, RainCanvas.sortingOrder);
        Assert.Null(RainCanvas.worldCamera);
    }

    [Fact]
    public void AMusicFileThatFailsToLoadIsSkippedAndTheNextStillLoads()
    {
        // a.ogg holds plain text and must fail with a warning, while b.wav must still load and
        // play.
        Directory.CreateDirectory(MusicDir);
        File.WriteAllText(Path.Combine(MusicDir, "a.ogg"), "not audio");
        Track("b.wav", 5);
        Load();
        SceneManager.LoadScene("Main Menu");
        Run(0.5f);
        Assert.Contains("[Warning: PatronRain] Не удалось загрузить a.ogg: ", Log);
        Assert.Equal(new[] { "b.wav" }, Plays);
    }

    [Fact]
    public void WithoutTracksOrWithMusicDisabledNothingPlaysAndNothingIsMuted()
    {
        // No music folder exists at this point. The plug-in must create it, log it, play nothing
        // and leave the game's music unmuted.
        Load();
        var menuMusic = GameSound("MenuMusic", "theme");
        SceneManager.LoadScene("Main Menu");
        Run(2);
        Assert.True(Directory.Exists(MusicDir));
        Assert.Contains("В папке music нет треков (mp3/ogg/wav): " + MusicDir, Log);
        Assert.False(Music.isPlaying || menuMusic.mute);

        // Reset starts a second case inside the same test. With music disabled, no PatronRain
        // source is ever created.
        Reset();
        Track("a.wav", 5);
        Load("[Music]\nEnabled = false\n");
        SceneManager.LoadScene("Main Menu");
        Run(2);
        Assert.Null(Music);
        Assert.DoesNotContain("Трек загружен", Log);
    }

    [Fact]
    public void ShuffleNeverPlaysTheSameTrackTwiceInARow()
    {
        // Tracks of 0.3 s over 20 s allow about 66 plays. The test asks for more than 30, which
        // leaves room for the time spent switching tracks.
        Track("a.wav", 0.3);
        Track("b.wav", 0.3);
        Track("c.wav", 0.3);
        Load();
        SceneManager.LoadScene("Main Menu");
        Run(20);
        var plays = Plays;
        Assert.True(plays.Length > 30);
        Assert.Equal(3, plays.Distinct().Count());
        Assert.All(Enumerable.Range(1, plays.Length - 1), i => Assert.NotEqual(plays[i - 1], plays[i]));
    }

    [Fact]
    public void HidingFadesOutAndPausesAndShowingResumesTheSameTrack()
    {
        // Tracks of 60 s never end during the test, so the single "Играет" line shows the track
        // resumed rather than restarted.
        Track("a.wav", 60);
        Track("b.wav", 60);
        Load();
        SceneManager.LoadScene("Main Menu");
        Run(2);
        var clip = Music.clip;
        SceneManager.LoadScene("Level");
        Run(0.2f);
        // After 0.2 s in a hiding scene the fade is partway, so the volume is between 0 and 0.5.
        Assert.True(Music.isPlaying && Music.volume > 0 && Music.volume < 0.5f);
        Run(0.5f);
        Assert.False(Music.isPlaying);
        Assert.Equal(0f, Music.volume);
        var position = Music.time;
        Run(3);
        SceneManager.LoadScene("Main Menu");
        Run(0.3f);
        Assert.True(Music.isPlaying);
        Assert.Same(clip, Music.clip);
        // The position must resume within the 0.3 s run since showing again.
        Assert.InRange(Music.time, position, position + 0.3f);
        Assert.Single(Plays);
    }

    [Fact]
    public void MuteGameMusicOffMutesNothing()
    {
        // The game sound is created before the scene load and kept across it. With MuteGameMusic
        // off it stays unmuted while the track plays.
        Track("a.wav", 30);
        Load("[Music]\nMuteGameMusic = false\n");
        var menuMusic = GameSound("MenuMusic", "theme");
        SceneManager.LoadScene("Main Menu");
        Run(3);
        Assert.True(Music.isPlaying);
        Assert.False(menuMusic.mute);
    }
}
