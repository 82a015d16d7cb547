// Stand-in for Unity's rendering and UI types: Canvas, CanvasGroup, Camera, Shader, Material,
// textures, Sprite, ImageConversion and UnityEngine.UI's Image, RawImage and Mask. They hold
// their settings; nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum RenderMode { WorldSpace = 2 }
    public enum CameraClearFlags { SolidColor = 2 }
    public enum StereoTargetEyeMask { None = 0 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Clamp = 1 }
    [System.Flags] public enum HideFlags { DontUnloadUnusedAsset = 32 }

    public class Canvas : Behaviour
    {
        internal override bool needsRect => true;
        public RenderMode renderMode { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// In Unity, Camera.main is read-only and finds the enabled camera tagged MainCamera. This
        /// stub has a plain settable static that holds whatever was assigned.
        /// </summary>
        public static Camera main { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; }
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
    }

    public class Shader : Object
    {
        public static Shader Find(string name)
        {
            // Any name gives a new shader in this stub. Unity's Shader.Find returns null for a
            // shader it cannot find.
            return new Shader { name = name };
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
        }

        // Nothing is drawn here, so a shader property has nothing to change.
        public void SetInt(string name, int value)
        {
        }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        // Nothing is drawn here, so there is no GPU texture to make.
        public bool Create()
        {
            return true;
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { rect = rect };
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the width and height from a PNG's IHDR header; false for bytes that are not a PNG.
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data)
        {
            // Unity's LoadImage also accepts JPG data and fills the texture's pixels. This stub
            // accepts only data that starts with the PNG signature, reads just the two size
            // fields, and keeps no pixels.
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(Il2CppStructArray<byte> data, int at)
        {
            return data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        internal override bool needsRect => true;
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
}
