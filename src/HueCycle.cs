/*
 * Gives each pattern texture a hue-cycling copy. For creates, on demand, a private copy of the
 * hue-shift material, one persistent HueCycle object and one cached render texture per source.
 * Each new texture is rendered immediately so it is valid at once. After that, Update re-blits
 * every cached pair each frame, and OnDestroy releases them all.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NewLabyrinth
{
    // Animates the wall pattern's hue over time. Each pattern texture gets its
    // own render texture, redrawn every frame through the hue-shift material.
    public class HueCycle : MonoBehaviour
    {
        const float SecondsPerCycle = 8f;

        static HueCycle instance;
        static Material shift;

        public static bool Applies(Texture2D tex) =>
            tex != null && tex.name.StartsWith("pattern");

        public static Texture For(Texture2D source)
        {
            if (shift == null)
            {
                var src = Resources.Load<Material>("Materials/HueShift");
                // If the material resource is missing, the original texture is returned, and the
                // load is retried on the next call.
                if (src == null) return source;
                shift = new Material(src);
            }
            if (instance == null)
            {
                var go = new GameObject("Hue Cycle");
                // Kept across scene loads, so the cache and its per-frame updates survive scene
                // changes.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<HueCycle>();
            }
            // The null check also catches a texture that Unity has destroyed, which is then
            // recreated under the same key.
            if (!instance.cycled.TryGetValue(source, out var rt) || rt == null)
            {
                rt = new RenderTexture(source.width, source.height, 0, RenderTextureFormat.ARGB32)
                {
                    name = source.name + " (hue cycle)",
                    useMipMap = true,
                    autoGenerateMips = true
                };
                // Repeat wrapping lets the copy tile like the source texture.
                rt.wrapMode = TextureWrapMode.Repeat;
                rt.Create();
                instance.cycled[source] = rt;
                instance.Render(source, rt);
            }
            return rt;
        }

        void Render(Texture2D source, RenderTexture rt)
        {
            // Hue runs from 0 to 1 over 8 seconds; for example, a time of 10 s gives 1.25 % 1 =
            // 0.25.
            shift.SetFloat("_Hue", Time.time / SecondsPerCycle % 1f);
            Graphics.Blit(source, rt, shift);
        }

        void Update()
        {
            // Pairs whose source or texture has been destroyed are skipped but stay in the
            // dictionary.
            foreach (var pair in cycled)
                if (pair.Key != null && pair.Value != null) Render(pair.Key, pair.Value);
        }

        readonly Dictionary<Texture2D, RenderTexture> cycled = new Dictionary<Texture2D, RenderTexture>();

        void OnDestroy()
        {
            foreach (var rt in cycled.Values)
            {
                if (rt == null) continue;
                rt.Release();
                Destroy(rt);
            }
            cycled.Clear();
        }
    }
}
