/*
 * Builds the game's menus and HUD out of Unity UI objects, each one a RectTransform child made by
 * NewRect and then given an Image, Text, layout or selectable component. Every builder reads
 * Modern at the moment it runs, so a control keeps the look it was built with even if the mode
 * changes later. The larger pieces are made from the smaller ones: Box, Window, Button, Input and
 * Slider all call Panel and Label, and they call Bevel for the classic edges or ModernAssets
 * sprites and effects for the modern look. Size writes both a LayoutElement and sizeDelta, so a
 * control keeps its size whether or not its parent runs a layout group. Select acts only after
 * EnsureEventSystem has given the scene an event system.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace NewLabyrinth
{
    /// <summary>
    /// Builds the menus and the HUD in the current look: Modern (ModernAssets' type, glow and
    /// selection effects) or the classic grey window style with bevelled edges and a title bar.
    /// </summary>
    public static class UIKit
    {
        /// <summary>
        /// This is read again on each use, so controls that already exist are not restyled when
        /// GameSettings.Mode changes.
        /// </summary>
        public static bool Modern => GameSettings.Mode == GraphicsMode.Modern;

        // The classic window face and its dark text.
        public static readonly Color Face = new Color(0.75f, 0.75f, 0.75f);
        public static readonly Color TextDark = new Color(0.05f, 0.05f, 0.05f);
        static readonly Color TitleBar = new Color(0f, 0f, 0.5f);

        /// <summary>
        /// These three colours follow the mode, so labels built without an explicit colour get
        /// ModernAssets.Text in the modern look and the dark classic text otherwise.
        /// </summary>
        public static Color TextColor => Modern ? ModernAssets.Text : TextDark;
        public static Color MutedColor => Modern ? ModernAssets.Dim : new Color(0.3f, 0.3f, 0.3f);
        public static Color AccentColor => Modern ? ModernAssets.Text : TitleBar;

        /// <summary>A screen-space canvas scaled from 1920x1080; a higher order draws on top.</summary>
        public static Canvas CreateCanvas(string name, int order)
        {
            // Passing typeof(RectTransform) makes the object with a RectTransform from the start,
            // which the canvas and UI children need for their layout.
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = go.AddComponent<CanvasScaler>();
            // With ScaleWithScreenSize and a match of 0.5, Unity averages the width and height
            // ratios logarithmically, so a 3840x1080 screen (ratios 2 and 1) scales the UI by
            // about 1.41 rather than 2 or 1.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            // Without a GraphicRaycaster, pointer clicks would never reach the buttons, fields and
            // sliders on this canvas.
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        /// <summary>One event system per scene, with the input system's UI module and the
        /// keyboard focus keeper.</summary>
        public static void EnsureEventSystem()
        {
            // The early return keeps a single event system, so calling this again in the same
            // scene does nothing.
            if (EventSystem.current != null) return;
            var go = new GameObject("EventSystem");
            go.AddComponent<EventSystem>();
            go.AddComponent<InputSystemUIInputModule>();
            go.AddComponent<MenuFocus>();
        }

        public static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = 5; // UI
            // With worldPositionStays false, the anchors and offsets set afterwards are measured
            // in the parent's space and are not recomputed to keep a world position.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        /// <summary>Fills the parent, kept `inset` units inside each edge.</summary>
        public static void Stretch(RectTransform rt, float inset = 0f)
        {
            // Anchors from (0,0) to (1,1) tie the rect to the parent's corners; the offsets then
            // pull it inward, so an inset of 10 inside a 200x100 parent gives 180x80.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }

        public static void Center(RectTransform rt, Vector2 size, Vector2 position)
        {
            // When the anchors sit together at the centre, sizeDelta is the rect's actual size and
            // anchoredPosition runs from the parent's centre to this rect's centre.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = position;
        }

        /// <summary>The preferred size inside a layout group; a negative side is left as it is.</summary>
        public static LayoutElement Size(Component c, float width, float height)
        {
            // An existing LayoutElement is reused, so calling Size again overwrites the preferred
            // sizes instead of adding a second element.
            var element = c.GetComponent<LayoutElement>() ?? c.gameObject.AddComponent<LayoutElement>();
            var rt = (RectTransform)c.transform;
            // sizeDelta is set as well, so the size also holds under a parent with no layout
            // group; a side passed as -1, as Row does for width, keeps its earlier value.
            if (width >= 0f) { element.preferredWidth = width; rt.sizeDelta = new Vector2(width, rt.sizeDelta.y); }
            if (height >= 0f) { element.preferredHeight = height; rt.sizeDelta = new Vector2(rt.sizeDelta.x, height); }
            return element;
        }

        public static VerticalLayoutGroup Column(Transform parent, float spacing, TextAnchor alignment)
        {
            // The group goes on the parent itself, not on a new child, so the parent's existing
            // children become the column.
            var column = parent.gameObject.AddComponent<VerticalLayoutGroup>();
            column.spacing = spacing;
            column.childAlignment = alignment;
            // Controlling the size without forcing expansion gives each child its preferred size
            // from the LayoutElement that Size wrote, without stretching it to fill the column.
            column.childControlWidth = column.childControlHeight = true;
            column.childForceExpandWidth = column.childForceExpandHeight = false;
            return column;
        }

        public static HorizontalLayoutGroup Row(Transform parent, float spacing, float height)
        {
            // A row is a new child with a fixed height and no set width, so in a column its width
            // comes from the layout.
            var rt = NewRect("Row", parent);
            Size(rt, -1f, height);
            var row = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = spacing;
            row.childAlignment = TextAnchor.MiddleLeft;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            return row;
        }

        public static Image Panel(Transform parent, string name, Color color)
        {
            var image = NewRect(name, parent).gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>A framed box: raised, or sunken like a value field.</summary>
        public static Image Box(Transform parent, string name, bool sunken)
        {
            if (Modern)
            {
                // In the modern look, a box is translucent black with a faint white outline, and a
                // sunken box is a little darker at 0.45 alpha against 0.35.
                var box = Panel(parent, name, new Color(0f, 0f, 0f, sunken ? 0.45f : 0.35f));
                box.gameObject.AddComponent<Outline>().effectColor = new Color(1f, 1f, 1f, 0.12f);
                return box;
            }
            var classic = Panel(parent, name, sunken ? Color.white : Face);
            // A sunken box is white with its bevel reversed, which gives the inset look of a value
            // field.
            Bevel(classic, !sunken, 2f);
            return classic;
        }

        /// <summary>Classic 3D edges: light above and left, dark below and right (the other way
        /// round when sunken).</summary>
        public static void Bevel(Image image, bool raised, float thickness)
        {
            Color light = Color.white, dark = new Color(0.4f, 0.4f, 0.4f);
            void Edge(string name, Vector2 min, Vector2 max, Vector2 size, Color color)
            {
                var edge = Panel(image.transform, name, color);
                // The edges are drawn over the image but take no raycasts, so a click on the
                // border still lands on the image's own control.
                edge.raycastTarget = false;
                var rt = edge.rectTransform;
                rt.anchorMin = min;
                rt.anchorMax = max;
                // The pivot sits at the min corner and the position is zero, so each strip starts
                // at that corner and grows inward. The top strip, for example, spans the full
                // width with anchors (0,1) to (1,1) and runs thickness units down from the top
                // edge.
                rt.pivot = new Vector2(min.x, min.y);
                rt.sizeDelta = size;
                rt.anchoredPosition = Vector2.zero;
            }
            // Top and left are added first, so the bottom and right strips draw over them where
            // the corners overlap.
            Edge("Bevel Top", new Vector2(0f, 1f), Vector2.one, new Vector2(0f, thickness), raised ? light : dark);
            Edge("Bevel Left", Vector2.zero, new Vector2(0f, 1f), new Vector2(thickness, 0f), raised ? light : dark);
            Edge("Bevel Bottom", Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, thickness), raised ? dark : light);
            Edge("Bevel Right", new Vector2(1f, 0f), Vector2.one, new Vector2(thickness, 0f), raised ? dark : light);
        }

        /// <summary>A soft halo around a graphic, at the given strength.</summary>
        public static void Glow(Graphic graphic, float strength)
        {
            // Each call adds another Outline, so glowing the same graphic twice stacks two halos.
            // The 4-unit distance offsets the copy 4 units on each axis.
            var glow = graphic.gameObject.AddComponent<Outline>();
            var c = ModernAssets.GlowColor;
            glow.effectColor = new Color(c.r, c.g, c.b, strength);
            glow.effectDistance = new Vector2(4f, 4f);
        }

        /// <summary>A centred window with its title; returns the area for its contents and
        /// gives the window itself as `window`.</summary>
        public static RectTransform Window(Transform parent, string title, Vector2 size, out RectTransform window)
        {
            window = NewRect("Window " + title, parent);
            Center(window, size, Vector2.zero);
            // The contents are kept inside the window's edges and below its title.
            Vector2 offsetMin, offsetMax;
            if (Modern)
            {
                window.gameObject.AddComponent<Image>().color = new Color(0.02f, 0.02f, 0.03f, 0.82f);
                // The modern title is upper-cased and letter-spaced, set in a band 90 units high
                // whose top is 20 below the window's top edge, so the band ends 110 units down.
                var heading = Heading(window, title.ToUpperInvariant(), 44, TextAnchor.MiddleCenter, ModernAssets.Text, 10f);
                var hr = heading.rectTransform;
                hr.anchorMin = new Vector2(0f, 1f);
                hr.anchorMax = Vector2.one;
                hr.pivot = new Vector2(0.5f, 1f);
                hr.sizeDelta = new Vector2(0f, 90f);
                hr.anchoredPosition = new Vector2(0f, -20f);
                // The divider, 60% of the window's width, sits 116 units from the top, just under
                // the heading band, and the content area below starts 136 units down with 40 units
                // of side margin.
                var divider = Divider(window, size.x * 0.6f);
                divider.anchorMin = divider.anchorMax = divider.pivot = new Vector2(0.5f, 1f);
                divider.anchoredPosition = new Vector2(0f, -116f);
                (offsetMin, offsetMax) = (new Vector2(40f, 32f), new Vector2(-40f, -136f));
            }
            else
            {
                var face = window.gameObject.AddComponent<Image>();
                face.color = Face;
                // The classic window has its own bevel plus a navy title bar, so its outline takes
                // two calls.
                Bevel(face, true, 3f);
                var bar = Panel(window, "Title Bar", TitleBar);
                var br = bar.rectTransform;
                br.anchorMin = new Vector2(0f, 1f);
                br.anchorMax = Vector2.one;
                br.pivot = new Vector2(0.5f, 1f);
                // A stretched width with sizeDelta.x of -12 makes the bar 12 units narrower,
                // leaving 6 on each side. Placed 6 units down and 44 high, it ends 50 units from
                // the top, and the content then starts at 62.
                br.sizeDelta = new Vector2(-12f, 44f);
                br.anchoredPosition = new Vector2(0f, -6f);
                var caption = Label(bar.transform, title, 26, TextAnchor.MiddleLeft, Color.white, FontStyle.Bold);
                Stretch(caption.rectTransform, 0f);
                // The caption fills the bar except for 12 units of padding on the left.
                caption.rectTransform.offsetMin = new Vector2(12f, 0f);
                (offsetMin, offsetMax) = (new Vector2(16f, 16f), new Vector2(-16f, -62f));
            }
            var body = NewRect("Content", window);
            // The content rect first fills the window and then takes the mode's offsets, which
            // keep it inside the edges and below the title.
            Stretch(body);
            body.offsetMin = offsetMin;
            body.offsetMax = offsetMax;
            return body;
        }

        public static Text Label(Transform parent, string text, int size, TextAnchor alignment = TextAnchor.MiddleLeft,
            Color? color = null, FontStyle style = FontStyle.Normal)
        {
            var label = NewRect("Label", parent).gameObject.AddComponent<Text>();
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            label.color = color ?? TextColor;
            label.fontStyle = style;
            label.font = Modern ? ModernAssets.Body : null;
            // Labels take no raycasts, so clicks pass through them to the button or field
            // underneath.
            label.raycastTarget = false;
            // Text wraps at the rect's width and may run past its bottom instead of being cut off.
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            return label;
        }

        /// <summary>A letter-spaced heading; its LetterSpacing can be animated afterwards.</summary>
        public static Text Heading(Transform parent, string text, int size, TextAnchor alignment, Color color, float spacing)
        {
            var heading = Label(parent, text, size, alignment, color);
            heading.font = ModernAssets.Heading;
            // Headings never wrap, so widening their letter spacing cannot push words onto a
            // second line.
            heading.horizontalOverflow = HorizontalWrapMode.Overflow;
            heading.gameObject.AddComponent<LetterSpacing>().Spacing = spacing;
            return heading;
        }

        /// <summary>A menu button; a press plays the click and runs onClick.</summary>
        public static UnityEngine.UI.Button Button(Transform parent, string label, UnityAction onClick, float width,
            float height = 64f, int fontSize = 30)
        {
            var rt = NewRect(label, parent);
            Size(rt, width, height);
            var image = rt.gameObject.AddComponent<Image>();
            var button = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
            button.targetGraphic = image;
            // The click sound plays before the callback, and a null onClick still plays it.
            button.onClick.AddListener(() =>
            {
                AudioManager.Play(Sfx.Click);
                onClick?.Invoke();
            });
            if (Modern)
            {
                // A clear hit area; the label and its selection effect carry the look.
                image.color = new Color(0f, 0f, 0f, 0f);
                // With Transition.None, the button tints nothing; the MenuItemFx added below is
                // given the label instead.
                button.transition = Selectable.Transition.None;
                var text = Label(rt, label.ToUpperInvariant(), fontSize, TextAnchor.MiddleCenter, ModernAssets.Text);
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.gameObject.AddComponent<LetterSpacing>().Spacing = 4f;
                Stretch(text.rectTransform);
                rt.gameObject.AddComponent<MenuItemFx>().Init(text);
                return button;
            }
            image.color = Face;
            Bevel(image, true, 2f);
            Stretch(Label(rt, label, fontSize, TextAnchor.MiddleCenter, TextDark).rectTransform);
            return button;
        }

        public static InputField Input(Transform parent, string value, float width, int fontSize, int maxChars)
        {
            var rt = NewRect("Input", parent);
            Size(rt, width, 52f);
            var image = rt.gameObject.AddComponent<Image>();
            image.color = Modern ? new Color(1f, 1f, 1f, 0.08f) : Color.white;
            if (!Modern) Bevel(image, false, 2f);
            var text = Label(rt, value, fontSize, TextAnchor.MiddleLeft, Modern ? ModernAssets.Text : TextDark);
            Stretch(text.rectTransform, 10f);
            // With rich text off, typed angle brackets show as they are and are not read as
            // markup.
            text.supportRichText = false;
            var field = rt.gameObject.AddComponent<InputField>();
            field.targetGraphic = image;
            field.textComponent = text;
            // The limit is set before the text, so a starting value longer than maxChars is cut to
            // fit. A limit of 0 means no limit in Unity's InputField.
            field.characterLimit = maxChars;
            field.text = value;
            return field;
        }

        /// <summary>A 0..1 slider; onChange hears every change after the first value.</summary>
        public static UnityEngine.UI.Slider Slider(Transform parent, float value, UnityAction<float> onChange, float width)
        {
            var rt = NewRect("Slider", parent);
            Size(rt, width, 40f);
            var track = Panel(rt, "Track", Modern ? new Color(1f, 1f, 1f, 0.15f) : Color.white);
            Stretch(track.rectTransform);
            // Insetting the track by 14 units top and bottom inside the 40-unit slider leaves a
            // 12-unit strip, while the 36-unit handle nearly fills the full height.
            track.rectTransform.offsetMin = new Vector2(0f, 14f);
            track.rectTransform.offsetMax = new Vector2(0f, -14f);
            if (!Modern) Bevel(track, false, 2f);
            var fill = Panel(rt, "Fill", Modern ? ModernAssets.Text : TitleBar);
            fill.raycastTarget = false;
            var handle = Panel(rt, "Handle", Modern ? ModernAssets.Text : Face);
            handle.rectTransform.sizeDelta = new Vector2(18f, 36f);
            if (Modern) handle.sprite = ModernAssets.Diamond;
            else Bevel(handle, true, 2f);
            var slider = rt.gameObject.AddComponent<UnityEngine.UI.Slider>();
            slider.targetGraphic = handle;
            // Unity's Slider moves the fill's and the handle's anchors as the value changes, so
            // neither needs a position here.
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // The value is set before the listener is added, so the starting value does not call
            // onChange.
            slider.value = value;
            slider.onValueChanged.AddListener(onChange);
            return slider;
        }

        /// <summary>A hairline that fades out both ways from a diamond at its centre.</summary>
        public static RectTransform Divider(Transform parent, float width)
        {
            var divider = NewRect("Divider", parent);
            divider.sizeDelta = new Vector2(width, 2f);
            foreach (float side in new[] { -1f, 1f })
            {
                var line = Panel(divider, side < 0 ? "Left" : "Right", new Color(1f, 1f, 1f, 0.6f));
                line.sprite = ModernAssets.LineFade;
                line.raycastTarget = false;
                var r = line.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.pivot = new Vector2(0f, 0.5f);
                // Each half runs from 10 units off centre out to the end. For width 600, each line
                // is 290 long, covering 10 to 300 on its side, and the 10-unit diamond covers the
                // middle 10 of the 20-unit gap.
                r.sizeDelta = new Vector2(width * 0.5f - 10f, 2f);
                r.anchoredPosition = new Vector2(side * 10f, 0f);
                // A pivot on the left edge and an x scale of -1 mirror the left half, so the fade
                // sprite thins outward on both sides.
                r.localScale = new Vector3(side, 1f, 1f);
            }
            var gem = Panel(divider, "Diamond", Color.white);
            gem.sprite = ModernAssets.Diamond;
            gem.raycastTarget = false;
            Center(gem.rectTransform, new Vector2(10f, 10f), Vector2.zero);
            return divider;
        }

        /// <summary>Selects a control for keyboard focus; null clears the selection.</summary>
        public static void Select(GameObject go)
        {
            // Without an event system this does nothing, so selecting before EnsureEventSystem has
            // run is silently lost.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(go);
        }

        /// <summary>Fades the children in one after another, `step` seconds apart.</summary>
        public static void StaggerIn(Transform parent, float delay, float step)
        {
            int i = 0;
            // Children run in hierarchy order, and i++ counts from 0, so a delay of 0.2 with a
            // step of 0.1 gives 0.2, 0.3 and 0.4 to the first three.
            foreach (Transform child in parent) FadeSlideIn.Add(child, delay + step * i++);
        }

        /// <summary>Whole seconds as mm:ss.</summary>
        public static string FormatTime(float seconds)
        {
            // Fractions are dropped and negatives become 0, so 125.9 gives "02:05" and -3 gives
            // "00:00". Minutes are not capped, so 6000 seconds gives "100:00".
            int s = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return $"{s / 60:00}:{s % 60:00}";
        }
    }
}
