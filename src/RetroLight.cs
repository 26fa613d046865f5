/*
 * Keeps a shared registry of enabled point lights and gives each one's color scaled by intensity,
 * with optional flicker. Enabling adds the component to All and picks a noise seed; disabling
 * removes it. Add attaches and configures a light in one call.
 */
using UnityEngine;
using System.Collections.Generic;

namespace NewLabyrinth
{
    /// <summary>
    /// Point light that registers itself in a shared list while enabled.
    /// </summary>
    public class RetroLight : MonoBehaviour
    {
        /// <summary>
        /// Holds only currently enabled lights, so readers of this list skip disabled ones.
        /// </summary>
        public static readonly List<RetroLight> All = new List<RetroLight>();

        [System.NonSerialized] public Color Color = Color.white;
        [System.NonSerialized] public float Intensity = 1f;
        [System.NonSerialized] public float Range = 6f;
        [System.NonSerialized] public bool Flicker;
        [System.NonSerialized] public bool Priority;
        float seed;

        void OnEnable()
        {
            // The random seed offsets each light's noise sample, so flickering lights don't pulse
            // in step.
            seed = Random.value * 100f;
            All.Add(this);
        }

        void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>Final color scaled by intensity (flicker modulates the rgb).</summary>
        public Vector4 PackedColor()
        {
            float flicker = Intensity;
            if (Flicker)
            {
                // Noise near 0..1 maps the factor to roughly 0.8..1.2; noise 0.5 gives 1.0,
                // leaving Intensity unchanged.
                flicker *= 0.8f + 0.4f * Mathf.PerlinNoise(seed, Time.time * 6f);
            }
            return new Vector4(Color.r * flicker, Color.g * flicker, Color.b * flicker, 0f);
        }

        public static RetroLight Add(GameObject go, Color color, float intensity, float range, bool flicker = false)
        {
            // On an active object, OnEnable runs here, so the light joins All before its fields
            // are set.
            var rl = go.AddComponent<RetroLight>();
            rl.Color = color;
            rl.Intensity = intensity;
            rl.Range = range;
            rl.Flicker = flicker;
            return rl;
        }
    }
}
