// Stand-in for the Unity engine (UnityEngine): textures with real pixels and PNG (via the BigGustave
// package), render textures, a camera that "renders" a picture derived from its own state, sprites,
// audio clips and sources kept as data, shaders and materials as data.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Pixels live in one flat Color array per texture, with row y at offset y*W and row 0 at the
    /// bottom. Texture2D, RenderTexture, Graphics.Blit and ImageConversion all read and write that
    /// array directly. Camera.Render fills its target texture, and ReadPixels copies from
    /// RenderTexture.active. AudioSource playback time moves forward only when Advance is called.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal int W, H;
        internal Color[] Px;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public virtual int width { get => W; set { W = value; } }
        public virtual int height { get => H; set { H = value; } }

        internal void Alloc(int w, int h) { W = Math.Max(1, w); H = Math.Max(1, h); Px = new Color[W * H]; }

        /// <summary>Copies a region of another texture into this one, scaled (nearest pixel).</summary>
        internal void BlitFrom(Texture src, Vector2 scale, Vector2 offset)
        {
            if (src?.Px == null) return;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Sampling is always nearest-pixel and ignores filterMode, unlike Unity's
                    // Blit, which samples the source with its filter setting.
                    float u = offset.x + (x + 0.5f) / W * scale.x, v = offset.y + (y + 0.5f) / H * scale.y;
                    int sx = Math.Clamp((int)(u * src.W), 0, src.W - 1), sy = Math.Clamp((int)(v * src.H), 0, src.H - 1);
                    Px[y * W + x] = src.Px[sy * src.W + sx];
                }
        }
    }

    public sealed class Texture2D : Texture
    {
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and no mip levels exist, whereas Unity builds a mip chain when it is
        /// true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.format = format; Alloc(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        /// <summary>
        /// Coordinates out of range are always clamped to the edge, whereas Unity clamps or repeats
        /// them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => Px[Math.Clamp(y, 0, H - 1) * W + Math.Clamp(x, 0, W - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < W && y < H) Px[y * W + x] = Keep(c); }
        public Il2CppStructArray<Color> GetPixels() => (Color[])Px.Clone();
        public void SetPixels(Il2CppStructArray<Color> colors) => SetPixels(colors.ToArray());
        public void SetPixels(Color[] colors) { for (int i = 0; i < Px.Length && i < colors.Length; i++) Px[i] = Keep(colors[i]); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Px.Length && i < colors.Length; i++) Px[i] = Keep(colors[i]); }
        /// <summary>
        /// Apply does nothing here, since every reader uses the pixel array directly; in Unity it
        /// uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { Alloc(w, h); return true; }

        /// <summary>Reads pixels from the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture Unity reads from the screen; this stub throws instead.
            if (rt == null) throw new InvalidOperationException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < 0 || sy < 0 || sx >= rt.W || sy >= rt.H) continue;
                    SetPixel(destX + x, destY + y, rt.Px[sy * rt.W + sx]);
                }
        }

        // The texture's format decides what it can hold: RGB24 drops alpha.
        private Color Keep(Color c) => format == TextureFormat.RGB24 ? new Color(c.r, c.g, c.b, 1f) : c;
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTextureFormat format;
        public bool IsCreatedFlag;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.format = format; Alloc(width, height); }
        public bool Create() { IsCreatedFlag = true; return true; }
        public void Release() { IsCreatedFlag = false; }
        /// <summary>
        /// A new texture is made on every call, whereas Unity hands out pooled textures.
        /// ReleaseTemporary then destroys it.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h) => new(w, h, 0);
        public static RenderTexture GetTemporary(int w, int h, int depth) => new(w, h, depth);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format) => new(w, h, depth, format);
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) => new(w, h, depth, format);
        public static void ReleaseTemporary(RenderTexture rt) { if (rt != null) Destroy(rt); }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null destination does nothing here, whereas Unity then blits to the screen.
            if (dest == null) return;
            dest.BlitFrom(source, scale, offset);
        }
    }

    /// <summary>PNG encode and decode of Texture2D pixels, done by BigGustave.</summary>
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            var b = BigGustave.PngBuilder.Create(tex.width, tex.height, alpha);
            // Texture rows run bottom-up; PNG rows top-down.
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.GetPixel(x, tex.height - 1 - y);
                    b.SetPixel(new BigGustave.Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            using var ms = new MemoryStream();
            b.Save(ms);
            return ms.ToArray();
        }

        /// <summary>Decodes PNG bytes into the texture (resizing it); false when they are no PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            BigGustave.Png png;
            try { png = BigGustave.Png.Open(data); }
            catch { return false; }
            tex.Reinitialize(png.Width, png.Height);
            // Only an RGB24 texture changes format here, to RGBA32 when the PNG has alpha. In
            // Unity the format may change for any texture, and JPG data also loads, while here it
            // returns false.
            if (tex.format == TextureFormat.RGB24 && png.HasAlphaChannel) tex.format = TextureFormat.RGBA32;
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                {
                    var p = png.GetPixel(x, y);
                    tex.SetPixel(x, png.Height - 1 - y, new Color32(p.R, p.G, p.B, p.A));
                }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        /// <summary>pivot is given normalised; the sprite keeps it in pixels, as the engine does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture?.name ?? "" };
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public Color backgroundColor = new(0.19f, 0.3f, 0.47f, 1f);
        public RenderTexture targetTexture;
        public float depth;
        public float aspect = 16f / 9f;
        public Camera() { }
        public Camera(IntPtr pointer) : base(pointer) { }

        /// <summary>The enabled camera tagged MainCamera (the first such).</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public void ResetAspect() => aspect = (float)pixelWidth / pixelHeight;

        /// <summary>
        /// Draws into the target texture: a vertical sky gradient from the background colour, with a
        /// horizon whose height follows the camera's pitch and a band whose width follows the field of
        /// view, so the picture changes with position, direction and zoom.
        /// </summary>
        public void Render()
        {
            var rt = targetTexture;
            if (rt == null) return;
            var fwd = transform.forward;
            float pitch = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f));
            float yaw = Mathf.Atan2(fwd.x, fwd.z);
            float fov = Mathf.Max(1f, fieldOfView) * Mathf.Deg2Rad;
            var ground = new Color(0.25f, 0.22f, 0.18f, 1f);
            var cols = new Color[rt.W];   // the ground's stripes follow the column only, the sky the row only
            for (int x = 0; x < rt.W; x++)
            {
                float h = yaw + ((x + 0.5f) / rt.W - 0.5f) * fov * aspect;
                float stripe = 0.5f + 0.5f * Mathf.Sin(h * 12f + transform.position.x * 0.1f);
                cols[x] = Color.Lerp(ground, ground * 0.5f, stripe);
                cols[x].a = 1f;
            }
            for (int y = 0; y < rt.H; y++)
            {
                float ang = pitch + ((y + 0.5f) / rt.H - 0.5f) * fov;
                Color sky = Color.Lerp(backgroundColor, Color.white, Mathf.Clamp01(ang / 1.2f));
                sky.a = 1f;
                if (ang >= 0) Array.Fill(rt.Px, sky, y * rt.W, rt.W);
                else Array.Copy(cols, 0, rt.Px, y * rt.W, rt.W);
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float f = pixelHeight / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);
            if (Mathf.Abs(local.z) < 1e-5f) local.z = 1e-5f;
            return new Vector3(pixelWidth / 2f + local.x / local.z * f, pixelHeight / 2f + local.y / local.z * f, local.z);
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
    }

    public class Collider : Component
    {
    }

    // ------------------------------------------------------------------ audio

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A clip of <paramref name="lengthSamples"/> frames of <paramref name="channels"/> channels.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[(long)lengthSamples * channels] };

        /// <summary>Writes interleaved samples starting at frame offsetSamples.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            long start = (long)offsetSamples * channels;
            for (long i = 0; i < data.Length && start + i < _data.Length; i++) _data[start + i] = data[i];
            return true;
        }
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples) => SetData(data.ToArray(), offsetSamples);
        public bool GetData(float[] data, int offsetSamples)
        {
            long start = (long)offsetSamples * channels;
            for (long i = 0; i < data.Length && start + i < _data.Length; i++) data[i] = _data[start + i];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        internal static readonly HashSet<AudioSource> Playing = new(ReferenceEqualityComparer.Instance);
        private float _time;
        private bool _paused;
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public bool ignoreListenerPause;
        public bool bypassEffects, bypassListenerEffects, bypassReverbZones;
        public float reverbZoneMix = 1f;
        public AudioSource() { }
        public AudioSource(IntPtr pointer) : base(pointer) { }

        public bool isPlaying => Playing.Contains(this) && !_paused;
        public float time { get => _time; set => _time = Math.Max(0f, value); }
        public int timeSamples { get => clip != null ? (int)(_time * clip.frequency) : 0; set => _time = clip != null && clip.frequency > 0 ? (float)value / clip.frequency : 0f; }

        public void Play()
        {
            if (clip == null) return;
            _time = 0f; _paused = false; Playing.Add(this);
            StandIn.Played.Add(clip);
        }
        public void Stop() { Playing.Remove(this); _paused = false; _time = 0f; }
        public void Pause() => _paused = true;
        public void UnPause() { _paused = false; if (clip != null) Playing.Add(this); }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c == null) return;
            StandIn.Played.Add(c);
        }

        internal static void Advance(float dt)
        {
            foreach (var s in new List<AudioSource>(Playing))
            {
                if (s._paused || s.clip == null) continue;
                s._time += dt * s.pitch;
                if (s._time >= s.clip.length)
                {
                    if (s.loop && s.clip.length > 0) s._time %= s.clip.length;
                    else { Playing.Remove(s); s._time = 0f; }
                }
            }
        }
    }
}
