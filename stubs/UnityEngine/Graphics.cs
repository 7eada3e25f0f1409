// Stand-in for the Unity engine (not Unity itself): textures, sprites, renderers, cameras and UI
// as plain state; nothing is drawn.
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
    }

    public class RenderTexture : Texture { }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        // Decodes the image only to learn its size.
        public bool LoadImage(byte[] data)
        {
            var info = ImageInfo.FromStream(new System.IO.MemoryStream(data));
            if (info == null) return false;
            width = info.Value.Width;
            height = info.Value.Height;
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixelsPerUnit are dropped and the name stays empty, whereas a Unity
        /// sprite keeps its rect, pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public class Material : Object
    {
        public Texture mainTexture;
        public Material() { }
        /// <summary>
        /// The copy keeps the source's name, whereas Unity names a renderer's material copy with "
        /// (Instance)" appended.
        /// </summary>
        public Material(Material source) { name = source.name; mainTexture = source.mainTexture; }
    }

    public class Renderer : Component
    {
        Material own;
        public Material sharedMaterial;
        // The first use gives this renderer its own copy of the shared material, as Unity does.
        public Material material => own ?? (own = sharedMaterial = new Material(sharedMaterial));
    }

    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer { public Sprite sprite; }

    public class Camera : Behaviour
    {
        public float depth, nearClipPlane = 0.3f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public static Camera[] allCameras => Resources.FindObjectsOfTypeAll<Camera>().Where(c => c.isActiveAndEnabled).ToArray();
        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;
        public float planeDistance = 100;

        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t; t = t.parent)
                    if (t.GetComponent<Canvas>()) return false;
                return true;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        /// <summary>
        /// Defaults to all zeros, whereas Unity's Graphic starts white.
        /// </summary>
        public Color color;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class RawImage : Graphic { public Texture texture; }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}
