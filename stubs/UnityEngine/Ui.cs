// Stand-in for Unity's maths types, rect transforms in screen pixels (no camera), UI graphics,
// textures, audio, video and TextMeshPro. Only what the callers use.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public static Vector2 operator /(Vector2 a, float f) => new Vector2(a.x / f, a.y / f);
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => a + (b - a) * Mathf.Clamp(t, 0f, 1f);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:0.0}, {y:0.0})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 localEulerAngles;

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored, so local values never change on reparenting. Unity
        /// adjusts them to keep the world position when it is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            parent?.children.Remove(this);
            parent?.children.Add(this);
        }

        internal Vector2 lossyScale => parent == null
            ? new Vector2(localScale.x, localScale.y)
            : new Vector2(localScale.x * parent.lossyScale.x, localScale.y * parent.lossyScale.y);

        // Screen pixels: a root sits at the centre of a 1920x1080 screen, and a child at its
        // parent's position plus its anchored position times the parent's scale.
        public Vector3 position
        {
            get
            {
                Vector2 a = ((RectTransform)this).anchoredPosition;
                if (parent == null) return new Vector2(960f, 540f) + a;
                Vector2 s = parent.lossyScale, p = parent.position;
                return new Vector2(p.x + a.x * s.x, p.y + a.y * s.y);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta, offsetMin, offsetMax;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera cam, out Vector2 local)
        {
            Vector2 s = rect.lossyScale, p = rect.position;
            local = new Vector2((screen.x - p.x) / s.x, (screen.y - p.y) / s.y);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 world) => world;

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screen, Camera cam)
        {
            Vector2 s = rect.lossyScale, p = rect.position;
            // sizeDelta is taken as the full size, which in Unity holds only when anchorMin equals
            // anchorMax.
            float w = rect.sizeDelta.x * s.x, h = rect.sizeDelta.y * s.y;
            float x0 = p.x - rect.pivot.x * w, y0 = p.y - rect.pivot.y * h;
            return screen.x >= x0 && screen.x <= x0 + w && screen.y >= y0 && screen.y <= y0 + h;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Every argument is ignored and an empty sprite comes back, whereas Unity builds the
        /// sprite from the texture region.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's header; false on bytes that are not a PNG.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            // Only the size is read, from the IHDR header, and no pixels are decoded. Unity
            // decodes the image and also accepts JPEG, which gives false here.
            tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public class AudioClip : Object
    {
        float[] samples;
        int frames, channels, frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, frames = lengthSamples, channels = channels, frequency = frequency, samples = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, samples, offsetSamples * channels, Math.Min(data.Length, samples.Length - offsetSamples * channels));
            return true;
        }

        public float length => (float)frames / frequency;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true, loop, ignoreListenerPause, bypassReverbZones, mute;
        public float spatialBlend, volume = 1f, time;
        public int priority = 128;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true for good, since nothing here plays the clip. In Unity it turns
        /// false when a clip that doesn't loop ends.
        /// </summary>
        public void Play() => isPlaying = true;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : MonoBehaviour { }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { APIOnly = 4 }
    public enum VideoAudioOutputMode { None, Direct = 2 }

    // Decodes nothing: a url that is a file prepares on the next frame, any other fails then.
    public class VideoPlayer : Behaviour
    {
        public bool playOnAwake = true, isLooping, skipOnDrop;
        public VideoSource source;
        public string url;
        public VideoRenderMode renderMode;
        public VideoAudioOutputMode audioOutputMode;
        public int controlledAudioTrackCount;
        /// <summary>
        /// loopPointReached is never raised here, whereas Unity raises it when playback reaches the
        /// end.
        /// </summary>
        public event Action<VideoPlayer> prepareCompleted, loopPointReached;
        public event Action<VideoPlayer, string> errorReceived;
        /// <summary>
        /// Always 0 here, whereas Unity reports the video's length once it is prepared.
        /// </summary>
        public double length => 0;
        public Texture texture { get; private set; }
        bool preparing;

        public void EnableAudioTrack(int track, bool enabled) { }
        public void SetDirectAudioVolume(int track, float volume) { }
        public void Prepare() => preparing = true;
        public void Play() => texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);

        void Update()
        {
            if (!preparing) return;
            preparing = false;
            if (File.Exists(url)) prepareCompleted?.Invoke(this);
            else errorReceived?.Invoke(this, "Can't read " + url);
        }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public bool enableAutoSizing;
        public float fontSizeMax, fontSizeMin;
    }
}
