/*
 * Builds and runs the options screen, where each row pairs a function that shows a GameSettings
 * value with an action that steps or sets it. Create builds the layout once, modern or classic
 * depending on UIKit.Modern, and leaves the object inactive until Show turns it on and picks the
 * focused control. While the menu is active, LateUpdate rewrites every registered value label and
 * the mode description from their functions, so a change made by one row shows on the others.
 * LateUpdate also stores the focused row's name in a static field that Show reads. Close is
 * reached from the OK/Back button, escape or gamepad east; it clears that name, plays the title
 * track, hides the menu and invokes the callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace NewLabyrinth
{
    /// <summary>Graphics mode, labyrinth size, floor count and textures (built-in or custom).</summary>
    public class OptionsMenu : MonoBehaviour
    {
        /// <summary>
        /// Label and text-source pairs filled by Selector and CycleRow and rewritten in LateUpdate,
        /// so a value changed through another path, such as a size list that depends on the mode,
        /// still appears without its own refresh.
        /// </summary>
        private readonly List<(Text text, Func<string> value)> liveValues = new List<(Text, Func<string>)>();

        /// <summary>
        /// Invoked last in Close, after the menu is hidden.
        /// </summary>
        private Action onClose;
        /// <summary>
        /// Default focus target for Show; when it is null, Show activates the menu but selects
        /// nothing.
        /// </summary>
        private Selectable firstControl;
        private Text modeInfo;
        /// <summary>
        /// True only in the modern layout, so LateUpdate upper-cases the description the same way
        /// BuildModern first set it.
        /// </summary>
        private bool modeInfoCaps;

        /// <summary>Name of the options row to refocus when the menu is shown again.</summary>
        private static string lastRow;

        /// <summary>
        /// Shared by every modern row and by both window widths, classic included.
        /// </summary>
        private const float ModernRowWidth = 1180f;

        /// <summary>
        /// Returns the menu already built but inactive; the caller must call Show to display it.
        /// Build runs before SetActive(false), so every row exists when Show first searches the
        /// hierarchy.
        /// </summary>
        public static OptionsMenu Create(Transform canvas, Action onClose)
        {
            var rt = UIKit.NewRect("Options", canvas);
            UIKit.Stretch(rt);
            var menu = rt.gameObject.AddComponent<OptionsMenu>();
            menu.onClose = onClose;
            menu.Build();
            rt.gameObject.SetActive(false);
            return menu;
        }

        /// <summary>
        /// Activates the menu, sets MenuFocus.Fallback to the first control, then selects either
        /// that control or the first Selectable under the remembered row.
        /// </summary>
        public void Show()
        {
            gameObject.SetActive(true);
            if (firstControl == null) return;
            // Focus starts on the first control, or on the row that was focused last.
            MenuFocus.Fallback = firstControl.gameObject;
            GameObject start = firstControl.gameObject;
            if (lastRow != null)
            {
                // The menu is active here, so the search covers the active descendants. The first
                // transform whose name equals the remembered "Row ..." name wins.
                foreach (var t in GetComponentsInChildren<Transform>())
                    if (t.name == lastRow)
                    {
                        // GetComponentInChildren checks the row object itself first, so a modern
                        // row yields its own row Button. A classic row yields the first Selectable
                        // found under it.
                        var sel = t.GetComponentInChildren<Selectable>();
                        if (sel != null) start = sel.gameObject;
                        break;
                    }
                lastRow = null;   // the remembered row is used once per reopen
            }
            UIKit.Select(start);
        }

        /// <summary>
        /// Runs only while the menu is active. Value sources are called every frame, and a label is
        /// written only when its text differs.
        /// </summary>
        private void LateUpdate()
        {
            foreach (var (text, value) in liveValues)
            {
                var s = value();
                // The null check skips labels whose objects have been destroyed.
                if (text != null && text.text != s) text.text = s;
            }
            if (modeInfo != null)
            {
                var next = modeInfoCaps ? ModeDescription().ToUpperInvariant() : ModeDescription();
                if (modeInfo.text != next) modeInfo.text = next;
            }

            // Remember the row, for reopening the menu. Cheap — one walk up the hierarchy.
            var es = UnityEngine.EventSystems.EventSystem.current;
            var cur = es != null ? es.currentSelectedGameObject : null;
            // Walks up from the selected object and stops at the menu root. The nearest ancestor
            // named "Row ..." is stored, so focus on a glyph or BROWSE button inside a row still
            // records that row. A selection outside the menu climbs to the scene root and records
            // nothing.
            for (var t = cur != null ? cur.transform : null;
                 t != null && t != transform; t = t.parent)
                if (t.name.StartsWith("Row "))
                {
                    lastRow = t.name;
                    break;
                }
        }

        /// <summary>
        /// Clearing lastRow here means the next Show starts on firstControl unless LateUpdate
        /// records a row again.
        /// </summary>
        private void Close()
        {
            lastRow = null;
            // The menu track returns the instant the window closes.
            AudioManager.PlayTrack(AudioManager.TitleTrack);
            gameObject.SetActive(false);
            onClose?.Invoke();
        }

        private void Build()
        {
            // Both layouts assign firstControl and modeInfo, which Show and LateUpdate rely on.
            if (UIKit.Modern) BuildModern();
            else BuildClassic();
        }

        private void BuildClassic()
        {
            // The classic window is as wide as a modern row and 1040 tall; the out window handle
            // is discarded.
            var window = UIKit.Window(transform, "Options", new Vector2(ModernRowWidth, 1040f), out _);
            UIKit.Column(window, 14f, TextAnchor.UpperCenter);

            // Indexed by (int)GameSettings.Mode, so GraphicsMode values 0 and 1 must map to these
            // names in this order.
            var modes = new[] { "Modern", "Old School" };
            // Adding 2 before the modulo keeps the result non-negative: Mode 0 stepped by -1 gives
            // (0 - 1 + 2) % 2 = 1. The returned "<" button becomes the default focus.
            firstControl = Selector(window, "Graphics",
                () => modes[(int)GameSettings.Mode],
                step => GameSettings.Mode = (GraphicsMode)(((int)GameSettings.Mode + step + 2) % 2));
            Selector(window, "Mode", () => ModeName(GameSettings.GameMode),
                StepMode);
            Selector(window, "Labyrinth Size", () => $"{GameSettings.MazeSize} x {GameSettings.MazeSize}",
                StepSize);
            // Floors runs 1..MaxFloors and wraps both ways. With MaxFloors 5, Floors 1 stepped by
            // -1 gives (0 - 1 + 5) % 5 + 1 = 5, and Floors 5 stepped by +1 gives (4 + 1 + 5) % 5 +
            // 1 = 1.
            Selector(window, "Floors",
                () => GameSettings.Floors == 1 ? "1 floor" : $"{GameSettings.Floors} floors",
                step => GameSettings.Floors = (GameSettings.Floors - 1 + step + GameSettings.MaxFloors) % GameSettings.MaxFloors + 1);

            Selector(window, "Music Track", TrackName, StepTrack);
            Selector(window, "Rats", () => GameSettings.RatCount.ToString(), step =>
            {
                var counts = GameSettings.RatCounts;
                // If the current count is not in RatCounts, the index resets to 0 before stepping,
                // so -1 then lands on the last allowed count.
                int i = Array.IndexOf(counts, GameSettings.RatCount);
                if (i < 0) i = 0;
                GameSettings.RatCount = counts[(i + step + counts.Length) % counts.Length];
            });

            // Each texture row reads and writes its setting only through these closures, so the
            // same row code serves walls, floor and ceiling.
            TextureRow(window, "Wall Texture", () => GameSettings.WallTexture, v => GameSettings.WallTexture = v);
            TextureRow(window, "Floor Texture", () => GameSettings.FloorTexture, v => GameSettings.FloorTexture = v);
            TextureRow(window, "Ceiling Texture", () => GameSettings.CeilingTexture, v => GameSettings.CeilingTexture = v);

            // Volume rows get the value at build time, not a getter, and are not in liveValues;
            // only their own slider updates them.
            VolumeRow(window, "Music Volume", GameSettings.MusicVolume, v => GameSettings.MusicVolume = v);
            VolumeRow(window, "SFX Volume", GameSettings.SfxVolume, v => GameSettings.SfxVolume = v);
            // Built with the current description; LateUpdate keeps it in step when the Mode row
            // changes.
            modeInfo = UIKit.Label(window, ModeDescription(), 22,
                TextAnchor.MiddleCenter, UIKit.MutedColor, FontStyle.Italic);
            UIKit.Size(modeInfo, -1f, 30f);

            var spacer = UIKit.NewRect("Spacer", window);
            // The flexible spacer takes the leftover height, pushing the OK row to the bottom of
            // the window.
            UIKit.Size(spacer, -1f, 10f).flexibleHeight = 1f;
            var actions = UIKit.Row(window, 0f, 60f);
            actions.childAlignment = TextAnchor.MiddleCenter;
            UIKit.Button(actions.transform, "OK", Close, 240f, 60f);
        }

        private void BuildModern()
        {
            // A translucent full-screen panel added before the window, so it draws beneath it and
            // dims the scene.
            UIKit.Stretch(UIKit.Panel(transform, "Dim", new Color(0f, 0f, 0f, 0.35f)).rectTransform);
            var window = UIKit.Window(transform, "Options", new Vector2(ModernRowWidth, 960f), out _);
            var column = UIKit.Column(window, 2f, TextAnchor.UpperCenter);
            column.childAlignment = TextAnchor.UpperCenter;

            var modes = new[] { "Modern", "Old School" };
            // Same wrap-around step as the classic Graphics selector; here the returned row Button
            // becomes the default focus.
            firstControl = CycleRow(window, "Graphics",
                () => modes[(int)GameSettings.Mode],
                step => GameSettings.Mode = (GraphicsMode)(((int)GameSettings.Mode + step + 2) % 2));
            CycleRow(window, "Mode", () => ModeName(GameSettings.GameMode),
                StepMode);
            CycleRow(window, "Labyrinth Size",
                () => $"{GameSettings.MazeSize} × {GameSettings.MazeSize}", StepSize);
            CycleRow(window, "Floors", () => GameSettings.Floors.ToString(),
                step => GameSettings.Floors = (GameSettings.Floors - 1 + step + GameSettings.MaxFloors) % GameSettings.MaxFloors + 1);

            CycleRow(window, "Music Track", TrackName, StepTrack);
            // Rats: a step list over the allowed counts.
            CycleRow(window, "Rats", () => GameSettings.RatCount.ToString(), step =>
            {
                var counts = GameSettings.RatCounts;
                // Mathf.Max maps a missing count (index -1) to 0, matching the classic row.
                int i = Mathf.Max(0, Array.IndexOf(counts, GameSettings.RatCount));
                GameSettings.RatCount = counts[(i + step + counts.Length) % counts.Length];
            });
            ModernTextureRow(window, "Wall Texture", () => GameSettings.WallTexture, v => GameSettings.WallTexture = v);
            ModernTextureRow(window, "Floor Texture", () => GameSettings.FloorTexture, v => GameSettings.FloorTexture = v);
            ModernTextureRow(window, "Ceiling Texture", () => GameSettings.CeilingTexture, v => GameSettings.CeilingTexture = v);

            ModernVolumeRow(window, "Music", () => GameSettings.MusicVolume, v => GameSettings.MusicVolume = v);
            ModernVolumeRow(window, "Sound Effects", () => GameSettings.SfxVolume, v => GameSettings.SfxVolume = v);

            UIKit.Size(UIKit.NewRect("Spacer", window), -1f, 18f);
            UIKit.Button(window, "Back", Close, 400f, 64f);

            // The mode's description — anchored to the bottom-right corner, upper-cased
            // and letter-spaced.
            modeInfo = UIKit.Label(transform, ModeDescription().ToUpperInvariant(), 18,
                TextAnchor.LowerRight, ModernAssets.Dim);
            var infoRt = modeInfo.rectTransform;
            // Pivot and both anchors at (1, 0) pin the label to the bottom-right corner; the
            // anchored position moves it 60 left and 40 up.
            infoRt.pivot = infoRt.anchorMax = infoRt.anchorMin = new Vector2(1f, 0f);
            infoRt.sizeDelta = new Vector2(1200f, 40f);
            infoRt.anchoredPosition = new Vector2(-60f, 40f);
            modeInfo.horizontalOverflow = HorizontalWrapMode.Overflow;
            modeInfo.gameObject.AddComponent<LetterSpacing>().Spacing = 2f;
            // Without this flag LateUpdate would replace the upper-case text with the mixed-case
            // description.
            modeInfoCaps = true;

            UIKit.StaggerIn(window, 0.15f, 0.035f);
        }

        /// <summary>A full-width modern row: an upper-case label on the left and a value
        /// area on the right. Returns the row button, the value area for the row's
        /// widgets, and the row's highlight effect.</summary>
        private (Button row, RectTransform values, OptionRowFx fx) ModernRow(Transform parent, string label)
        {
            // The "Row " prefix on the panel name is what LateUpdate and Show match on. The panel
            // is fully transparent but is the row button's target graphic, so the whole row area
            // takes clicks.
            var panel = UIKit.Panel(parent, "Row " + label, new Color(0f, 0f, 0f, 0f));
            UIKit.Size(panel, ModernRowWidth, 62f);
            var row = panel.gameObject.AddComponent<Button>();
            // No built-in color transition; highlighting is left to the OptionRowFx added below.
            row.transition = Selectable.Transition.None;
            row.targetGraphic = panel;
            // Automatic vertical navigation only, so up/down moves between rows and left/right
            // never moves focus off the row.
            row.navigation = new Navigation { mode = Navigation.Mode.Vertical };

            // Starts fully transparent and ignores raycasts, so clicks pass through to the row
            // button.
            var highlight = UIKit.Panel(panel.transform, "Highlight", new Color(1f, 1f, 1f, 0f));
            highlight.sprite = ModernAssets.BarFade;
            highlight.raycastTarget = false;
            UIKit.Stretch(highlight.rectTransform);

            var text = UIKit.Label(panel.transform, label.ToUpperInvariant(), 25,
                TextAnchor.MiddleLeft, ModernAssets.Text);
            var textRt = text.rectTransform;
            // The label covers the left 45% of the row, inset 44 from the left edge; the value
            // area takes the remaining 55%.
            textRt.anchorMin = new Vector2(0f, 0f);
            textRt.anchorMax = new Vector2(0.45f, 1f);
            textRt.offsetMin = new Vector2(44f, 0f);
            textRt.offsetMax = Vector2.zero;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.gameObject.AddComponent<LetterSpacing>().Spacing = 4f;

            var values = UIKit.NewRect("Value", panel.transform);
            values.anchorMin = new Vector2(0.45f, 0f);
            values.anchorMax = new Vector2(1f, 1f);
            values.offsetMin = Vector2.zero;
            values.offsetMax = new Vector2(-40f, 0f);
            // Children line up from the right edge at their preferred sizes, because width and
            // height are controlled but not force-expanded.
            var layout = values.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleRight;
            layout.spacing = 14f;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;

            var fx = panel.gameObject.AddComponent<OptionRowFx>();
            fx.Init(highlight, text);
            return (row, values, fx);
        }

        /// <summary>A clickable glyph slot: runs its action, plays the hover sound and
        /// hands focus back to its row.</summary>
        private static void Glyph(Transform parent, string glyph, Button row, Action action, float width = 40f)
        {
            // A transparent slot whose navigation mode is None, so it can be clicked but never
            // reached with keys or a gamepad. After running its action, it reselects the row so
            // keyboard focus stays on the row.
            var slot = UIKit.Panel(parent, "Glyph " + glyph, new Color(0, 0, 0, 0));
            UIKit.Size(slot, width, 50f);
            var button = slot.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(() =>
            {
                action();
                AudioManager.Play(Sfx.Hover);
                UIKit.Select(row.gameObject);
            });
            UIKit.Stretch(UIKit.Label(slot.transform, glyph, 34,
                TextAnchor.MiddleCenter, ModernAssets.Text).rectTransform);
        }

        private static Text ValueText(Transform parent, float width)
        {
            // Created empty; callers fill the text. Overflow is allowed, so a long value spills
            // past the fixed width instead of wrapping.
            var value = UIKit.Label(parent, "", 27, TextAnchor.MiddleCenter, ModernAssets.Text);
            value.horizontalOverflow = HorizontalWrapMode.Overflow;
            value.gameObject.AddComponent<LetterSpacing>().Spacing = 2f;
            UIKit.Size(value, width, 50f);
            return value;
        }


        /// <summary>The modern cycling row: the chevrons, the row press and the row's
        /// step input all move the value.</summary>
        private Button CycleRow(Transform parent, string label,
            Func<string> value, Action<int> change)
        {
            var (row, rowRt, fx) = ModernRow(parent, label);

            // text starts null because step is built before the label exists; the "‹" glyph has to
            // be created first so it sits left of the value in the layout.
            Text text = null;
            // Every path that changes the value (both chevrons, fx.OnStep and a row press) goes
            // through step, which rewrites the label at once instead of waiting for LateUpdate.
            Action<int> step = s => { change(s); if (text != null) text.text = value().ToUpperInvariant(); };
            Glyph(rowRt, "‹", row, () => step(-1));
            text = ValueText(rowRt, 300f);
            text.text = value().ToUpperInvariant();
            liveValues.Add((text, () => value().ToUpperInvariant()));
            Glyph(rowRt, "›", row, () => step(1));
            fx.OnStep = step;
            // Pressing the row advances by one, like the right chevron. Both paths play the hover
            // sound.
            row.onClick.AddListener(() => { step(1); AudioManager.Play(Sfx.Hover); });
            return row;
        }

        /// <summary>A modern texture row: stepping cycles the built-in textures plus any
        /// custom file already set; pressing the row or BROWSE picks an image file.</summary>
        private void ModernTextureRow(Transform parent, string label,
            Func<string> get, Action<string> set)
        {
            // Unlike CycleRow, this row is not added to liveValues; the label and preview change
            // only through refresh.
            var (row, rowRt, fx) = ModernRow(parent, label);
            Text valueText = null;
            RawImage preview = null;

            Action refresh = () =>
            {
                // refresh uses valueText and preview, which are assigned further down; it is first
                // called only at the end of this method, once both exist.
                valueText.text = Shorten(TextureLibrary.Label(get()), 22).ToUpperInvariant();
                // A key the library cannot resolve falls back to GameSettings.DefaultWall for the
                // preview, on every texture row.
                var surface = TextureLibrary.Surface(get(), GameSettings.DefaultWall);
                preview.texture = HueCycle.Applies(surface) ? HueCycle.For(surface) : surface;
            };
            Action<int> step = s =>
            {
                // The built-in keys in order, plus the current value only if it is a file key. A
                // custom file stays in the cycle only while it is selected. With 3 built-ins and a
                // file set, the file is index 3, and +1 moves to index 0; from then on the list
                // has 3 entries and stepping cannot return to the file.
                var names = new List<string>();
                foreach (var (key, _) in TextureLibrary.Builtins) names.Add(key);
                if (TextureLibrary.IsFile(get())) names.Add(get());
                // A value missing from the list counts as index 0.
                int i = Mathf.Max(0, names.IndexOf(get()));
                set(names[(i + s + names.Count) % names.Count]);
                refresh();
            };
            Action browseFile = () =>
            {
                string path = FileBrowser.PickImage("Choose " + label.ToLowerInvariant());
                if (string.IsNullOrEmpty(path)) return; // cancelled, or not an image
                // Only keep a file the texture library can actually load.
                string key = TextureLibrary.FileKey(path);
                // Loading with a null fallback means a null result marks the file as unusable; the
                // setting is then left unchanged.
                if (TextureLibrary.Surface(key, null) == null) return;
                set(key);
                refresh();
            };
            Glyph(rowRt, "‹", row, () => step(-1));
            valueText = ValueText(rowRt, 300f);

            // A small thumbnail of the chosen texture, then the BROWSE button.
            Glyph(rowRt, "›", row, () => step(1));
            // The translucent frame shows as a 46×46 border around the preview, which is stretched
            // inside it with a 1.5 inset.
            var frame = UIKit.Panel(rowRt, "Preview Frame", new Color(1f, 1f, 1f, 0.5f));
            UIKit.Size(frame, 46f, 46f);
            frame.raycastTarget = false;   // the thumbnail is a picture, not a control
            preview = UIKit.NewRect("Preview", frame.transform).gameObject.AddComponent<RawImage>();
            UIKit.Stretch(preview.rectTransform, 1.5f);
            preview.raycastTarget = false;

            var browse = UIKit.Label(rowRt, "BROWSE", 20, TextAnchor.MiddleCenter, ModernAssets.Dim);
            browse.gameObject.AddComponent<LetterSpacing>().Spacing = 3f;
            browse.horizontalOverflow = HorizontalWrapMode.Overflow;
            UIKit.Size(browse, 130f, 50f);
            // Labels are given raycast hits here so the Button on the same object can receive
            // clicks.
            browse.raycastTarget = true;
            var browseButton = browse.gameObject.AddComponent<Button>();
            browseButton.transition = Selectable.Transition.None;
            browseButton.navigation = new Navigation { mode = Navigation.Mode.None };
            browseButton.onClick.AddListener(() => { browseFile(); UIKit.Select(row.gameObject); });

            fx.OnStep = step;
            // A press on this row opens the file picker instead of stepping, unlike CycleRow;
            // stepping comes only from the chevrons and fx.OnStep.
            row.onClick.AddListener(() => browseFile());
            refresh();
        }

        /// <summary>A modern volume row: a slider and its percentage.</summary>
        private void ModernVolumeRow(Transform parent, string label,
            Func<float> get, Action<float> set)
        {
            var (row, rowRt, fx) = ModernRow(parent, label);
            Text percent = null;
            // percent is created after the slider and assigned later, so the callback guards
            // against null. The modern label shows a bare number; the classic one adds %.
            var slider = UIKit.Slider(rowRt, get(), v =>
            {
                set(v);
                if (percent != null) percent.text = $"{Mathf.RoundToInt(v * 100f)}";
            }, 360f);
            // The slider cannot be focused, so keyboard and gamepad changes go through the row's
            // fx.OnStep.
            slider.navigation = new Navigation { mode = Navigation.Mode.None };
            percent = ValueText(rowRt, 70f);
            percent.text = $"{Mathf.RoundToInt(get() * 100f)}";
            // Stepping the row nudges the volume in 5% notches.
            fx.OnStep = s => slider.value = Mathf.Clamp01(Mathf.Round((slider.value + s * 0.05f) * 20f) / 20f);
        }

        // ── input + mode description ─────────────────────────────────────────

        private void Update()
        {
            // Keyboard escape or gamepad cancel — close the menu.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current and Gamepad.current are null when no such device is present, so
            // each is checked before use. Update runs only while the menu is active, and Close
            // deactivates it.
            var pad = UnityEngine.InputSystem.Gamepad.current;
            if ((kb != null && kb.escapeKey.wasPressedThisFrame) ||
                (pad != null && pad.buttonEast.wasPressedThisFrame))
            {
                Close();
            }
        }

        /// <summary>
        /// Called every frame by LateUpdate. The default branch covers Normal and any mode not
        /// listed, and its wording depends on IsOldSchool.
        /// </summary>
        private static string ModeDescription()
        {
            switch (GameSettings.GameMode)
            {
                case GameMode.Horror: return "Dark halls and a monster on your trail. Find the exit before it finds you.";
                case GameMode.Shifting: return "Walls swap places every 10 seconds. The maze never stays the same.";
                case GameMode.Endless: return "Each exit gives back time, a second less every level. Be fast for extra time.";
                case GameMode.Keys: return "Find every key to unlock the door to the smiley.";
                case GameMode.FakeSmileys: return "Only one smiley is real. The sad ones send you back to the start.";
                case GameMode.Cartographer: return "No exit this time. Map every corner of the labyrinth.";
                case GameMode.Portal: return "Throw portals onto white walls to cross the holes in the floor.";
                case GameMode.Sonar: return "Total darkness. A pulse of light every 2 seconds, remember what you saw.";
                case GameMode.TronTrail: return "Every tile you step on locks after 4 seconds. Don't trap yourself.";
                default: return GameSettings.IsOldSchool
                    ? "The original screensaver experience, faithfully reproduced."
                    : "The original screensaver experience, with a touch of modernity.";
            }
        }

        /// <summary>
        /// Public and static, so other code can show the same names. Any value not listed is shown
        /// as "Normal".
        /// </summary>
        public static string ModeName(GameMode m)
        {
            switch (m)
            {
                case GameMode.Horror: return "Horror";
                case GameMode.Shifting: return "Shifting";
                case GameMode.Endless: return "Endless";
                case GameMode.Keys: return "Keys";
                case GameMode.FakeSmileys: return "Fake Smileys";
                case GameMode.Cartographer: return "Cartographer";
                case GameMode.Portal: return "Portal";
                case GameMode.Sonar: return "Sonar";
                case GameMode.TronTrail: return "Tron Trail";
                default: return "Normal";
            }
        }

        /// <summary>The selected menu track by its display number — Random is a step
        /// off the end of the list, wrapping both ways.</summary>
        private static string TrackName()
        {
            // Any value other than RandomTrack is shown as a track number.
            return GameSettings.MusicTrack == GameSettings.RandomTrack ? "Random" : $"Track {GameSettings.MusicTrack}";
        }

        /// <summary>MusicTrack 0 means random; 1..N pin a track. Changing the setting
        /// restarts the music immediately, so the player hears the choice.</summary>
        private static void StepTrack(int step)
        {
            // Maps the setting onto 7 slots: slots 0..5 are tracks 1..6, and slot 6 is Random. For
            // example, track 6 stepped by +1 goes to slot 6, which is Random, and Random stepped
            // by +1 wraps to slot 0, which is track 1.
            int count = 7;
            int current = GameSettings.MusicTrack == GameSettings.RandomTrack ? count - 1 : GameSettings.MusicTrack - 1;
            current = (current + step + count) % count;
            GameSettings.MusicTrack = current == count - 1 ? GameSettings.RandomTrack : current + 1;
            // Play the choice right away.
            AudioManager.PlayMazeTrack();
        }

        private static void StepSize(int step)
        {
            var sizes = new List<int>(GameSettings.MazeSizes);
            // Horror mode drops TinySize from this copy of the size list. If the current size is
            // then missing, the index resets to 0 before stepping.
            if (GameSettings.HorrorMode) sizes.Remove(GameSettings.TinySize); // horror has no 5×5 option
            int i = Mathf.Max(0, sizes.IndexOf(GameSettings.MazeSize));
            GameSettings.MazeSize = sizes[(i + step + sizes.Count) % sizes.Count];
        }

        private static void StepMode(int step)
        {
            // The cycle runs over the number of enum values, so GameMode values must run
            // 0..count-1 with no gaps for every mode to be reachable.
            int count = System.Enum.GetValues(typeof(GameMode)).Length;
            GameSettings.GameMode = (GameMode)(((int)GameSettings.GameMode + step + count) % count);
        }

        private static string Shorten(string text, int max)
        {
            // Keeps the head and tail and joins them with "...", so the result is exactly max
            // characters long. With max 22, tail is 22 / 2 - 1 = 10 and head is 22 - 10 - 3 = 9,
            // giving 9 + 3 + 10 = 22.
            if (text.Length <= max) return text;
            int tail = max / 2 - 1, head = max - tail - 3;
            return text.Substring(0, head) + "..." + text.Substring(text.Length - tail);
        }

        // ── widgets ──────────────────────────────────────────────────────────

        private static Text RowLabel(Transform row, string text)
        {
            var label = UIKit.Label(row, text, 28, TextAnchor.MiddleLeft);
            UIKit.Size(label, 280f, 56f);
            return label;
        }

        /// <summary>
        /// A boxed label that wraps and truncates vertically, so long text stays inside the fixed
        /// 50-unit height.
        /// </summary>
        private static Text ValueBox(Transform row, float width)
        {
            var box = UIKit.Box(row, "Value", true);
            UIKit.Size(box, width, 50f);
            var label = UIKit.Label(box.transform, "", 26);
            UIKit.Stretch(label.rectTransform, 4f);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            return label;
        }

        /// <summary>
        /// Builds a classic arrow row in a new row, or in existingRow when one is given. It returns
        /// the "&lt;" button, which BuildClassic uses as the default focus.
        /// </summary>
        private Button Selector(Transform parent, string label, Func<string> value, Action<int> change, float valueWidth = 380f, Transform existingRow = null)
        {
            var row = existingRow ?? UIKit.Row(parent, 10f, 56f).transform;
            row.name = "Row " + label;
            RowLabel(row, label);
            Text text = null;
            // The closures read text only when clicked, after it has been assigned below. Each
            // arrow writes the label at once, and LateUpdate keeps it current afterwards.
            var prev = UIKit.Button(row, "<", () => { change(-1); text.text = value(); }, 56f, 50f);
            text = ValueBox(row, valueWidth);
            text.text = value();
            liveValues.Add((text, value));
            UIKit.Button(row, ">", () => { change(1); text.text = value(); }, 56f, 50f);
            return prev;
        }

        /// <summary>A choice row for a texture: arrows, a live label, a Browse button that
        /// picks an image file, and a small preview of the texture. The arrows cycle the
        /// built-ins plus any custom file already set.</summary>
        private void TextureRow(Transform parent, string label, Func<string> get, Action<string> set)
        {
            // The classic counterpart of ModernTextureRow, with the same step and browse rules.
            // The label is shortened to 26 characters and kept in mixed case.
            var row = UIKit.Row(parent, 10f, 56f).transform;
            row.name = "Row " + label;
            Text valueText = null;
            RawImage preview = null;
            RowLabel(row, label);

            Action refresh = () =>
            {
                valueText.text = Shorten(TextureLibrary.Label(get()), 26);
                var surface = TextureLibrary.Surface(get(), GameSettings.DefaultWall);
                preview.texture = HueCycle.Applies(surface) ? HueCycle.For(surface) : surface;
            };
            Action<int> step = s =>
            {
                var names = new List<string>();
                foreach (var (key, _) in TextureLibrary.Builtins) names.Add(key);
                if (TextureLibrary.IsFile(get())) names.Add(get());
                int i = Mathf.Max(0, names.IndexOf(get()));
                set(names[(i + s + names.Count) % names.Count]);
                refresh();
            };
            UIKit.Button(row, "<", () => step(-1), 56f, 50f);
            valueText = ValueBox(row, 380f);
            UIKit.Button(row, ">", () => step(1), 56f, 50f);
            UIKit.Button(row, "Browse...", () =>
            {
                string path = FileBrowser.PickImage("Choose " + label.ToLowerInvariant());
                if (string.IsNullOrEmpty(path)) return; // cancelled, or not an image
                // Only keep a file the texture library can actually load.
                string key = TextureLibrary.FileKey(path);
                if (TextureLibrary.Surface(key, null) == null) return;
                set(key);
                refresh();
            }, 170f, 50f, 26);

            // The preview sits in a 50×50 box and is stretched inside it with a 2-unit inset.
            var frame = UIKit.Box(row, "Preview Frame", true);
            UIKit.Size(frame, 50f, 50f);
            preview = UIKit.NewRect("Preview", frame.transform).gameObject.AddComponent<RawImage>();
            UIKit.Stretch(preview.rectTransform, 2f);

            // The first refresh fills the label and preview once both exist.
            refresh();
        }

        /// <summary>
        /// value is read once at build time; the percent label changes only when the slider moves.
        /// </summary>
        private void VolumeRow(Transform parent, string label, float value, Action<float> set)
        {
            var row = UIKit.Row(parent, 10f, 56f).transform;
            row.name = "Row " + label;
            RowLabel(row, label);
            Text percent = null;
            UIKit.Slider(row, value, v => { set(v); percent.text = $"{Mathf.RoundToInt(v * 100f)}%"; }, 520f);
            percent = UIKit.Label(row, $"{Mathf.RoundToInt(value * 100f)}%", 26, TextAnchor.MiddleLeft);
            UIKit.Size(percent, 90f, 50f);
        }
    }
}
