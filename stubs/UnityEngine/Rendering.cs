// Stand-in for Unity: cameras, lights, meshes, materials, textures, post-processing volumes, the
// URP camera data and sound. There is no renderer and no sound device: these hold their state
// and draw or play nothing. Textures keep real pixels (PNG and JPEG decode through StbImageSharp)
// and Graphics.Blit copies them; AudioSource remembers what it was asked to play.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Engine-side rendering and sound objects that only hold state: cameras derive their pixel
    /// size, aspect and projection on demand unless one was set; textures keep real pixels that
    /// LoadImage, ReadPixels and Graphics.Blit fill; volume profiles collect post-processing
    /// components; and each AudioSource play request is appended to the shared Log, with isPlaying
    /// worked out from the time Play was called and the clip's length.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float depth;
        public int cullingMask = -1;
        public RenderTexture targetTexture;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        float? aspectValue;
        Matrix4x4? projection;
        static readonly List<Camera> all = new List<Camera>();

        public Camera() => all.Add(this);
        internal override void OnDestroyed() => all.Remove(this);

        public static Camera main
        {
            get
            {
                foreach (var c in all)
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect { get => aspectValue ?? (float)pixelWidth / pixelHeight; set => aspectValue = value; }
        public Matrix4x4 projectionMatrix
        {
            get => projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set => projection = value;
        }
        public void ResetProjectionMatrix() => projection = null;

        // Camera space looks down -z, as Unity documents.
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        // The projection with its near plane replaced by clipPlane (in camera space).
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 m = projectionMatrix;
            Vector4 q = m.inverse * new Vector4(Math.Sign(clipPlane.x), Math.Sign(clipPlane.y), 1f, 1f);
            float dot = clipPlane.x * q.x + clipPlane.y * q.y + clipPlane.z * q.z + clipPlane.w * q.w;
            Vector4 c = clipPlane * (2f / dot);
            Vector4 r3 = m.GetRow(3);
            m.SetRow(2, new Vector4(c.x - r3.x, c.y - r3.y, c.z - r3.z, c.w - r3.w));
            return m;
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
        public float shadowNearPlane = 0.2f;
        public float shadowBias = 0.05f;
        public float shadowNormalBias = 0.4f;
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode;
        public static Color ambientLight;
        public static Rendering.SphericalHarmonicsL2 ambientProbe;
        public static float reflectionIntensity = 1f;
        public static bool fog;
        public static Color fogColor;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static float fogStartDistance, fogEndDistance = 300f, fogDensity = 0.01f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        public Shader(string name) { this.name = name; }
        public static void SetGlobalFloat(string n, float v) => globals[n] = v;
        public static void SetGlobalVector(string n, Vector4 v) => globals[n] = v;
        public static void SetGlobalVectorArray(string n, Vector4[] v) => globals[n] = (Vector4[])v.Clone();
        public static float GetGlobalFloat(string n) => globals.TryGetValue(n, out var v) && v is float f ? f : 0f;
        internal static void ClearGlobals() => globals.Clear();
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source.props) props[p.Key] = p.Value;
        }
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c
            : n == "_BaseColor" || n == "_Color" ? Color.white : new Color(0, 0, 0, 0);
        public void SetFloat(string n, float f) => props[n] = f;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        internal Color32[] pixels;
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white != null) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, whatever wrapMode says;
        /// Unity clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        /// <summary>
        /// Only the readable flag changes; Unity also uploads the pixels to the GPU, which this
        /// stub does not have, so reads see SetPixels32 data without Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; return true; }

        // Copies from RenderTexture.active; (x, y) is the lower-left corner of the source rect.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            // With no active render texture this stub copies nothing, whereas Unity reads from the
            // screen in that case.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height)
                        pixels[dy * width + dx] = rt.pixels[sy * rt.width + sx];
                }
        }

        // PNG or JPEG data; the texture takes the image's size. False for data that is no image.
        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            Reinitialize(img.Width, img.Height);
            // Image rows run top to bottom; a texture's first row is its bottom.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int s = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public int depth { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int antiAliasing { get; set; } = 1;
        bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Only a flag is set, so IsCreated reports whether Create was called after the last
        /// Release; Unity allocates the texture on the GPU here.
        /// </summary>
        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created;
        /// <summary>
        /// Each call builds a fresh texture, unlike Unity, which hands out pooled textures;
        /// ReleaseTemporary destroys it rather than returning it to a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) =>
            new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
    }

    public static class Graphics
    {
        // Copies the source's pixels into dest, scaled to its size; the material's shader is not run.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (source?.pixels == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public class Mesh : Object
    {
        readonly List<Vector3> verts = new List<Vector3>(), norms = new List<Vector3>();
        readonly List<Vector2> uv0 = new List<Vector2>();
        readonly List<int> tris = new List<int>();
        public Rendering.IndexFormat indexFormat { get; set; }
        public void SetVertices(List<Vector3> v) { verts.Clear(); verts.AddRange(v); }
        public void SetNormals(List<Vector3> n) { norms.Clear(); norms.AddRange(n); }
        /// <summary>
        /// Channels other than 0 are ignored and their UVs dropped, while Unity stores every UV
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) { if (channel == 0) { uv0.Clear(); uv0.AddRange(u); } }
        /// <summary>
        /// The submesh index is ignored and each call replaces the one triangle list, unlike Unity,
        /// which keeps separate index lists per submesh.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) { tris.Clear(); tris.AddRange(t); }
        public void Clear() { verts.Clear(); norms.Clear(); uv0.Clear(); tris.Clear(); }
        /// <summary>
        /// Both are empty here: no bounds or tangents are ever computed, while Unity derives them
        /// from the vertices, normals and UVs.
        /// </summary>
        public void RecalculateBounds() { }
        public void RecalculateTangents() { }
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Count];
            for (int i = 0; i + 2 < tris.Count; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            norms.Clear();
            norms.AddRange(n.Select(v => v.normalized));
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Behaviour
    {
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public class MeshRenderer : Renderer { }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public class Font : Object { }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }

        // 16-bit PCM RIFF/WAVE, as the music placeholders are.
        internal static AudioClip FromWav(byte[] b)
        {
            if (b.Length < 44 || b[0] != 'R' || b[8] != 'W') return null;
            int channels = BitConverter.ToInt16(b, 22), rate = BitConverter.ToInt32(b, 24), bits = BitConverter.ToInt16(b, 34);
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                int size = BitConverter.ToInt32(b, pos + 4);
                if (b[pos] == 'd' && b[pos + 1] == 'a' && b[pos + 2] == 't' && b[pos + 3] == 'a')
                {
                    if (bits != 16 || channels < 1) return null;
                    size = Math.Min(size, b.Length - pos - 8);
                    int frames = size / 2 / channels;
                    var clip = Create("", frames, channels, rate, false);
                    var d = new float[frames * channels];
                    for (int i = 0; i < d.Length; i++) d[i] = BitConverter.ToInt16(b, pos + 8 + i * 2) / 32768f;
                    clip.SetData(d, 0);
                    return clip;
                }
                pos += 8 + size + (size & 1);
            }
            return null;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>One request to play: the clip, its level (the one-shot's scale, 1 for Play), and the source's volume then.</summary>
        public readonly struct Played
        {
            public readonly string Clip;
            public readonly float Level, Volume;
            public readonly bool Music;
            public Played(string clip, float level, float volume, bool music) { Clip = clip; Level = level; Volume = volume; Music = music; }
        }

        /// <summary>Everything asked of every source since the last ClearLog.</summary>
        public static readonly List<Played> Log = new List<Played>();
        internal static void ClearLog() => Log.Clear();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        bool playing;
        double startedAt;

        public bool isPlaying => playing && clip != null && (loop || Time.unscaledTimeDouble - startedAt < clip.length);

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            startedAt = Time.unscaledTimeDouble;
            Log.Add(new Played(clip.name, 1f, volume, true));
        }

        public void Stop() => playing = false;

        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c == null) return;
            Log.Add(new Played(c.name, volumeScale, volume, false));
        }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }

    public struct SphericalHarmonicsL2
    {
        public Color ambient;
        public void AddAmbientLight(Color color) => ambient += color;
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value = default) { this.value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            // The overrides argument is ignored, so every parameter keeps overrideState false;
            // Unity's Add sets all parameters of the new component to overridden when it is true.
            var c = new T();
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public VolumeProfile sharedProfile;
    }

    public static class RenderPipeline
    {
        // No pipeline renders here, so no request is supported.
        public static bool SupportsRenderRequest<T>(Camera camera, T request) => false;
        public static void SubmitRenderRequest<T>(Camera camera, T request) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum AntialiasingQuality { Low, Medium, High }
    public enum TonemappingMode { None, Neutral, ACES }
    public enum FilmGrainLookup { Thin1, Thin2, Medium1, Medium2, Medium3, Medium4, Medium5, Medium6, Large01, Large02, Custom }
    public enum MotionBlurMode { CameraOnly, CameraAndObjects }
    public enum MotionBlurQuality { Low, Medium, High }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public AntialiasingMode antialiasing;
        public AntialiasingQuality antialiasingQuality = AntialiasingQuality.High;
        public bool renderShadows = true;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public class UniversalRenderPipeline
    {
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(), threshold = new VolumeParameter<float>(0.9f), scatter = new VolumeParameter<float>(0.7f);
        public VolumeParameter<Color> tint = new VolumeParameter<Color>(Color.white);
        public VolumeParameter<bool> highQualityFiltering = new VolumeParameter<bool>();
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(), contrast = new VolumeParameter<float>(), saturation = new VolumeParameter<float>();
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new VolumeParameter<float>();
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>(), smoothness = new VolumeParameter<float>(0.2f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new VolumeParameter<FilmGrainLookup>();
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public VolumeParameter<MotionBlurMode> mode = new VolumeParameter<MotionBlurMode>();
        public VolumeParameter<MotionBlurQuality> quality = new VolumeParameter<MotionBlurQuality>();
        public VolumeParameter<float> intensity = new VolumeParameter<float>();
    }

    public sealed class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new VolumeParameter<DepthOfFieldMode>();
        public VolumeParameter<float> gaussianStart = new VolumeParameter<float>(), gaussianEnd = new VolumeParameter<float>(), gaussianMaxRadius = new VolumeParameter<float>();
        public VolumeParameter<bool> highQualitySampling = new VolumeParameter<bool>();
    }
}
