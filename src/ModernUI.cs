/*
 * Builds a code-only "modern" look for Unity's uGUI. ModernAssets loads fonts from Resources, and
 * it generates white sprites whose alpha comes from a per-pixel function; both are cached on first
 * use. LetterSpacing rewrites a Text mesh to add tracking, and its Width helper gives layout code
 * the matching width. HoverSelect eases a shared value k toward the selection state on every
 * unscaled frame, and its subclasses restyle labels, lines, gems and bars from k once Init has
 * wired up their parts; OptionRowFx also turns left/right input into OnStep calls. FadeSlideIn,
 * UIDust and Breathe animate on their own from unscaled time, so they keep moving when
 * Time.timeScale is zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace NewLabyrinth
{
    /// <summary>Typography + primitive sprite generation. No texture files.</summary>
    public static class ModernAssets
    {
        /// <summary>
        /// Each field is filled on first access by its property. The checks use Unity's object
        /// truthiness, so a sprite whose object was destroyed is built again.
        /// </summary>
        static Sprite diamond, softDot, barFade, lineFade, vignette, chevron, rays;

        /// <summary>
        /// Keyed by the requested name, so a missing variant caches the fallback font under that
        /// name and is not looked up again.
        /// </summary>
        static readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();

        static Font LoadFont(string name)
        {
            // The null test makes a cached but destroyed or unloaded font load again.
            if (fonts.TryGetValue(name, out var f) && f != null)
                return f;
            f = Resources.Load<Font>("Fonts/" + name);
            if (f == null)
                f = Resources.Load<Font>("Fonts/Arimo-Regular"); // fallback if a variant is missing
            // Stores and returns in one step. If even the fallback is missing, null is stored, and
            // the check above makes the next call try again.
            return fonts[name] = f;
        }

        /// <summary>Headings / logo: thin geometric serif.</summary>
        public static Font Heading              => LoadFont("Cinzel-Regular");
        public static Font HeadingBold          => LoadFont("Cinzel-SemiBold");
        /// <summary>Menus, panel headers and value readouts.</summary>
        public static Font Body                 => LoadFont("JosefinSans-Regular");
        /// <summary>Hint lines, descriptions and subtitles.</summary>
        public static Font BodyLight            => LoadFont("JosefinSans-Light");
        /// <summary>Over-reveal backings and emphasised labels.</summary>
        public static Font BodyBold             => LoadFont("JosefinSans-SemiBold");

        /// <summary>Panel column highlight. Radial sunburst confined to the panel's width (so it doesn't read as a vertical band) and feathered so the edges blend into the panel (so it doesn't read as a rectangle).</summary>
        public static Sprite Rays => rays
            ? rays
            : rays = Make(256, (x, y) =>
            {
                // x and y are pixel centres in 0..1, so p is the offset from the texture centre.
                var p = new Vector2(x - 0.5f, y - 0.5f);
                // r is 0 at the centre and 1 at the edge of the inscribed circle.
                float r = p.magnitude * 2f;
                float a = Mathf.Atan2(p.y, p.x);
                // cos(14a) gives 14 beams around the circle, and the power of 5 narrows them. A
                // beam centre gives 1, a point midway between beams gives 0, and cos = 0 gives
                // 0.5^5 ≈ 0.03.
                float beams = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(a * 14f), 5f);
                // Falls to 0 at r = 1 and ramps in from the centre over r 0..0.25. At r = 0.5 the
                // two factors are 0.5 and 1, so alpha is half the beam value.
                return beams * Mathf.Clamp01(1f - r) * Mathf.Clamp01(r * 4f);
            });

        public static readonly Color Text = new Color(0.97f, 0.96f, 0.93f); // warm white
        public static readonly Color Dim  = new Color(0.97f, 0.96f, 0.93f, 0.5f);
        public static readonly Color GlowColor = new Color(1f, 0.97f, 0.9f, 0.16f);

        /// <summary>
        /// 0.5 minus the Manhattan distance is positive inside the diamond. Scaling by 32 makes the
        /// edge go from 0 to 1 over 1/32, about one pixel of the 32 px texture.
        /// </summary>
        public static Sprite Diamond => diamond ? diamond : diamond = Make(32, (x, y) =>
            Mathf.Clamp01((0.5f - (Mathf.Abs(x - 0.5f) + Mathf.Abs(y - 0.5f))) * 32f));

        public static Sprite SoftDot => softDot ? softDot : softDot = Make(32, (x, y) =>
        {
            // d is 0 at the centre and 1 at the inscribed circle. Squaring the falloff softens it,
            // so d = 0.5 gives 0.25.
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(.5f, .5f)) * 2f;
            return Mathf.Pow(Mathf.Clamp01(1f - d), 2f);
        });

        /// <summary>
        /// A 256×8 strip where y is ignored. sin(πx) is 0 at both ends and 1 in the middle.
        /// </summary>
        public static Sprite BarFade => barFade ? barFade : barFade = Make(256, 8, (x, y) =>
            Mathf.Pow(Mathf.Sin(x * Mathf.PI), 1.6f));

        /// <summary>
        /// Opaque at x = 0 and fading to 0 at x = 1. MenuItemFx pivots its lines on the left and
        /// mirrors one with a negative x scale, so both fade away from the label.
        /// </summary>
        public static Sprite LineFade => lineFade ? lineFade : lineFade = Make(128, 4, (x, y) =>
            Mathf.Pow(1f - x, 1.4f));

        public static Sprite Vignette => vignette ? vignette : vignette = Make(256, (x, y) =>
        {
            // Mathf.SmoothStep interpolates from 0.25 to 1.05 using d clamped to 0..1, not
            // edge-to-edge. The centre gets alpha 0.25, d = 0.5 gives 0.65, and corners (d ≈ 1)
            // exceed 1, which Make clamps.
            float d = Vector2.Distance(new Vector2(x, y), new Vector2(.5f, .5f)) * 1.414f;
            return Mathf.SmoothStep(0.25f, 1.05f, d);
        });

        public static Sprite Chevron => chevron ? chevron : chevron = Make(64, (x, y) =>
        {
            Vector2 p = new Vector2(x, y);
            // Two strokes run from the lower corners (y = 0.3) up to the apex (0.5, 0.72). Texture
            // y grows upward, so the apex is at the top. Only the nearer stroke counts.
            float d = Mathf.Min(SegmentDistance(new Vector2(.15f, .3f), new Vector2(.5f, .72f), p),
                                SegmentDistance(new Vector2(.85f, .3f), new Vector2(.5f, .72f), p));
            // The stroke half-width is 0.07. Scaling by 64 makes the edge ramp over one pixel of
            // the 64 px texture.
            return Mathf.Clamp01((0.07f - d) * 64f);
        });

        static Sprite Make(int size, Func<float, float, float> alpha) => Make(size, size, alpha);
        static Sprite Make(int w, int h, Func<float, float, float> alpha)
        {
            // Clamp wrap keeps bilinear sampling from bleeding the opposite edge into the border.
            // There are no mipmaps.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var c = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    c[y * w + x] = new Color32(255, 255, 255,
                        (byte)(Mathf.Clamp01(alpha((x + .5f) / w, (y + .5f) / h)) * 255));
            tex.SetPixels32(c);
            tex.Apply();
            // The pivot is at the centre, with 100 pixels per world unit.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f);
        }

        static float SegmentDistance(Vector2 a, Vector2 b, Vector2 p)
        {
            var ap = p - a;
            var ab = b - a;
            // h is the projection of p onto the segment, clamped so points past either end measure
            // to that endpoint.
            float h = Mathf.Clamp01(Vector2.Dot(ap, ab) / Vector2.Dot(ab, ab));
            return (ap - ab * h).magnitude;
        }
    }

    /// <summary>Letter-spaced label text — the spaced uppercase of the title screen.</summary>
    [RequireComponent(typeof(Text))]
    public class LetterSpacing : BaseMeshEffect
    {
        /// <summary>
        /// NonSerialized, so the value is not saved with the scene and comes from code, starting at
        /// 4.
        /// </summary>
        [NonSerialized]
        public float Spacing = 4f;

        public override void ModifyMesh(VertexHelper vh)
        {
            if (!IsActive() || Spacing == 0f) return;
            var text = GetComponent<Text>();
            string s = text.text ?? "";
            // Each visible glyph is a quad stored as six vertices in the triangle stream.
            verts.Clear();
            vh.GetUIVertexStream(verts);
            int n = verts.Count / 6;
            if (n == 0) return;
            glyphChars.Clear();
            // Pairs each quad with its character index, on the assumption that whitespace yields
            // no quad. For "A B", glyphChars is [0, 2], so the offsets are 0 and 8 at spacing 4,
            // and the space still widens the gap.
            for (int i = 0; i < s.Length; i++)
                if (!char.IsWhiteSpace(s[i])) glyphChars.Add(i);
            // If the counts disagree, quad g is treated as character g.
            if (glyphChars.Count != n)
            {
                glyphChars.Clear();
                for (int i = 0; i < n; i++) glyphChars.Add(i);
            }
            // The extra width spans the whole string, whitespace included. For "ABC" at 4 it is 8;
            // centred text shifts by -4, giving offsets -4, 0 and 4.
            float total = (s.Length - 1) * Spacing;
            float shift = 0f;
            // Left alignments keep a shift of 0, so the first glyph stays put.
            switch (text.alignment)
            {
                case TextAnchor.UpperCenter:
                case TextAnchor.MiddleCenter:
                case TextAnchor.LowerCenter: shift = -total * 0.5f; break;
                case TextAnchor.UpperRight:
                case TextAnchor.MiddleRight:
                case TextAnchor.LowerRight:  shift = -total; break;
            }
            for (int g = 0; g < n; g++)
            {
                float dx = glyphChars[g] * Spacing + shift;
                for (int v = 0; v < 6; v++)
                {
                    var vert = verts[g * 6 + v];
                    vert.position.x += dx;
                    verts[g * 6 + v] = vert;
                }
            }
            // The vertex helper is refilled from the edited stream, replacing the original mesh.
            vh.Clear();
            vh.AddUIVertexTriangleStream(verts);
        }

        /// <summary>Preferred width including spacing — for sizing the parent.</summary>
        public static float Width(Text t)
        {
            // Adds the same (length - 1) × Spacing that ModifyMesh spreads. Max clamps empty or
            // null text to no extra width.
            float glyphs = t.preferredWidth;
            if (t.TryGetComponent<LetterSpacing>(out var ls))
                glyphs += Mathf.Max(0, (t.text?.Length ?? 0) - 1) * ls.Spacing;
            return glyphs;
        }

        /// <summary>
        /// Reused between rebuilds instead of allocating new lists each time.
        /// </summary>
        readonly List<UIVertex> verts = new List<UIVertex>();
        readonly List<int> glyphChars = new List<int>();
    }

    /// <summary>Selection animation shared by the modern buttons and option rows. Keeps the
    /// <see cref="Button"/> navigation component (so controller/keyboard focus works) and drives
    /// its own visuals; the activation animation still comes from <see cref="Selectable"/>.</summary>
    public abstract class HoverSelect : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler
    {
        /// <summary>
        /// Set by the event system's select and deselect. k chases it in Update.
        /// </summary>
        protected bool selected;
        protected float k; // 0 = idle, 1 = selected (eased)

        protected abstract void Apply();

        public void OnSelect(BaseEventData e)
        {
            // Plays only on the idle-to-selected transition, so a repeated OnSelect stays silent.
            if (!selected) AudioManager.Play(Sfx.Hover);
            selected = true;
        }
        public void OnDeselect(BaseEventData e)   => selected = false;

        public void OnPointerEnter(PointerEventData e)
        {
            // Mouse movement pulls navigation onto the hovered item if it isn't already ours.
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Snaps to idle so a re-enabled item doesn't keep a stale highlight. Apply can run before
        /// Init, which is why subclasses null-check.
        /// </summary>
        protected virtual void OnDisable()
        {
            selected = false;
            k = 0f;
            Apply();
        }

        protected virtual void Update()
        {
            const float speed = 6f;
            // At speed 6, a full 0→1 transition takes 1/6 s of unscaled time.
            k = Mathf.MoveTowards(k, selected ? 1f : 0f, Time.unscaledDeltaTime * speed);
            Apply();
        }
    }

    /// <summary>Menu item: the label brightens and its horizontal hyphens fade outward from
    /// either side, with a pair of diamond gems marking the selection.</summary>
    public class MenuItemFx : HoverSelect
    {
        /// <summary>
        /// Line length at full selection, in anchored units.
        /// </summary>
        const float LineLength = 90f;

        Text label;
        Outline glow;
        RectTransform leftLine, rightLine, leftGem, rightGem;

        public void Init(Text text)
        {
            label = text;
            // An Outline serves as the glow, and Apply drives its colour. Each Init call adds
            // another Outline and another set of children.
            glow = label.gameObject.AddComponent<Outline>();
            glow.effectDistance = new Vector2(2.5f, 2.5f);

            // -1 mirrors the left line so its fade also runs outward.
            leftLine  = Line("Left Line",  -1);
            rightLine = Line("Right Line",  1);
            leftGem   = Gem("Left Diamond");
            rightGem  = Gem("Right Diamond");
            Apply();
        }

        RectTransform Line(string name, int side)
        {
            // The pivot is on the left, so width grows away from anchoredPosition. A negative x
            // scale flips that direction.
            var img = UIKit.NewRect(name, transform).gameObject.AddComponent<Image>();
            img.sprite = ModernAssets.LineFade;
            img.raycastTarget = false;
            var r = img.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0f, 0.5f);
            r.localScale = new Vector3(side, 1f, 1f);
            return r;
        }

        RectTransform Gem(string name)
        {
            var img = UIKit.NewRect(name, transform).gameObject.AddComponent<Image>();
            img.sprite = ModernAssets.Diamond;
            img.raycastTarget = false;
            var r = img.rectTransform;
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(12f, 12f);
            return r;
        }

        protected override void Apply()
        {
            // Nothing is wired until Init runs.
            if (label == null) return;

            // Eases the linear k so the start and end of the motion are gentle.
            float e = Mathf.SmoothStep(0f, 1f, k);

            // Brightness + glow.
            var col = ModernAssets.Text;
            // The label's alpha goes from 0.5 when idle to 1 when selected.
            label.color = new Color(col.r, col.g, col.b, Mathf.Lerp(0.5f, 1f, e));
            glow.effectColor = new Color(1f, 0.97f, 0.9f, 0.14f * e);

            // A label 200 wide gives gemX = 126. The gems then sit at ±126 and the lines start at
            // ±136.
            float gemX   = LetterSpacing.Width(label) * 0.5f + 26f;   // centre of each gem
            float length = LineLength * e;

            // side is the sign that places each pair left or right of the centre.
            foreach (var (line, gem, side) in new[] { (leftLine, leftGem, -1f), (rightLine, rightGem, 1f) })
            {
                gem.anchoredPosition = new Vector2(side * gemX, 0f);
                gem.localScale = Vector3.one * e;
                gem.GetComponent<Image>().color = new Color(1, 1, 1, e);

                // Extends away from the label, fading out at the far end.
                line.anchoredPosition = new Vector2(side * (gemX + 10f), 0f);
                // The width grows from 0 to 90 and the height stays 2.
                line.sizeDelta = new Vector2(length, 2f);
                line.GetComponent<Image>().color = new Color(1, 1, 1, 0.75f * e);
            }
        }
    }

    /// <summary>Option row: a highlight bar, a brightening label and a diamond marker.</summary>
    public class OptionRowFx : HoverSelect
    {
        Image bar;
        Text label;
        RectTransform gem;

        public void Init(Image highlight, Text rowLabel)
        {
            bar = highlight;
            label = rowLabel;

            var gemImg = UIKit.NewRect("Marker", transform).gameObject.AddComponent<Image>();
            gemImg.sprite = ModernAssets.Diamond;
            gemImg.raycastTarget = false;
            gem = gemImg.rectTransform;
            // Sits 14 units in from the row's left edge, centred vertically. The scale starts at
            // whatever Apply sets.
            gem.anchorMin = gem.anchorMax = new Vector2(0f, 0.5f);
            gem.sizeDelta = new Vector2(10f, 10f);
            gem.anchoredPosition = new Vector2(14f, 0f);
            Apply();
        }

        /// <summary>Called with -1 or +1 when left/right is pressed while the row is selected.</summary>
        [NonSerialized]
        public System.Action<int> OnStep;

        protected override void Update()
        {
            base.Update();
            // Input is ignored without a handler, while unselected, or in the first 0.01 s after
            // startup.
            if (!selected || OnStep == null || Time.unscaledTime < 0.01f) return;

            var kb = UnityEngine.InputSystem.Keyboard.current;
            var gp = UnityEngine.InputSystem.Gamepad.current;
            // Uses the Input System package: arrows or A/D on the keyboard, and the d-pad or left
            // stick on a gamepad.
            bool prev = kb != null && (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) ||
                        gp != null && (gp.dpad.left.wasPressedThisFrame || gp.leftStick.left.wasPressedThisFrame);
            bool next = kb != null && (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) ||
                        gp != null && (gp.dpad.right.wasPressedThisFrame || gp.leftStick.right.wasPressedThisFrame);
            // If both directions arrive in one frame, both steps fire: -1 and then +1.
            if (prev) { OnStep(-1); AudioManager.Play(Sfx.Hover); }
            if (next) { OnStep(1);  AudioManager.Play(Sfx.Hover); }
        }

        protected override void Apply()
        {
            if (bar == null) return;

            float e = Mathf.SmoothStep(0f, 1f, k);
            // The bar's alpha rises from 0 to 0.09 with selection.
            bar.color = new Color(1f, 1f, 1f, 0.09f * e);

            var col = ModernAssets.Text;
            // The label's alpha goes from 0.62 when idle to 1 when selected.
            label.color = new Color(col.r, col.g, col.b, Mathf.Lerp(0.62f, 1f, e));

            gem.localScale = Vector3.one * e;
            gem.GetComponent<Image>().color = new Color(1, 1, 1, e);
        }
    }

    /// <summary>Settles a popup/panel into place after activation: fades up and drops from
    /// above. <see cref="Delay"/> staggers the items of the title-screen stack.</summary>
    [RequireComponent(typeof(CanvasGroup))]
    public class FadeSlideIn : MonoBehaviour
    {
        [NonSerialized]
        public float Delay;
        [NonSerialized]
        public float Duration = 0.6f;
        [NonSerialized]
        public Vector2 From = new Vector2(0f, -24f);

        CanvasGroup group;
        RectTransform rect;
        Vector2 target;
        bool hasTarget;
        float t;

        void OnEnable()
        {
            group = GetComponent<CanvasGroup>();
            rect = (RectTransform)transform;
            // The rest position is captured only on the first enable. Later enables keep that
            // target instead of taking an offset position mid-slide or from Step(0).
            if (!hasTarget) { target = rect.anchoredPosition; hasTarget = true; }
            // Each enable replays the animation from the start.
            t = 0f;
            // Applies the start state at once, so the first frame is already transparent and
            // offset.
            Step(0f);
        }

        void Update()
        {
            // Once finished, Update stops writing alpha and position.
            if (t >= Delay + Duration) return;
            t += Time.unscaledDeltaTime;
            // During Delay the numerator is negative and clamps to 0, so the object stays hidden.
            // With Delay 0.2, Duration 0.6 and t = 0.5, p = 0.5 and e = 0.875.
            Step(Mathf.Clamp01((t - Delay) / Duration));
        }

        void Step(float p)
        {
            float e = 1f - Mathf.Pow(1f - p, 3f); // ease out cubic
            group.alpha = e;
            // Under a LayoutGroup the layout owns the position, so only the fade runs.
            if (transform.parent == null || transform.parent.GetComponent<UnityEngine.UI.LayoutGroup>() == null)
                rect.anchoredPosition = target + From * (1f - e);
        }

        /// <summary>
        /// AddComponent runs OnEnable immediately on an active object. The rest position is
        /// captured there, and Delay and Duration are read later in Update.
        /// </summary>
        public static void Add(Component c, float delay, float duration = 0.6f, Vector2? from = null)
        {
            var f = c.gameObject.AddComponent<FadeSlideIn>();
            f.Delay = delay;
            f.Duration = duration;
            if (from.HasValue) f.From = from.Value;
        }
    }

    /// <summary>A few slow-drifting motes behind the title-screen panel.</summary>
    public class UIDust : MonoBehaviour
    {
        struct Mote
        {
            /// <summary>
            /// Only the referenced RectTransform and Image change after spawn; the struct's number
            /// fields stay fixed.
            /// </summary>
            public RectTransform r;
            public Image img;
            public float speed, phase, size, drift;
        }

        readonly List<Mote> motes = new List<Mote>();

        public static UIDust Create(Transform parent, int count)
        {
            // A full-size child holds the motes, and its rect bounds the respawn.
            var area = UIKit.NewRect("Dust", parent);
            UIKit.Stretch(area);
            var d = area.gameObject.AddComponent<UIDust>();
            d.area = area;
            // The first batch is scattered over the whole area instead of starting at the bottom.
            for (int i = 0; i < count; i++) d.Spawn(true);
            return d;
        }

        RectTransform area;

        void Spawn(bool anywhere)
        {
            var img = UIKit.NewRect("Mote", area).gameObject.AddComponent<Image>();
            img.sprite = ModernAssets.SoftDot;
            img.raycastTarget = false;
            var m = new Mote
            {
                r = img.rectTransform, img = img,
                speed = UnityEngine.Random.Range(6f, 22f),
                phase = UnityEngine.Random.value * 10f,
                size = UnityEngine.Random.Range(3f, 9f),
                drift = UnityEngine.Random.Range(-6f, 6f)
            };
            m.r.anchorMin = m.r.anchorMax = Vector2.zero;
            m.r.sizeDelta = Vector2.one * m.size;
            // Spawn uses fixed 1920×1080 ranges, while respawning uses the area's actual size.
            m.r.anchoredPosition = new Vector2(UnityEngine.Random.Range(0f, 1920f),
                                               anywhere ? UnityEngine.Random.Range(0f, 1080f) : -10f);
            motes.Add(m);
        }

        void Update()
        {
            var limit = area.rect.size;
            float dt = Time.unscaledDeltaTime;
            float time = Time.unscaledTime;
            for (int i = 0; i < motes.Count; i++)
            {
                var m = motes[i];
                // A mote rises at speed units/s, drifts sideways, and wobbles by a further ±4
                // units/s along a sine.
                var p = m.r.anchoredPosition + new Vector2(m.drift + Mathf.Sin(time * 0.4f + m.phase) * 4f, m.speed) * dt;
                // After passing 10 units above the top, a mote reappears 10 below the bottom at a
                // random x.
                if (p.y > limit.y + 10f) p = new Vector2(UnityEngine.Random.Range(0f, limit.x), -10f);
                m.r.anchoredPosition = p;

                // Each mote twinkles on its own phase, with alpha between 0.12 and 0.40.
                float a = 0.5f + 0.5f * Mathf.Sin(time * 1.3f + m.phase * 3f);
                m.img.color = new Color(1f, 0.97f, 0.9f, 0.12f + 0.28f * a);
            }
        }
    }

    /// <summary>Barely-there breathing on a logo diamond.</summary>
    public class Breathe : MonoBehaviour
    {
        [NonSerialized]
        public float Amount = 0.012f;
        [NonSerialized]
        public float Speed = 0.8f;

        void Update()
        {
            // Scale swings within 1 ± Amount. At Speed 0.8 one cycle takes 2π/0.8 ≈ 7.9 s.
            transform.localScale = Vector3.one * (1f + Mathf.Sin(Time.unscaledTime * Speed) * Amount);
        }
    }
}
