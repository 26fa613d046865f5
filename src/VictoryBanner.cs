/*
 * Shows a victory message in one of two styles, chosen by UIKit.Modern. Create attaches the
 * component to a stretched root on the canvas, and Show then builds everything under a single
 * Content holder. In the classic style it is a static alert whose OK button calls Hide; in the
 * modern style a coroutine animates for 3.8 seconds and then calls Hide itself. Hide stops the
 * coroutine before destroying the holder, so no frame writes to destroyed images.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace NewLabyrinth
{
    // One victory message system: Classic = a small alert window with an OK button; Modern = a
    // cinematic fade-in (glow, rays, headline settling into place) that holds ~3s then fades away.
    public class VictoryBanner : MonoBehaviour
    {
        /// <summary>
        /// Handle of the running Modern coroutine, or null when none runs.
        /// </summary>
        Coroutine running;
        /// <summary>
        /// Holder of everything Show builds, so destroying it removes the whole banner.
        /// </summary>
        GameObject content;

        public static VictoryBanner Create(Transform canvas)
        {
            RectTransform root = UIKit.NewRect("Victory", canvas);
            UIKit.Stretch(root);
            return root.gameObject.AddComponent<VictoryBanner>();
        }

        public void Show(string title, string subtitle)
        {
            // Clears any earlier banner first, so repeated calls neither stack windows nor leave
            // an old coroutine animating.
            Hide();
            RectTransform holder = UIKit.NewRect("Content", transform);
            content = holder.gameObject;
            UIKit.Stretch(holder);
            if (UIKit.Modern)
                running = StartCoroutine(Modern(title, subtitle));
            else
                BuildAlert(title, subtitle);
        }

        /// <summary>
        /// Nulls both fields, so a second call, such as the coroutine ending after the OK button,
        /// does nothing.
        /// </summary>
        public void Hide()
        {
            if (running != null)
                StopCoroutine(running);
            running = null;
            if (content != null)
                Destroy(content);
            content = null;
        }

        // The alert window with a smiley icon, kept for the Classic style.
        void BuildAlert(string title, string subtitle)
        {
            RectTransform banner = UIKit.Window(content.transform, "New Labyrinth 3D", new Vector2(640, 250), out RectTransform body);
            Image close = UIKit.Panel(body, "Close", UIKit.Face);
            UIKit.Bevel(close, true, 2f);
            RectTransform cr = close.rectTransform;
            // Pivot and anchors at the top-right corner; the negative offset moves the box inward.
            cr.pivot = cr.anchorMax = cr.anchorMin = new Vector2(1, 1);
            cr.sizeDelta = new Vector2(34, 30);
            cr.anchoredPosition = new Vector2(-12, -13);
            UIKit.Stretch(UIKit.Label(close.transform, "x", 24, TextAnchor.MiddleCenter, UIKit.TextDark, FontStyle.Bold).rectTransform);

            RawImage icon = UIKit.NewRect("Icon", banner).gameObject.AddComponent<RawImage>();
            icon.texture = TextureLibrary.Sprite("smiley");
            icon.raycastTarget = false;
            RectTransform ir = icon.rectTransform;
            ir.pivot = ir.anchorMax = ir.anchorMin = new Vector2(0, 1);
            ir.sizeDelta = new Vector2(72, 72);
            ir.anchoredPosition = new Vector2(16, -10);

            // A null or empty subtitle shows the title alone; otherwise it becomes a second line.
            string text = string.IsNullOrEmpty(subtitle) ? title : title + "\n" + subtitle;
            RectTransform tr = UIKit.Label(banner, text, 28, TextAnchor.MiddleLeft, UIKit.TextDark).rectTransform;
            // The label fills the top 65% of the window, and its left inset of 110 clears the
            // 72-pixel icon placed at x 16.
            tr.anchorMin = new Vector2(0, 0.35f);
            tr.anchorMax = new Vector2(1, 1);
            tr.offsetMin = new Vector2(110, 0);
            tr.offsetMax = new Vector2(-10, 0);

            RectTransform ok = (RectTransform)UIKit.Button(banner, "OK", Hide, 150, 48, 26).transform;
            // Anchored to the bottom centre, 4 pixels above the window's lower edge.
            ok.pivot = ok.anchorMax = ok.anchorMin = new Vector2(0.5f, 0f);
            ok.sizeDelta = new Vector2(150, 48);
            ok.anchoredPosition = new Vector2(0, 4);
        }

        // ~3.8s cinematic: soft bloom + sun rays fade in behind a tracked headline that tightens
        // and settles to size, hairline divider draws, sub-title letters, slow burst of gold dots.
        IEnumerator Modern(string title, string subtitle)
        {
            Transform parent = content.transform;
            // The group's alpha drives the final fade-out, and blocksRaycasts false keeps the
            // banner from catching clicks.
            CanvasGroup group = content.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;

            // Bloom and rays start at alpha 0; the loop raises it each frame.
            Image bloom = UIKit.Panel(parent, "Bloom", new Color(1f, 0.93f, 0.75f, 0));
            bloom.sprite = ModernAssets.SoftDot;
            bloom.raycastTarget = false;
            UIKit.Center(bloom.rectTransform, new Vector2(1500, 900), new Vector2(0, 90));

            Image rays = UIKit.Panel(parent, "Rays", new Color(1f, 0.95f, 0.8f, 0));
            rays.sprite = ModernAssets.Rays;
            rays.raycastTarget = false;
            UIKit.Center(rays.rectTransform, new Vector2(1300, 1300), new Vector2(0, 90));

            Text headline = UIKit.Heading(parent, title, 78, TextAnchor.MiddleCenter, ModernAssets.Text, 44f);
            UIKit.Center(headline.rectTransform, new Vector2(1800, 120), new Vector2(0, 120));
            LetterSpacing tracking = headline.GetComponent<LetterSpacing>();

            RectTransform divider = UIKit.Divider(parent, 760);
            // Centred 48 pixels above the middle, between the headline at 120 and the subtitle at
            // 4.
            divider.anchorMin = divider.anchorMax = divider.pivot = new Vector2(0.5f, 0.5f);
            divider.anchoredPosition = new Vector2(0, 48);

            Text sub = null;
            if (!string.IsNullOrEmpty(subtitle))
            {
                sub = UIKit.Label(parent, subtitle.ToUpperInvariant(), 26, TextAnchor.MiddleCenter,
                    ModernAssets.Text, FontStyle.Normal);
                // Overflow keeps the widely spaced subtitle on one line instead of wrapping it.
                sub.horizontalOverflow = HorizontalWrapMode.Overflow;
                sub.gameObject.AddComponent<LetterSpacing>().Spacing = 6f;
                UIKit.Center(sub.rectTransform, new Vector2(1400, 50), new Vector2(0, 4));
            }

            var sparks = Burst(parent, 36);
            const float total = 3.8f;
            // Time accumulates frame by frame, and every value below is computed from t alone.
            for (float t = 0f; t < total; t += Time.deltaTime)
            {
                // The headline and glow reach full strength at 0.9 s; at t = 0.45, Ease(0.5) gives
                // 0.875.
                float ease = Ease(t / 0.9f);
                // Fade stays 1 until 3.1 s, then falls linearly to 0 at 3.8 s; at t = 3.45 it is
                // 0.5.
                float fade = t > total - 0.7f ? 1f - (t - (total - 0.7f)) / 0.7f : 1f;

                // A 0.05 sine pulse at 3 rad/s rides on a steady 0.22 alpha.
                bloom.color = new Color(1f, 0.93f, 0.75f, 0.22f * ease * fade +
                    0.05f * Mathf.Sin(t * 3f) * ease);
                bloom.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.6f, 1f, ease);
                rays.color = new Color(1f, 0.95f, 0.8f, 0.16f * ease * fade);
                // The rays turn 9 degrees per second.
                rays.rectTransform.localRotation = Quaternion.Euler(0, 0, t * 9f);

                headline.color = new Color(1, 1, 1, ease) * ModernAssets.Text;
                headline.rectTransform.localScale = Vector3.one * Mathf.Lerp(1.08f, 1f, ease);
                tracking.Spacing = Mathf.Lerp(44f, 14f, ease);
                // Marks the headline's mesh dirty so it is regenerated with this frame's spacing
                // and colour.
                headline.SetVerticesDirty();

                // The divider draws from 0.35 s to 1.15 s; earlier times clamp to 0, leaving it
                // zero-width and invisible.
                float line = Ease((t - 0.35f) / 0.8f);
                divider.localScale = new Vector3(line, 1, 1);
                foreach (Image seg in divider.GetComponentsInChildren<Image>())
                {
                    Color c = seg.color; c.a = line; seg.color = c;
                }

                // The subtitle fades in between 0.6 s and 1.2 s, up to 0.75 alpha.
                if (sub != null)
                    sub.color = new Color(ModernAssets.Text.r, ModernAssets.Text.g, ModernAssets.Text.b,
                        0.75f * Ease((t - 0.6f) / 0.6f));

                UpdateBurst(sparks, t);

                group.alpha = fade;
                yield return null;
            }
            // Removes the banner once the loop ends.
            Hide();
        }

        /// <summary>
        /// Cubic ease-out: the input is clamped to 0–1, rises fast and then slows, so 0.5 maps to
        /// 0.875.
        /// </summary>
        static float Ease(float x)
        {
            x = Mathf.Clamp01(x);
            return 1f - Mathf.Pow(1f - x, 3f);
        }

        struct Spark
        {
            public RectTransform r;
            public Image img;
            public Vector2 velocity;
            public float size, delay;
        }

        /// <summary>
        /// Each spark starts invisible at the headline position (0, 110) with a random direction.
        /// Its vertical part is squashed to 0.6, giving an elliptical spread, with speed 180–520,
        /// size 6–16 and start delay 0.1–0.35 s.
        /// </summary>
        static System.Collections.Generic.List<Spark> Burst(Transform parent, int count)
        {
            var sparks = new System.Collections.Generic.List<Spark>();
            for (int i = 0; i < count; i++)
            {
                Image img = UIKit.NewRect("Spark", parent).gameObject.AddComponent<Image>();
                img.sprite = ModernAssets.SoftDot;
                img.raycastTarget = false;
                float angle = UnityEngine.Random.value * Mathf.PI * 2f;
                float speed = UnityEngine.Random.Range(180f, 520f);
                var spark = new Spark
                {
                    r = img.rectTransform,
                    img = img,
                    velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.6f) * speed,
                    size = UnityEngine.Random.Range(6f, 16f),
                    delay = UnityEngine.Random.Range(0.1f, 0.35f)
                };
                sparks.Add(spark);
                // Setting this up after Add still works because r and img are references shared
                // with the stored copy.
                spark.r.anchorMin = spark.r.anchorMax = new Vector2(0.5f, 0.5f);
                spark.r.sizeDelta = Vector2.one * spark.size;
                spark.r.anchoredPosition = new Vector2(0, 110);
                img.color = new Color(1, 1, 1, 0);
            }
            return sparks;
        }

        /// <summary>
        /// Positions come straight from t rather than per-frame state, so frame rate causes no
        /// drift.
        /// </summary>
        static void UpdateBurst(System.Collections.Generic.List<Spark> sparks, float t)
        {
            foreach (var s in sparks)
            {
                float local = t - s.delay;
                if (local < 0f) continue;
                // This is the travelled distance under exponentially decaying speed, which
                // approaches 1/2.2 ≈ 0.45. A spark at speed 520 therefore ends about 236 pixels
                // out, plus a steady upward drift of 20 pixels per second.
                float eased = (1f - Mathf.Exp(-local * 2.2f)) / 2.2f;
                s.r.anchoredPosition = new Vector2(0, 110) + s.velocity * eased +
                                      Vector2.up * (local * 20f);
                // Each spark fades linearly from 0.9 alpha to 0 over 1.8 s after its delay.
                float alpha = Mathf.Clamp01(1f - local / 1.8f);
                s.img.color = new Color(1f, 0.96f, 0.85f, alpha * 0.9f);
            }
        }
    }
}
