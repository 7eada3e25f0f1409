/*
 * Replaces matching images in loaded scenes with PNG files placed beside the plugin's DLL, and
 * starts the falling background. Awake builds one Rule for each image file that exists, each with
 * comma-separated keywords, and Scan then calls Replace repeatedly after startup and after every
 * scene load. Replace walks the scene's Images, RawImages, SpriteRenderers and MeshRenderers and
 * asks Match for the first rule whose keyword occurs in the sprite, texture or object name. It
 * then swaps in that rule's sprite or texture. Rules with fit also resize a replaced RawImage to
 * the original's box times a configurable scale.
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
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PatronLogo
{
    // Своя логика на каждый логотип:
    //  - keywords: в какое имя объекта/спрайта/текстуры подставлять картинку
    //  - fit: растягивать картинку под габарит заменяемого объекта (для заставки)
    [BepInPlugin("local.patron.logo", "PATRON Logo", "1.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// One replacement image together with its sprite, texture and matching keywords.
        /// </summary>
        class Rule
        {
            public string name;
            public ConfigEntry<string> keywords;   // для какого имени объекта/спрайта/текстуры
            public Texture2D tex;
            public Sprite sprite;
            public bool fit;                       // подгонять ли габарит под заменяемый объект
            public ConfigEntry<float> scale;       // множитель для fit-правил
        }

        /// <summary>
        /// Match returns the first matching rule in list order, so the Main rule is tried before
        /// the Semiworks rule.
        /// </summary>
        readonly List<Rule> rules = new List<Rule>();
        ConfigEntry<bool> logCandidates;        // записывать найденные имена — для подбора ключевых слов
        /// <summary>
        /// Keys already logged, so each candidate line is written only once.
        /// </summary>
        readonly HashSet<string> logged = new HashSet<string>();

        void Awake()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            logCandidates = Config.Bind("General", "LogCandidates", true,
                "Писать в LogOutput.log имена найденных картинок (один раз каждое), чтобы подобрать ключевые слова.");

            // With fit false, the Main rule only swaps the sprite or texture and leaves sizes
            // alone.
            AddRule("Main", "NameKeywords", "logo,repo", Path.Combine(dir, "patron_logo.png"), false,
                "Главный логотип R.E.P.O. в меню: если в имени спрайта/текстуры/объекта есть одно из слов (через запятую), картинка заменяется.");
            AddRule("Semiworks", "SemiworkKeywords", "semiwork", Path.Combine(dir, "semiworks_logo.png"), true,
                "Логотип Semiwork при запуске игры (в игре объект называется Semiwork): слова для поиска, через запятую.");
            FallingBackground.Create(Config, Path.Combine(dir, "falling.png"));

            // Each scene load starts another Scan, which runs alongside any earlier scans that are
            // still going.
            SceneManager.sceneLoaded += (s, m) => { logged.Remove("__scene"); StartCoroutine(Scan()); };
            StartCoroutine(Scan());
        }

        void AddRule(string name, string cfgKey, string defKeywords, string file, bool fit, string desc)
        {
            // When the file is missing, no rule is created and its config entry is not bound.
            if (!File.Exists(file)) { Logger.LogWarning("Нет файла " + file); return; }
            var r = new Rule { name = name, fit = fit, keywords = Config.Bind("General", cfgKey, defKeywords, desc) };
            r.tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            r.tex.LoadImage(File.ReadAllBytes(file));
            r.tex.filterMode = FilterMode.Bilinear; // гладкое масштабирование, иначе «лесенка»
            // The "patron_" prefix lets Match skip names that are already replacements.
            r.tex.name = "patron_" + name;
            // The sprite covers the whole texture, uses a centred pivot and uses 100 pixels per
            // unit.
            r.sprite = Sprite.Create(r.tex, new Rect(0, 0, r.tex.width, r.tex.height), new Vector2(0.5f, 0.5f), 100f);
            r.sprite.name = "patron_" + name;
            if (fit)
                r.scale = Config.Bind("General", cfgKey.Replace("Keywords", "Scale"), 2f,
                    "Во сколько раз увеличить логотип на заставке (1 = размер оригинала).");
            rules.Add(r);
        }

        IEnumerator Scan()
        {
            // сначала часто (поймать ранний экран), потом реже
            for (int i = 0; i < 100; i++)
            {
                // The first 50 passes wait 0.1 s each (5 s in total) and the next 50 wait 0.5 s
                // each (25 s), so one scan lasts about 30 s.
                yield return new WaitForSecondsRealtime(i < 50 ? 0.1f : 0.5f);
                Replace();
            }
        }

        Rule Match(params string[] names)
        {
            foreach (var n in names)
            {
                // Empty names and the plugin's own "patron_" names are skipped.
                if (string.IsNullOrEmpty(n) || n.StartsWith("patron_")) continue;
                var lower = n.ToLowerInvariant();
                foreach (var r in rules)
                    foreach (var k in r.keywords.Value.Split(','))
                    {
                        var kw = k.Trim().ToLowerInvariant();
                        // Returns on the first hit, trying the names in the order given and then
                        // the rules in list order.
                        if (kw.Length > 0 && lower.Contains(kw)) return r;
                    }
            }
            return null;
        }

        void Log(string kind, string objName, string resName)
        {
            if (!logCandidates.Value) return;
            var key = kind + "|" + objName + "|" + resName;
            if (logged.Add(key)) Logger.LogInfo("[" + kind + "] obj='" + objName + "' res='" + resName + "'");
        }

        void Replace()
        {
            // ----- экземпляры в сцене -----
            foreach (var img in Resources.FindObjectsOfTypeAll<Image>())
            {
                // Prefabs and assets that do not belong to a loaded scene are ignored.
                if (!img.gameObject.scene.IsValid()) continue;
                string sn = img.sprite ? img.sprite.name : "";
                Log("Image", img.name, sn);
                // The sprite name is tried before the object name.
                var r = Match(sn, img.name);
                // Skips objects that already show this rule's sprite, so repeated passes do not
                // reassign it or log it again.
                if (r != null && img.sprite != r.sprite)
                {
                    img.sprite = r.sprite;
                    // Keeps the replacement's proportions instead of stretching it to the
                    // original's box.
                    img.preserveAspect = true;
                    Logger.LogInfo("Заменён Image '" + img.name + "' (" + r.name + ")");
                }
            }
            foreach (var raw in Resources.FindObjectsOfTypeAll<RawImage>())
            {
                if (!raw.gameObject.scene.IsValid()) continue;
                string tn = raw.texture ? raw.texture.name : "";
                Log("RawImage", raw.name, tn);
                var r = Match(tn, raw.name);
                if (r != null && raw.texture != r.tex)
                {
                    raw.texture = r.tex;
                    if (r.fit)
                    {
                        var rt = raw.rectTransform;
                        // The scale is clamped to at least 0.1. The resize happens only when the
                        // texture is first swapped, because the check above prevents a repeat.
                        float mult = r.scale != null ? Mathf.Max(0.1f, r.scale.Value) : 1f;
                        if (rt.anchorMin == rt.anchorMax) // anchored
                        {
                            Rect rect = rt.rect;
                            // Example: a rect of 800x400 and a texture of 1000x250 give factor =
                            // min(0.8, 1.6) = 0.8, so the image becomes 800x200, or 1600x400 after
                            // a scale of 2.
                            float factor = Mathf.Min(rect.width / r.tex.width, rect.height / r.tex.height);
                            if (factor > 0) rt.sizeDelta = new Vector2(r.tex.width * factor, r.tex.height * factor) * mult;
                        }
                        else rt.localScale = rt.localScale * mult; // растянутый — просто увеличиваем
                    }
                    Logger.LogInfo("Заменён RawImage '" + raw.name + "' (" + r.name + ")");
                }
            }
            foreach (var sr in Resources.FindObjectsOfTypeAll<SpriteRenderer>())
            {
                if (!sr.gameObject.scene.IsValid()) continue;
                string sn = sr.sprite ? sr.sprite.name : "";
                Log("SpriteRenderer", sr.name, sn);
                var r = Match(sn, sr.name);
                if (r != null && sr.sprite != r.sprite)
                {
                    sr.sprite = r.sprite;
                    Logger.LogInfo("Заменён SpriteRenderer '" + sr.name + "' (" + r.name + ")");
                }
            }
            foreach (var mr in Resources.FindObjectsOfTypeAll<MeshRenderer>())
            {
                if (!mr.gameObject.scene.IsValid()) continue;
                var mat = mr.sharedMaterial;
                string tn = (mat != null && mat.mainTexture != null) ? mat.mainTexture.name : "";
                // Renderers with no textured material are dropped before any logging.
                if (tn.Length == 0) continue;
                Log("Mesh", mr.name, tn);
                // Only the texture name is matched here, never the renderer's object name.
                var r = Match(tn);
                if (r != null && mat.mainTexture != r.tex)
                {
                    // Accessing .material gives the renderer its own material copy, so other
                    // renderers that share the original material are untouched. Afterwards
                    // sharedMaterial returns that copy, and the check above sees the texture as
                    // already replaced.
                    mr.material.mainTexture = r.tex; // только этот рендерер
                    Logger.LogInfo("Заменена текстура на '" + mr.name + "' (" + r.name + ")");
                }
            }
        }
    }
}
