/*
 * Builds a persistent, hidden screen-space canvas that holds a dark full-screen backdrop and a
 * configured number of copies of one image, and moves and spins those copies while the background
 * is visible. Every 0.25 s of unscaled time, Update asks ShouldShow whether the active scene name
 * plus the current level name contains a configured keyword, then shows or hides the canvas and,
 * in Camera mode, re-targets it to a camera. The same component loads mp3/ogg/wav files from a
 * music folder beside the image. It fades its own AudioSource in while visible and out otherwise,
 * and mutes scene AudioSources whose names match keywords until the background hides or there are
 * no tracks. Setup must run before Update, because Update reads the root object and config entries
 * that Setup creates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PatronLogo
{
    // Фон в меню: тёмная подложка с падающими PNG-картинками.
    // Размер/скорость случайные на каждую картинку. На старте рассыпаны по экрану,
    // упавшие за нижний край появляются снова над верхним краем.
    public class FallingBackground : MonoBehaviour
    {
        // ключевые слова: где показывать фон
        ConfigEntry<string> sceneKeywords;
        /// <summary>
        /// Sizes and speeds are in canvas units at the 1080p reference resolution, and Respawn
        /// draws a fresh random value between each min and max per picture.
        /// </summary>
        ConfigEntry<float> minSize, maxSize;
        ConfigEntry<float> minSpeed, maxSpeed;
        /// <summary>
        /// Filled once in Setup and never resized afterwards, so Update always animates the same
        /// set of pictures.
        /// </summary>
        readonly List<Item> items = new List<Item>();
        ManualLogSource log;
        GameObject root;
        /// <summary>
        /// Respawn reads this rect for the canvas size, and it may report zero before the first
        /// layout pass.
        /// </summary>
        RectTransform canvasRt;
        /// <summary>
        /// size is the side of the square picture, speed is its downward movement in units per
        /// second, and spin is its rotation in degrees per second.
        /// </summary>
        class Item { public RectTransform rt; public float speed, spin, size; }

        /// <summary>
        /// Entry point: the owning object survives scene loads, so the falling-picture state, the
        /// music and the mute list persist across menus.
        /// </summary>
        public static void Create(ConfigFile cfg, string imagePath)
        {
            var go = new GameObject("PatronRain");
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy view and out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<FallingBackground>().Setup(cfg, imagePath);
        }

        void Setup(ConfigFile cfg, string imagePath)
        {
            log = BepInEx.Logging.Logger.CreateLogSource("PatronRain");
            sceneKeywords = cfg.Bind("Rain", "SceneKeywords", "menu",
                "Через запятую: фон включается в сценах, в имени которых есть одно из слов (menu = Main Menu и Lobby Menu).");
            forceAlways = cfg.Bind("Rain", "ForceAlways", false,
                "Для отладки: показывать фон везде.");
            mode = cfg.Bind("Rain", "Mode", "Camera",
                "Camera = рисовать внутри игровой камеры (скрывает фургон); Overlay = поверх экрана.");
            overlayOrder = cfg.Bind("Rain", "OverlayOrder", -500, "Для Mode=Overlay: порядок слоя.");
            var count = cfg.Bind("Rain", "Count", 30, "Сколько картинок одновременно.");
            minSize = cfg.Bind("Rain", "MinSize", 90f, "Мин. размер картинки (px при 1080p).");
            maxSize = cfg.Bind("Rain", "MaxSize", 220f, "Макс. размер картинки.");
            minSpeed = cfg.Bind("Rain", "MinSpeed", 120f, "Мин. скорость падения (px/сек).");
            maxSpeed = cfg.Bind("Rain", "MaxSpeed", 380f, "Макс. скорость падения.");

            // The 2x2 size is a placeholder: LoadImage replaces it with the file's dimensions, and
            // every picture shares this one texture.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.LoadImage(File.ReadAllBytes(imagePath));
            tex.filterMode = FilterMode.Bilinear;

            root = new GameObject("PatronRainCanvas");
            root.transform.SetParent(transform, false);
            canvas = root.AddComponent<Canvas>();
            // Starts as an overlay using OverlayOrder; AttachCamera may later switch the canvas to
            // ScreenSpaceCamera.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = overlayOrder.Value;
            var scaler = root.AddComponent<CanvasScaler>();
            // With a 1920x1080 reference and a match of 0.5, the configured pixel sizes stay
            // proportional on other resolutions, blending width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            canvasRt = root.GetComponent<RectTransform>();

            // чёрная подложка на весь экран — полноценная заставка
            var darkGo = new GameObject("Dark");
            darkGo.transform.SetParent(root.transform, false);
            var dark = darkGo.AddComponent<Image>();
            // The backdrop is added as the first child, so the later picture siblings draw on top
            // of it.
            dark.color = new Color(0.03f, 0.03f, 0.04f, 1f);
            // Turning raycasts off keeps the full-screen backdrop from swallowing clicks meant for
            // the game's UI.
            dark.raycastTarget = false;
            var dr = dark.rectTransform;
            dr.anchorMin = Vector2.zero; dr.anchorMax = Vector2.one;
            dr.offsetMin = dr.offsetMax = Vector2.zero;

            for (int i = 0; i < count.Value; i++)
            {
                var go = new GameObject("Pic");
                go.transform.SetParent(root.transform, false);
                var raw = go.AddComponent<RawImage>();
                raw.texture = tex;
                raw.raycastTarget = false;
                var it = new Item { rt = raw.rectTransform };
                // With both anchors at the bottom-left corner, anchoredPosition is measured from
                // that corner with y growing upward, which the falling logic in Update and Respawn
                // relies on.
                it.rt.anchorMin = it.rt.anchorMax = Vector2.zero;
                it.rt.pivot = new Vector2(0.5f, 0.5f);
                // On the first placement, pictures are scattered over the whole height so the
                // screen is not empty at the start.
                Respawn(it, true);
                items.Add(it);
            }

            // Music settings are bound even when music is disabled; in that case no AudioSource is
            // created and UpdateMusic returns at once.
            musicEnabled = cfg.Bind("Music", "Enabled", true, "Своя музыка в меню и лобби (файлы mp3/ogg/wav из папки music рядом с dll).");
            musicVolume = cfg.Bind("Music", "Volume", 0.5f, "Громкость музыки (0..1).");
            musicShuffle = cfg.Bind("Music", "Shuffle", true, "Случайный порядок треков.");
            muteGame = cfg.Bind("Music", "MuteGameMusic", true, "Заглушать штатную музыку игры, пока играет своя.");
            muteKeywords = cfg.Bind("Music", "MuteKeywords", "music", "Через запятую: заглушаются AudioSource, у которых в имени объекта, клипа или группы микшера есть эти слова.");
            if (musicEnabled.Value)
            {
                // The source lives on the persistent object, so playback continues across scene
                // loads.
                audioSrc = gameObject.AddComponent<AudioSource>();
                audioSrc.playOnAwake = false;
                // With looping off, a finished track leaves isPlaying false, and UpdateMusic then
                // advances to the next track.
                audioSrc.loop = false;
                audioSrc.spatialBlend = 0f; // 2D, без затухания
                // Keeps the music audible even if the game pauses the AudioListener.
                audioSrc.ignoreListenerPause = true;
                // Starts silent; UpdateMusic fades the volume toward its target each frame.
                audioSrc.volume = 0f;
                // The music folder sits next to the image file passed in.
                var dir = Path.Combine(Path.GetDirectoryName(imagePath), "music");
                StartCoroutine(LoadMusic(dir));
            }
            // Hidden until the first Update check, which matches visible starting as false, so a
            // matching scene switches it on.
            root.SetActive(false);
            log.LogInfo("Готово. Картинок: " + items.Count);
        }

        // anywhere = на старте рассыпать по всему экрану, иначе — выше края
        void Respawn(Item it, bool anywhere)
        {
            // A rect width or height of 1 or less means the layout is not ready yet, so the
            // 1920x1080 reference size is used instead.
            float w = (canvasRt != null && canvasRt.rect.width > 1f) ? canvasRt.rect.width : 1920f;
            float h = (canvasRt != null && canvasRt.rect.height > 1f) ? canvasRt.rect.height : 1080f;
            it.size = UnityEngine.Random.Range(minSize.Value, maxSize.Value);
            it.speed = UnityEngine.Random.Range(minSpeed.Value, maxSpeed.Value);
            // Each respawn also picks a new spin direction and rate, within ±60 degrees per
            // second.
            it.spin = UnityEngine.Random.Range(-60f, 60f);
            it.rt.sizeDelta = new Vector2(it.size, it.size);
            // Off-screen case example: with h=1080 and size=200, y lands between 1180 and 1480,
            // because the centred pivot needs 100 units to clear the top edge, plus up to 300
            // units of stagger.
            float y = anywhere
                ? UnityEngine.Random.Range(0, h)
                : h + it.size * 0.5f + UnityEngine.Random.Range(0f, 300f);
            it.rt.anchoredPosition = new Vector2(UnityEngine.Random.Range(0f, w), y);
            it.rt.localRotation = Quaternion.Euler(0, 0, UnityEngine.Random.Range(0, 360f));
        }

        // ---------------- музыка в меню и лобби + заглушение игровой ----------------
        ConfigEntry<bool> musicEnabled, musicShuffle, muteGame;
        ConfigEntry<float> musicVolume;
        ConfigEntry<string> muteKeywords;
        /// <summary>
        /// Filled asynchronously by LoadMusic; while it is empty, nothing plays and nothing is
        /// muted.
        /// </summary>
        readonly List<AudioClip> clips = new List<AudioClip>();
        /// <summary>
        /// Records exactly which game sources this component muted, so only those are unmuted
        /// later.
        /// </summary>
        readonly HashSet<AudioSource> muted = new HashSet<AudioSource>();
        AudioSource audioSrc;
        /// <summary>
        /// Starting at -1 makes the first sequential pick index 0.
        /// </summary>
        int clipIndex = -1;
        float curVol;
        /// <summary>
        /// Unscaled time after which the next mute scan may run; it limits scans to once per
        /// second.
        /// </summary>
        float nextMuteScan;
        /// <summary>
        /// Set only when this code paused the track, so that showing the background again resumes
        /// that track instead of starting a new one.
        /// </summary>
        bool paused;

        IEnumerator LoadMusic(string dir)
        {
            // Creates the folder if it is absent, so that GetFiles does not fail on the first run.
            Directory.CreateDirectory(dir);
            var files = Directory.GetFiles(dir);
            // Sorting fixes the playback order used when shuffle is off.
            Array.Sort(files);
            foreach (var f in files)
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                AudioType t;
                if (ext == ".mp3") t = AudioType.MPEG;
                else if (ext == ".ogg") t = AudioType.OGGVORBIS;
                else if (ext == ".wav") t = AudioType.WAV;
                else continue;
                // The local path is turned into a file URI for UnityWebRequest, and the using
                // block disposes of the request after each file.
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(f).AbsoluteUri, t))
                {
                    // Files load one at a time, with the coroutine waiting across frames for each
                    // request.
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        log.LogWarning("Не удалось загрузить " + Path.GetFileName(f) + ": " + req.error);
                        // A file that fails to load is skipped, and the remaining files still
                        // load.
                        continue;
                    }
                    var clip = DownloadHandlerAudioClip.GetContent(req);
                    clip.name = Path.GetFileName(f);
                    clips.Add(clip);
                    log.LogInfo("Трек загружен: " + clip.name);
                }
            }
            if (clips.Count == 0) log.LogInfo("В папке music нет треков (mp3/ogg/wav): " + dir);
        }

        void NextTrack()
        {
            if (clips.Count == 0) return;
            // Sequential mode wraps around, so with 3 clips the index runs 0, 1, 2, 0.
            if (musicShuffle.Value && clips.Count > 1)
            {
                int n;
                // Rerolls until the pick differs from the current track; because there are at
                // least 2 clips, the loop ends. Example: with 3 clips and the index at 1, the
                // result is 0 or 2.
                do { n = UnityEngine.Random.Range(0, clips.Count); } while (n == clipIndex);
                clipIndex = n;
            }
            else clipIndex = (clipIndex + 1) % clips.Count;
            audioSrc.clip = clips[clipIndex];
            audioSrc.Play();
            log.LogInfo("Играет: " + clips[clipIndex].name);
        }

        // музыка игры: имя объекта/клипа/группы микшера содержит ключевое слово
        bool IsGameMusic(AudioSource s)
        {
            // Joins the object, clip and mixer-group names as "object|clip|group" in lower case,
            // so a keyword may match any part; for example, a source named "MenuMusic" matches
            // "music".
            var n = (s.name + "|" + (s.clip != null ? s.clip.name : "") + "|" +
                     (s.outputAudioMixerGroup != null ? s.outputAudioMixerGroup.name : "")).ToLowerInvariant();
            foreach (var k in muteKeywords.Value.Split(','))
            {
                var kw = k.Trim().ToLowerInvariant();
                // Empty keywords from stray commas are skipped, because an empty string is
                // contained in every name.
                if (kw.Length > 0 && n.Contains(kw)) return true;
            }
            return false;
        }

        void ScanGameMusic()
        {
            if (Time.unscaledTime < nextMuteScan) return;
            nextMuteScan = Time.unscaledTime + 1f;
            // Muting is given back when the background is hidden or when there are no tracks of
            // its own, so the game is never left silent.
            bool giveBack = !visible || clips.Count == 0;
            if (!giveBack)
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets, so the scene
                // check below drops anything that does not belong to a loaded scene.
                foreach (var s in Resources.FindObjectsOfTypeAll<AudioSource>())
                {
                    if (s == null || s == audioSrc) continue;
                    if (!s.gameObject.scene.IsValid()) continue; // не из сцены
                    if (!IsGameMusic(s)) continue;
                    // HashSet.Add returns true only the first time, so each source is logged once,
                    // while mute is reapplied on every scan in case the game unmutes it.
                    if (muted.Add(s))
                        log.LogInfo("Заглушён AudioSource: '" + s.name + "' clip='" + (s.clip != null ? s.clip.name : "") + "'");
                    s.mute = true;
                }
            }
            else if (muted.Count > 0)
            {
                // Sources destroyed since muting compare equal to null and are skipped; the set is
                // then emptied.
                foreach (var s in muted) if (s != null) s.mute = false;
                muted.Clear();
            }
        }

        void UpdateMusic()
        {
            if (audioSrc == null) return;
            bool wantPlay = visible && clips.Count > 0;
            // The volume moves 1.5 units per second; for example, a target of 0.5 is reached in
            // about a third of a second, and fading out takes just as long.
            curVol = Mathf.MoveTowards(curVol, wantPlay ? musicVolume.Value : 0f, Time.unscaledDeltaTime * 1.5f);
            audioSrc.volume = curVol;
            if (wantPlay)
            {
                if (paused) { audioSrc.UnPause(); paused = false; }
                else if (!audioSrc.isPlaying) NextTrack();
            }
            else if (audioSrc.isPlaying && curVol <= 0.001f)
            {
                // The source pauses only after the fade reaches silence, so hiding the background
                // fades out first and then keeps the track's position.
                audioSrc.Pause();
                paused = true;
            }
            // The scan runs even when music should not play, so that muted game sources are handed
            // back.
            if (muteGame.Value) ScanGameMusic();
        }

        // ---------------- где показывать ----------------
        ConfigEntry<string> mode;
        /// <summary>
        /// Read only in Setup; Camera mode later overrides the sorting order.
        /// </summary>
        ConfigEntry<int> overlayOrder;
        ConfigEntry<bool> forceAlways;
        Canvas canvas;
        /// <summary>
        /// The camera the canvas is currently bound to, used to detect when the main camera
        /// changes.
        /// </summary>
        Camera cam;

        // Камера в режиме Camera: рисуем на ней, чтобы поверх был игровой UI
        void AttachCamera()
        {
            // In Overlay mode the canvas stays screen-space overlay and no camera is used.
            if (mode.Value != "Camera") return;
            var c = Camera.main;
            // If there is no usable main camera, the active camera with the greatest depth is
            // chosen.
            if (c == null || !c.isActiveAndEnabled)
            {
                c = null;
                foreach (var cc in Camera.allCameras)
                    if (cc.isActiveAndEnabled && (c == null || cc.depth > c.depth)) c = cc;
            }
            if (c == null) return;
            // The canvas is rebound only when the camera changes or the canvas is not yet in
            // camera mode, which avoids resetting it and logging on every check.
            if (c != cam || canvas.renderMode != RenderMode.ScreenSpaceCamera)
            {
                cam = c;
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = c;
                // Placing the plane just beyond the near clip plane puts the backdrop in front of
                // that camera's scene geometry.
                canvas.planeDistance = c.nearClipPlane + 0.05f;
                canvas.sortingOrder = 32000;
                log.LogInfo("Камера для фона: '" + c.name + "' (RT=" + (c.targetTexture != null) + ")");
            }
        }

        // Дамп кандидатов при включении фона: какие камеры/UI-канвасы/звуки есть
        void DumpDiagnostics()
        {
            // Any exception while dumping is swallowed, so diagnostics can never break Update.
            try
            {
                foreach (var c in Camera.allCameras)
                    log.LogInfo("[Cam] " + c.name + " depth=" + c.depth + " rt=" + (c.targetTexture != null) + " mask=" + c.cullingMask);
                foreach (var cv in Resources.FindObjectsOfTypeAll<Canvas>())
                    if (cv.gameObject.scene.IsValid() && cv.isRootCanvas)
                        log.LogInfo("[Canvas] " + cv.name + " mode=" + cv.renderMode + " order=" + cv.sortingOrder + " active=" + cv.gameObject.activeInHierarchy);
                foreach (var a in Resources.FindObjectsOfTypeAll<AudioSource>())
                    if (a.gameObject.scene.IsValid() && a.isPlaying)
                        log.LogInfo("[Audio] " + a.name + " clip=" + (a.clip != null ? a.clip.name : "") + " group=" + (a.outputAudioMixerGroup != null ? a.outputAudioMixerGroup.name : "") + " loop=" + a.loop);
            }
            catch { }
        }

        /// <summary>
        /// Mirrors whether root is active; UpdateMusic and ScanGameMusic read it to decide whether
        /// to play or mute.
        /// </summary>
        bool visible;
        float nextCheck;
        /// <summary>
        /// Holds the last context string, so the context is logged only when it changes.
        /// </summary>
        string lastContext = "";

        // Имя открытого уровня (RunManager.levelCurrent.name)
        string GetLevelName()
        {
            // Searches the loaded assemblies for a type named RunManager and caches it once found;
            // until it is found, every call searches again and returns an empty string.
            try
            {
                if (runManagerType == null)
                {
                    foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        Type[] types;
                        try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                        foreach (var t in types)
                            if (t != null && t.Name == "RunManager") { runManagerType = t; break; }
                        if (runManagerType != null) break;
                    }
                    if (runManagerType == null) return "";
                }
                object inst = null;
                // Looks for a field named instance first, then falls back to a property with that
                // name.
                var fi = runManagerType.GetField("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (fi != null) inst = fi.GetValue(null);
                else
                {
                    var pi = runManagerType.GetProperty("instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (pi != null) inst = pi.GetValue(null, null);
                }
                if (inst == null) return "";
                var lf = runManagerType.GetField("levelCurrent", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Only a UnityEngine.Object yields a name; anything else gives an empty string, as
                // does any reflection exception caught below.
                var level = lf != null ? lf.GetValue(inst) as UnityEngine.Object : null;
                return level != null ? level.name : "";
            }
            catch { return ""; }
        }

        bool ShouldShow()
        {
            // ForceAlways skips the reflection lookup and the context logging entirely.
            if (forceAlways.Value) return true;
            // Example: scene "SampleScene" with level "Level - Main Menu" gives "samplescene |
            // level - main menu", which contains the default keyword "menu", so the background
            // shows.
            var name = SceneManager.GetActiveScene().name + " | " + GetLevelName();
            if (name != lastContext)
            {
                lastContext = name;
                log.LogInfo("Контекст: '" + name + "'");
            }
            var n = name.ToLowerInvariant();
            foreach (var k in sceneKeywords.Value.Split(','))
            {
                var kw = k.Trim().ToLowerInvariant();
                if (kw.Length > 0 && n.Contains(kw)) return true;
            }
            return false;
        }

        Type runManagerType;

        void Update()
        {
            if (Time.unscaledTime >= nextCheck)
            {
                // Limits the scene check to four times per second of real time.
                nextCheck = Time.unscaledTime + 0.25f;
                bool want = ShouldShow();
                // Diagnostics are dumped only on the transition to visible, not on every check.
                if (want != visible) { visible = want; root.SetActive(want); log.LogInfo("Фон " + (want ? "включён" : "выключен")); if (want) DumpDiagnostics(); }
                // Repeated while visible, so that a camera replaced after a scene load is picked
                // up.
                if (want) AttachCamera();
            }
            // Runs every frame even while hidden, so the fade-out, pause and unmuting can finish.
            UpdateMusic();
            if (!visible) return;
            // Unscaled time keeps the pictures moving when timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            foreach (var it in items)
            {
                var p = it.rt.anchoredPosition;
                p.y -= it.speed * dt;
                it.rt.anchoredPosition = p;
                it.rt.Rotate(0, 0, it.spin * dt);
                // A picture respawns once its centre falls below -size, which puts it at least
                // half its size under the bottom edge; for example, size 200 respawns once y drops
                // below -200.
                if (p.y < -it.size) Respawn(it, false);
            }
        }
    }
}
