/*
 * Drives a pursuer that moves as a GridWalker at a fixed fraction of the player's speed and steps
 * toward the player's node at each choice, now and then taking a random other branch. It also
 * builds the monster's billboarded look and red light. MonsterArt draws the procedural textures
 * used when no monster sprite is available: a noisy dark silhouette and a pair of eye discs, each
 * generated once and cached in a static field, plus a flame texture made fresh on every call. Init
 * has to run before the walker moves, since it sets the owner, target, speed and visual.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NewLabyrinth
{
    public class Monster : GridWalker
    {
        PlayerController target;
        Transform body;
        readonly System.Random rng = new System.Random();
        [System.NonSerialized] public float MistakeChance = 0.22f;
        float bobTime;

        public const float SpeedRatio = 0.88f;

        /// <summary>
        /// Copies the player's turn time and scales his speed by SpeedRatio, so a player speed of 4
        /// gives the monster 3.52. A heightOffset of 0 keeps the monster on the floor, where the
        /// player uses 1 for eye level.
        /// </summary>
        public void Init(MazeGame owner, PlayerController player, bool oldSchool)
        {
            game = owner;
            target = player;
            heightOffset = 0;
            Speed = player.Speed * SpeedRatio;
            TurnTime90 = player.TurnTime90;

            BuildVisual(oldSchool);
        }

        protected override bool OnArrived() => true;

        // Even the pursuer has slips: at a junction he sometimes takes a wrong branch. Without a
        // path he picks a forward branch at random, and at a dead end he turns back.
        protected override int ChooseDirection()
        {
            // A negative first step is treated as no path to the player's node.
            int first = game.Level.FirstStep(Node, target.Node);
            if (first < 0)
            {
                var fallback = ForwardOptions();
                return fallback.Count > 0 ? fallback[rng.Next(fallback.Count)] : (Dir + 2) % 4;
            }
            var options = ForwardOptions();
            // A slip needs at least two forward branches and a roll below MistakeChance, 22% by
            // default. The correct step is then removed and one of the remaining branches is
            // drawn.
            if (options.Count >= 2 && rng.NextDouble() < MistakeChance)
            {
                options.Remove(first);
                if (options.Count > 0) return options[rng.Next(options.Count)];
            }
            return first;
        }

        // The bob only advances while walking.
        protected override void OnWalking(float deltaTime) => bobTime += deltaTime;

        void LateUpdate()
        {
            if (body == null) return;
            // Lifts the billboard, and with it the body and eyes, by |sin(5t)| × 0.06. That is a
            // hop of up to 0.06 units every π/5 ≈ 0.63 seconds of walking time, and it freezes
            // when bobTime stops advancing.
            body.localPosition = new Vector3(0, Mathf.Abs(Mathf.Sin(bobTime * 5f)) * 0.06f, 0);
        }

        void BuildVisual(bool oldSchool)
        {
            // A billboarded quad: the monster sprite if there is one, otherwise a generated silhouette with glowing eyes.
            Transform parent = new GameObject("Billboard").transform;
            parent.SetParent(transform, false);
            parent.gameObject.AddComponent<Billboard>();
            // body is the billboard parent, so the bob in LateUpdate moves every quad beneath it.
            body = parent;

            Texture2D photo = TextureLibrary.Sprite("monster");
            Texture2D t = photo != null ? photo : MonsterArt.Silhouette();
            // Keeps the texture's aspect at a height of 1.9; the 128×256 silhouette gives a width
            // of 0.95.
            float width = 1.9f * t.width / t.height;
            Material material = TextureLibrary.SpriteMaterial(t, oldSchool, false, 1f);
            MeshFactory.Renderable("Body", parent, MeshFactory.Quad(width, 1.9f, 0), material, false);

            if (photo == null)
            {
                material = TextureLibrary.SpriteMaterial(MonsterArt.Eyes(), oldSchool, false, 1f);
                // Old-school mode tints the eyes plain red and sets _Fullbright. Otherwise it uses
                // a colour with components above 1, an HDR value brighter than white.
                material.SetColor("_BaseColor", oldSchool ? Color.red : new Color(6f, 0.3f, 0.2f));
                if (oldSchool) material.SetFloat("_Fullbright", 1f);
                var eyes = MeshFactory.Renderable("Eyes", parent, MeshFactory.Quad(0.34f, 0.085f, 0.5f),
                    material, false);
                // The eyes sit 1.52 up and 0.02 toward the camera, since Billboard points the
                // parent's forward away from the camera.
                eyes.transform.localPosition = new Vector3(0, 1.52f, -0.02f);
            }

            // Both branches hang a red light 1.5 units up on the monster itself rather than on the
            // bobbing billboard. Old-school mode uses RetroLight; otherwise it is a shadowless
            // point light of range 3.5.
            if (oldSchool)
            {
                var glow = new GameObject("Red Glow");
                glow.transform.SetParent(transform, false);
                glow.transform.localPosition = new Vector3(0, 1.5f, 0);
                RetroLight.Add(glow, new Color(1f, 0.15f, 0.1f), 0.6f, 3f, false);
            }
            else
            {
                var glow = new GameObject("Red Glow");
                glow.transform.SetParent(transform, false);
                glow.transform.localPosition = new Vector3(0, 1.5f, 0);
                var light = glow.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.1f, 0.05f);
                light.intensity = 1.5f;
                light.range = 3.5f;
                light.shadows = LightShadows.None;
            }
        }
    }

    public static class MonsterArt
    {
        static Texture2D silhouette, eyes;

        // Signed distance in pixels to a round capsule.
        static float Capsule(Vector2 p, Vector2 a, Vector2 b, float r)
        {
            // Projects p onto segment a–b, clamps to its ends and subtracts the radius, so
            // negative means inside. For example, p=(64,140) against the torso segment
            // (64,180)–(64,95) gives t≈0.47, a point on the segment, and a result of -30.
            Vector2 pa = p - a, ba = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(pa, ba) / Vector2.Dot(ba, ba));
            return (pa - ba * t).magnitude - r;
        }

        public static Texture2D Silhouette()
        {
            // The cached texture is returned to every caller, so all monsters share one instance.
            if (silhouette != null) return silhouette;

            const int w = 128, h = 256;
            var c = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    var p = new Vector2(x, y);
                    // The figure is a union, taken with Min, of a torso capsule, a head disc, two
                    // arm capsules and two leg capsules. The canvas is 128×256 with y up, since
                    // SetPixels32 fills from the bottom row.
                    float d = Capsule(p, new Vector2(64, 180), new Vector2(64, 95), 30); // torso
                    d = Mathf.Min(d, (p - new Vector2(64, 214)).magnitude - 22);        // head
                    d = Mathf.Min(d, Capsule(p, new Vector2(40, 175), new Vector2(16, 58), 8)); // arms
                    d = Mathf.Min(d, Capsule(p, new Vector2(88, 175), new Vector2(112, 58), 8));
                    d = Mathf.Min(d, Capsule(p, new Vector2(52, 100), new Vector2(46, 4), 11));  // legs
                    d = Mathf.Min(d, Capsule(p, new Vector2(76, 100), new Vector2(82, 4), 11));
                    // Perlin noise shifts the distance by up to ±5 pixels, which roughens the
                    // outline.
                    d += (Mathf.PerlinNoise(x * 0.15f, y * 0.15f) - 0.5f) * 10f; // ragged edge
                    bool inside = d < 0;
                    // Near-black; the noise only keeps it from being a flat fill.
                    byte shade = (byte)(8 + Mathf.PerlinNoise(x * 0.05f + 10, y * 0.05f) * 18);
                    // Alpha alone marks the shape: 255 inside and 0 outside.
                    c[y * w + x] = new Color32(shade, shade, (byte)(shade + 2), (byte)(inside ? 255 : 0));
                }
            }
            silhouette = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "MonsterSilhouette" };
            // Clamping keeps the quad's edges from sampling the opposite border of the texture.
            silhouette.wrapMode = TextureWrapMode.Clamp;
            silhouette.SetPixels32(c);
            silhouette.Apply(true);
            return silhouette;
        }

        public static Texture2D Eyes()
        {
            if (eyes != null) return eyes;
            const int w = 64, h = 16;
            var c = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Two discs of radius 5.5 sit at x=18 and x=46 on the middle row. They are
                    // white so that the material's _BaseColor sets their colour.
                    float d = Mathf.Min((new Vector2(x, y) - new Vector2(18, 8)).magnitude,
                        (new Vector2(x, y) - new Vector2(46, 8)).magnitude);
                    c[y * w + x] = new Color32(255, 255, 255, (byte)(d < 5.5f ? 255 : 0));
                }
            eyes = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "MonsterEyes" };
            eyes.wrapMode = TextureWrapMode.Clamp;
            eyes.SetPixels32(c);
            eyes.Apply(true);
            return eyes;
        }

        // Not cached, so a caller may Destroy what it gets.
        public static Texture2D Flame()
        {
            const int w = 32, h = 64;
            var c = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // u runs from -1 at the left column to 1 at the right; v runs from 0 at the
                    // bottom toward 1.
                    float u = (x - (w - 1) / 2f) / ((w - 1) / 2f);
                    float v = y / (float)h;
                    // The half-width rises and falls with a sine and tapers as v grows. For
                    // example, v=0.5 gives sin(0.575π)×0.7 ≈ 0.68, and from v≈0.87 up it is zero,
                    // so the top rows stay empty.
                    float width = Mathf.Sin(Mathf.Clamp01(v * 1.15f) * Mathf.PI) * (1f - v * 0.6f);
                    // Noise scales the edge between 0.8 and 1.2 of that width, so the outline
                    // flickers unevenly.
                    bool inside = Mathf.Abs(u) < width * (0.8f + Mathf.PerlinNoise(x * 0.3f, y * 0.2f) * 0.4f);
                    // Colour goes from pale yellow at the base centre to orange toward the tip and
                    // sides; Lerp clamps the factor at 1.
                    Color col = Color.Lerp(new Color(1, 0.95f, 0.6f), new Color(1, 0.35f, 0.05f), v + Mathf.Abs(u) * 0.5f);
                    c[y * w + x] = new Color32((byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), (byte)(inside ? 255 : 0));
                }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true) { name = "Flame" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(c);
            tex.Apply(true);
            return tex;
        }
    }
}
