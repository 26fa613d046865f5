/*
 * Builds and switches the camera's whole look from the game settings: post-processing profiles, a
 * directional key light, a flickering torch, a sonar pulse and a low-resolution "old school" mode.
 * Awake creates the shared pieces, and AttachTorch adds the lights that follow the player body.
 * Both then call Apply, which reruns on every GameSettings.Changed and recomputes every light,
 * ambient, fog and render setting from three flags. Each frame, Update keeps the low-res target
 * sized to the screen and animates the sonar. LateUpdate then uploads the nearest retro lights to
 * global shader arrays.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Profile = UnityEngine.Rendering.VolumeProfile;

namespace NewLabyrinth
{
    [RequireComponent(typeof(Camera))]
    public class GraphicsRig : MonoBehaviour
    {
        /// <summary>
        /// The low-res target is always 360 pixels high, and its width follows the screen aspect;
        /// old school mode also caps the frame rate at 12.
        /// </summary>
        public const int OldSchoolHeight = 360;
        public const int OldSchoolFps = 12;

        Camera cam;
        UniversalAdditionalCameraData camData;
        Volume volume;
        Profile normalProfile, horrorProfile;
        Volume sceneModern, sceneHorror;
        Light torch, keyLight, sonarLight;
        RetroLight lamp, sonarRetro;
        /// <summary>
        /// retro is true only in old school mode while the scene is dark (horror or sonar), so
        /// retro lights replace the real ones.
        /// </summary>
        bool retro, sonar;

        /// <summary>
        /// Seconds into the current pulse, kept in [0, SonarInterval).
        /// </summary>
        float sonarTimer;

        const float SonarInterval = 2f, SonarFade = 1f, SonarSweep = 0.35f, SonarRange = 24f, SonarHold = 0.35f;

        const int MaxRetroLights = 64;
        /// <summary>
        /// Static and fixed at MaxRetroLights, so every upload has the same array length. Slots
        /// beyond the current count keep data from earlier frames.
        /// </summary>
        static readonly Vector4[] retroPos = new Vector4[MaxRetroLights];
        static readonly Vector4[] retroColor = new Vector4[MaxRetroLights];
        /// <summary>
        /// Reused every frame, which avoids allocating a new list for sorting.
        /// </summary>
        static readonly List<RetroLight> retroSorted = new List<RetroLight>();

        RenderTexture lowRes;
        Canvas pixelCanvas;
        UnityEngine.UI.RawImage pixelImage;
        Camera presentCam;
        /// <summary>
        /// While set, sonar stays off regardless of the setting; the change takes effect at the
        /// next Apply.
        /// </summary>
        [System.NonSerialized] public bool Attract;
        bool oldSchool, sunShadows;

        public bool SunShadows => sunShadows;

        /// <summary>
        /// Apply runs here before AttachTorch has created the torch and sonar lights, which is why
        /// Apply null-checks them.
        /// </summary>
        void Awake()
        {
            cam = GetComponent<Camera>();
            camData = cam.GetUniversalAdditionalCameraData();
            var post = new GameObject("Post Processing");
            post.transform.SetParent(transform, false);
            volume = post.AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 10 lets this global volume win over lower-priority volumes when it is
            // enabled.
            volume.priority = 10;
            normalProfile = BuildProfile(false);
            horrorProfile = BuildProfile(true);

            keyLight = new GameObject("Key Light").AddComponent<Light>();
            // Parented to the root rather than the camera, so turning the camera does not swing
            // the sun.
            keyLight.transform.SetParent(transform.root, false);
            keyLight.transform.rotation = Quaternion.Euler(62f, 35f, 0f);
            keyLight.type = LightType.Directional;
            keyLight.shadows = LightShadows.None;

            GameSettings.Changed += Apply;
            Apply();
        }

        public void AttachTorch(Transform body)
        {
            torch = new GameObject("Torch").AddComponent<Light>();
            torch.transform.SetParent(body, false);
            torch.transform.localPosition = new Vector3(0.25f, 0.4f, -0.5f);
            torch.type = LightType.Point;
            torch.color = new Color(1f, 0.82f, 0.6f);
            torch.intensity = 5f;
            torch.range = 11f;
            torch.shadows = LightShadows.Soft;
            torch.shadowStrength = 0.9f;
            torch.shadowNearPlane = 0.1f;
            // Flicker records the torch's intensity of 5 as its base on its first Update.
            body.gameObject.AddComponent<Flicker>().Target = torch;

            var lampObj = new GameObject("Retro Lamp");
            lampObj.transform.SetParent(body, false);
            // Created with priority true, so LateUpdate's distance sort favours the lamp over
            // other retro lights.
            lamp = RetroLight.Add(lampObj, new Color(1f, 0.9f, 0.75f), 1.15f, 9f, true);
            lamp.enabled = false;

            sonarLight = new GameObject("Sonar Pulse").AddComponent<Light>();
            sonarLight.transform.SetParent(body, false);
            sonarLight.transform.localPosition = new Vector3(0f, 0.2f, 0f);
            sonarLight.type = LightType.Point;
            sonarLight.color = new Color(0.85f, 0.92f, 1f);
            sonarLight.shadows = LightShadows.Soft;
            sonarLight.shadowStrength = 0.85f;
            sonarLight.enabled = false;

            var sRetroObj = new GameObject("Sonar Pulse (Retro)");
            sRetroObj.transform.SetParent(body, false);
            // Starts at zero intensity; UpdateSonar sets its range and intensity every frame while
            // it is enabled.
            sonarRetro = RetroLight.Add(sRetroObj, new Color(0.85f, 0.92f, 1f), 0f, 1f, false);
            sonarRetro.enabled = false;

            Apply();
        }

        /// <summary>
        /// Creates a new profile on every call, and the caller owns it; this class destroys its two
        /// in OnDestroy. The horror variant uses stronger bloom, ACES tonemapping, desaturation, a
        /// heavier vignette, more aberration and more grain, and it omits the warm white balance.
        /// </summary>
        public static Profile BuildProfile(bool horror)
        {
            var p = ScriptableObject.CreateInstance<Profile>();

            var bloom = p.Add<Bloom>(true);
            bloom.intensity.Override(horror ? 1.1f : 0.85f);
            bloom.threshold.Override(horror ? 0.8f : 0.85f);
            bloom.scatter.Override(0.68f);
            bloom.tint.Override(horror ? Color.white : new Color(1f, 0.95f, 0.86f));
            bloom.highQualityFiltering.Override(true);

            var tone = p.Add<Tonemapping>(true);
            tone.mode.Override(horror ? TonemappingMode.ACES : TonemappingMode.Neutral);

            var color = p.Add<ColorAdjustments>(true);
            color.postExposure.Override(horror ? 0.3f : 0.15f);
            color.contrast.Override(horror ? 18f : 16f);
            color.saturation.Override(horror ? -25f : 14f);

            if (!horror)
            {
                var wb = p.Add<WhiteBalance>(true);
                wb.temperature.Override(4f);
            }

            var vig = p.Add<Vignette>(true);
            vig.intensity.Override(horror ? 0.45f : 0.3f);
            vig.smoothness.Override(0.45f);

            var ca = p.Add<ChromaticAberration>(true);
            ca.intensity.Override(horror ? 0.15f : 0.07f);

            var grain = p.Add<FilmGrain>(true);
            grain.type.Override(FilmGrainLookup.Thin1);
            grain.intensity.Override(horror ? 0.35f : 0.12f);

            var blur = p.Add<MotionBlur>(true);
            blur.mode.Override(MotionBlurMode.CameraOnly);
            blur.quality.Override(MotionBlurQuality.Medium);
            blur.intensity.Override(0.2f);

            return p;
        }

        /// <summary>
        /// Derives oldSchool, sonar and lit (horror or sonar), then sets everything from them. For
        /// example, with old school and horror on and sonar off, lit and retro are true: the lamp
        /// replaces the torch, the key light runs at 0.5, the ambient is a 0.03 grey, linear fog
        /// spans 8 to 20, and the low-res path is enabled.
        /// </summary>
        public void Apply()
        {
            if (cam == null) return;
            oldSchool = GameSettings.IsOldSchool;
            sonar = GameSettings.SonarMode && !Attract;
            bool lit = GameSettings.HorrorMode || sonar;

            // vSync is turned off in old school mode because Unity ignores targetFrameRate while
            // vSync is on; -1 removes the cap.
            QualitySettings.vSyncCount = oldSchool ? 0 : 1;
            Application.targetFrameRate = oldSchool ? OldSchoolFps : -1;

            camData.renderPostProcessing = !oldSchool;
            camData.antialiasing = oldSchool ? AntialiasingMode.None : AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            camData.antialiasingQuality = AntialiasingQuality.High;
            camData.renderShadows = !oldSchool;
            cam.allowHDR = !oldSchool;
            cam.allowMSAA = false;

            FindSceneVolumes();
            // Volumes placed in the scene take precedence, and the rig's own volume is used only
            // when the scene has none. Its profile is still swapped so it is ready either way.
            bool hasScene = sceneModern != null || sceneHorror != null;
            if (sceneModern != null) sceneModern.enabled = !oldSchool && !lit;
            if (sceneHorror != null) sceneHorror.enabled = !oldSchool && lit;
            volume.enabled = !oldSchool && !hasScene;
            volume.sharedProfile = lit ? horrorProfile : normalProfile;

            if (torch != null) torch.enabled = !oldSchool && lit && !sonar;
            retro = oldSchool && lit;
            if (lamp != null) lamp.enabled = retro && !sonar;
            if (sonarLight != null) sonarLight.enabled = sonar && !oldSchool;
            if (sonarRetro != null) sonarRetro.enabled = sonar && oldSchool;
            // Restarting at SonarFade puts the pulse in its dark gap, so the first ping sounds
            // about one second later, when the timer wraps past 2.
            sonarTimer = SonarFade;
            Shader.SetGlobalFloat("_RetroEnabled", retro ? 1f : 0f);
            // Sonar makes the retro ambient colour black; the fourth component is left at 10 in
            // both cases.
            Shader.SetGlobalVector("_RetroAmbient", sonar
                ? new Vector4(0f, 0f, 0f, 10f)
                : new Vector4(0.035f, 0.035f, 0.045f, 10f));

            // The sun stays on in old school mode even when lit, but dimmed to 0.5. It goes off in
            // modern lit mode and in any sonar mode.
            keyLight.enabled = (oldSchool || !lit) && !sonar;
            sunShadows = !oldSchool && !lit;
            keyLight.intensity = oldSchool ? (lit ? 0.5f : 1.3f) : 1.25f;
            keyLight.shadows = sunShadows ? LightShadows.Soft : LightShadows.None;
            keyLight.shadowStrength = 0.48f;
            keyLight.shadowBias = 0.03f;
            keyLight.shadowNormalBias = 0.30f;
            keyLight.color = sunShadows ? new Color(1f, 0.93f, 0.8f) : Color.white;
            keyLight.transform.rotation = sunShadows
                ? Quaternion.Euler(52f, 35f, 0f)
                : Quaternion.Euler(62f, 35f, 0f);

            // Sonar starts fully black, because UpdateSonar supplies the ambient from the pulse.
            // The other three cases grade from a near-black horror ambient to the bright modern
            // daylight grey.
            Color ambient = sonar ? Color.black
                : lit ? (oldSchool ? new Color(0.03f, 0.03f, 0.03f) : new Color(0.012f, 0.012f, 0.016f))
                : (oldSchool ? new Color(0.08f, 0.08f, 0.08f) : new Color(0.52f, 0.51f, 0.50f));
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            // The ambient probe is rebuilt from the same flat colour so that probe-lit objects
            // match the flat ambient.
            var probe = new SphericalHarmonicsL2();
            probe.AddAmbientLight(ambient);
            RenderSettings.ambientProbe = probe;
            RenderSettings.reflectionIntensity = oldSchool || lit ? 0f : 0.25f;
            // Fog appears only in the lit, non-sonar look; old school mode uses a hard linear
            // band, and modern mode uses exponential density.
            RenderSettings.fog = lit && !sonar;
            RenderSettings.fogColor = Color.black;
            if (oldSchool)
            {
                RenderSettings.fogMode = FogMode.Linear;
                RenderSettings.fogStartDistance = 8f;
                RenderSettings.fogEndDistance = 20f;
            }
            else
            {
                RenderSettings.fogMode = FogMode.Exponential;
                RenderSettings.fogDensity = 0.07f;
            }

            SetupLowRes(oldSchool);
        }

        /// <summary>
        /// Searches once and keeps the result, but while no scene volume exists it searches again
        /// on every Apply. Any look other than Modern counts as horror. With several of one kind,
        /// whichever the unsorted search returns last is kept.
        /// </summary>
        void FindSceneVolumes()
        {
            if (sceneModern != null || sceneHorror != null) return;
            foreach (var sv in FindObjectsByType<SceneVolume>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var v = sv.GetComponent<Volume>();
                if (sv.look == SceneVolume.Look.Modern) sceneModern = v;
                else sceneHorror = v;
            }
        }

        /// <summary>
        /// Disabling sends the camera back to the screen, hides the display and frees the texture.
        /// Enabling builds, on first use, a present camera that renders nothing (culling mask 0)
        /// and clears the screen to black, plus a canvas whose stretched RawImage shows the low-res
        /// texture.
        /// </summary>
        void SetupLowRes(bool enable)
        {
            if (!enable)
            {
                cam.targetTexture = null;
                if (pixelCanvas != null) pixelCanvas.gameObject.SetActive(false);
                if (presentCam != null) presentCam.enabled = false;
                ReleaseLowRes();
                return;
            }

            if (pixelCanvas == null)
            {
                presentCam = new GameObject("Present Camera").AddComponent<Camera>();
                presentCam.transform.SetParent(transform.root, false);
                presentCam.cullingMask = 0;
                presentCam.clearFlags = CameraClearFlags.SolidColor;
                presentCam.backgroundColor = Color.black;
                presentCam.depth = -100f;
                pixelCanvas = UIKit.CreateCanvas("Old School Display", -100);
                pixelCanvas.transform.SetParent(transform.root, false);
                pixelImage = UIKit.NewRect("Image", pixelCanvas.transform)
                    .gameObject.AddComponent<UnityEngine.UI.RawImage>();
                UIKit.Stretch(pixelImage.rectTransform);
                pixelImage.raycastTarget = false;
            }
            pixelCanvas.gameObject.SetActive(true);
            presentCam.enabled = true;

            EnsureLowResSize();
        }

        void EnsureLowResSize()
        {
            int h = OldSchoolHeight;
            // For example, 1920×1080 gives 360 × 1920 / 1080 = 640 wide. The Max calls keep both
            // the divisor and the width at least 1.
            int w = Mathf.Max(1, Mathf.RoundToInt(h * (float)Screen.width / Mathf.Max(1, Screen.height)));
            // Returns early when the size already matches, so the per-frame call from Update
            // reallocates only after the screen changes size.
            if (lowRes != null && lowRes.width == w && lowRes.height == h) return;

            ReleaseLowRes();
            lowRes = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32) { name = "OldSchoolLowRes" };
            // Point filtering keeps hard pixel edges when the image is stretched to the screen.
            lowRes.filterMode = FilterMode.Point;
            lowRes.antiAliasing = 1;
            lowRes.Create();
            cam.targetTexture = lowRes;
            pixelImage.texture = lowRes;
        }

        void ReleaseLowRes()
        {
            if (lowRes == null) return;
            // The texture is detached from the camera before it is released and destroyed.
            if (cam.targetTexture == lowRes) cam.targetTexture = null;
            lowRes.Release();
            Destroy(lowRes);
            lowRes = null;
        }

        void Update()
        {
            if (oldSchool && pixelImage != null) EnsureLowResSize();
            if (sonar) UpdateSonar();
        }

        /// <summary>
        /// Each cycle lasts 2 s. The wrap of the modulo shows up as a timer smaller than its
        /// previous value, and that triggers the ping. Strength stays at 1 until 0.35 s, then falls
        /// as (1 − (t − 0.35)/0.65)^1.3 to 0 at 1 s; for example, t = 0.675 gives 0.5^1.3 ≈ 0.41.
        /// It stays dark until 2 s. The front rises from 0 to 1 over the first 0.35 s, so the range
        /// grows from 2 to 24.
        /// </summary>
        void UpdateSonar()
        {
            // The pulse is frozen while the game is paused.
            if (Time.timeScale <= 0f) return;
            float prev = sonarTimer;
            sonarTimer = (sonarTimer + Time.deltaTime) % SonarInterval;
            if (sonarTimer < prev) AudioManager.Play(Sfx.Ping);
            float t = sonarTimer;
            // Strength: full while the front is near, then fades. Range: quick burst then held.
            float strength = t < SonarSweep ? 1f : t < SonarFade ? Mathf.Pow(1f - (t - SonarSweep) / (SonarFade - SonarSweep), 1.3f) : 0f;
            float front = Mathf.Clamp01(t / SonarSweep);
            float range = Mathf.Lerp(2f, SonarRange, front);
            Color linear = new Color(0.94f, 0.97f, 1f);

            if (sonarLight != null && sonarLight.enabled)
            {
                sonarLight.range = range;
                // SmoothStep on the front keeps the light from popping on at full intensity when
                // the cycle starts.
                sonarLight.intensity = 45f * strength * Mathf.SmoothStep(0f, 1f, front);
                Color ambient = linear * (0.55f * strength * front);
                RenderSettings.ambientLight = ambient;
                var probe = new SphericalHarmonicsL2();
                probe.AddAmbientLight(ambient);
                RenderSettings.ambientProbe = probe;
            }
            if (sonarRetro != null && sonarRetro.enabled)
            {
                sonarRetro.Range = range;
                sonarRetro.Intensity = 2.2f * strength * Mathf.SmoothStep(0f, 1f, front);
                // The pulse colour is scaled into the first three components, while the fourth
                // keeps the 10 that Apply sets.
                Shader.SetGlobalVector("_RetroAmbient",
                    new Vector4(linear.r, linear.g, linear.b, 0f) * (0.55f * strength * front)
                    + new Vector4(0f, 0f, 0f, 10f));
            }
        }

        /// <summary>
        /// Sorts every retro light by squared distance and uploads the nearest 64. A priority
        /// light's score is multiplied by 1/9, so it ranks as if it were three times closer. For
        /// example, a priority light 9 units away scores 81 × 1/9 = 9, tying with an ordinary light
        /// 3 units away.
        /// </summary>
        void LateUpdate()
        {
            if (!retro) return;
            Vector3 camPos = transform.position;
            retroSorted.Clear();
            retroSorted.AddRange(RetroLight.All);
            retroSorted.Sort((a, b) => Dist(a).CompareTo(Dist(b)));
            int n = Mathf.Min(MaxRetroLights, retroSorted.Count);
            for (int i = 0; i < n; i++)
            {
                var l = retroSorted[i];
                Vector3 p = l.transform.position;
                retroPos[i] = new Vector4(p.x, p.y, p.z, l.Range);
                retroColor[i] = l.PackedColor();
            }
            Shader.SetGlobalVectorArray("_RetroLightPos", retroPos);
            Shader.SetGlobalVectorArray("_RetroLightColor", retroColor);
            Shader.SetGlobalFloat("_RetroLightCount", n);

            float Dist(RetroLight l) => (l.transform.position - camPos).sqrMagnitude * (l.Priority ? 0.11111111f : 1f);
        }

        /// <summary>
        /// Unsubscribing stops the static Changed event from calling Apply on a destroyed rig.
        /// Clearing _RetroEnabled keeps shaders from staying in retro mode.
        /// </summary>
        void OnDestroy()
        {
            GameSettings.Changed -= Apply;
            Shader.SetGlobalFloat("_RetroEnabled", 0f);
            ReleaseLowRes();
            if (normalProfile != null) Destroy(normalProfile);
            if (horrorProfile != null) Destroy(horrorProfile);
        }
    }

    /// <summary>
    /// Mixes two Perlin noise layers, a slow one at weight 0.7 and a fast one at weight 0.3, so n
    /// stays roughly in 0–1. The multiplier therefore ranges from about 1 − Amount to 1 + Amount,
    /// or 0.82 to 1.18 by default.
    /// </summary>
    public class Flicker : MonoBehaviour
    {
        [System.NonSerialized] public Light Target;
        [System.NonSerialized] public float Amount = 0.18f;
        float seed;
        /// <summary>
        /// Negative means not captured yet. The base is read on the first Update that has a target,
        /// and intensity is overwritten every frame after that.
        /// </summary>
        float baseIntensity = -1f;
        /// <summary>
        /// A random offset keeps separate flickers from moving in step.
        /// </summary>
        void Start() => seed = Random.value * 100f;
        void Update()
        {
            if (Target == null) return;
            if (baseIntensity < 0f) baseIntensity = Target.intensity;
            float n = Mathf.PerlinNoise(seed, Time.time * 7f) * 0.7f + Mathf.PerlinNoise(seed + 5f, Time.time * 19f) * 0.3f;
            Target.intensity = baseIntensity * (1f - Amount + n * Amount * 2f);
        }
    }
}
