/*
 * Runs the title scene: a MazeGame in attract mode plays behind a menu canvas built in code.
 * BuildUI destroys and rebuilds the canvas in the classic or modern look according to
 * UIKit.Modern. It also recreates the options and online panels on the same canvas and points
 * MenuFocus.Fallback at the New Game button. The main menu, options and lobby panels hand control
 * to each other through close callbacks. A settings snapshot taken on opening options is compared
 * on closing to decide whether the attract maze restarts. Only a change of look, reported through
 * GameSettings.Changed, rebuilds the UI while the screen is open.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NewLabyrinth
{
    /// <summary>
    /// Title screen: MazeGame running in the background as an attract demo,
    /// the title in front, with New Game / Options / Quit.
    /// </summary>
    public class TitleScreen : MonoBehaviour
    {
        public const string GameScene = "Game";

        private MazeGame attract;
        private Canvas canvas;
        private GameObject mainMenu;
        private OptionsMenu options;
        private OnlineMenu online;
        private bool optionsFromLobby;
        private string settingsSnapshot;
        private bool builtModern;
        private Volume blur;
        private GameObject firstButton;

        // Ko-fi overlay - lower-left, hidden while the lobby is open.
        private GameObject kofi;
        private const string KofiLogo = "ko-fi-logo-27348_512";
        private const string KofiUrl = "https://ko-fi.com/example-maker";

        void Start()
        {
            // Reset so the attract maze and scaled-time animations run even if time was left
            // scaled on entering this scene.
            Time.timeScale = 1f;
            UIKit.EnsureEventSystem();
            AudioManager.Ensure();
            AudioManager.PlayTrack(AudioManager.TitleTrack); // menu

            // Background maze: no player, sweeping camera, rats and scenery on.
            attract = new GameObject("Attract Maze").AddComponent<MazeGame>();
            // These fields are set in the same frame as AddComponent, before the new component's
            // Start runs.
            attract.Attract = true;
            attract.SizeOverride = 10;
            attract.FloorsOverride = 1;

            BuildUI(false);
            // Subscribed after the first build, so builtModern already holds the look being
            // compared against.
            GameSettings.Changed += OnSettingsChanged;
        }

        void OnDestroy()
        {
            GameSettings.Changed -= OnSettingsChanged;
            // The profile comes from CreateInstance at runtime rather than from an asset, so it is
            // destroyed explicitly along with the screen.
            if (blur != null) { Destroy(blur.sharedProfile); }
        }

        /// <summary>Depth-of-field behind the casual menu (the pause effect, softer).</summary>
        void SetBackgroundBlur(bool on)
        {
            // Created once and reused. It is parented to this object, not the canvas, so it
            // survives BuildUI destroying the canvas.
            if (blur == null)
            {
                GameObject volume = new GameObject("Menu Blur");
                volume.transform.SetParent(transform, false);
                blur = volume.AddComponent<Volume>();
                blur.isGlobal = true;
                blur.priority = 50;

                VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
                DepthOfField dof = profile.Add<DepthOfField>(true);
                dof.mode.Override(DepthOfFieldMode.Gaussian);
                dof.gaussianStart.Override(0.5f);
                dof.gaussianEnd.Override(5f);
                dof.gaussianMaxRadius.Override(1.5f);
                dof.highQualitySampling.Override(true);
                ColorAdjustments tint = profile.Add<ColorAdjustments>(true);
                tint.postExposure.Override(-0.6f);
                tint.saturation.Override(-15f);
                blur.sharedProfile = profile;
            }
            // BuildUI passes builtModern, so the blur is on only in the modern look.
            blur.enabled = on;
        }

        /// <summary>Rebuilds the menu UI if the look changed behind it (Options lives here).</summary>
        void OnSettingsChanged()
        {
            // Only a switch between the classic and modern looks rebuilds. Any other settings
            // change stops here.
            if (UIKit.Modern == builtModern) { return; }
            bool optionsOpen = options != null && options.gameObject.activeSelf;
            bool lobbyOpen = online != null && online.IsOpen;
            // Records which panel was open first, because the rebuild replaces every panel.
            // BuildUI reopens options itself, and the lobby is reopened below only when options
            // weren't on top of it.
            BuildUI(optionsOpen);
            if (lobbyOpen && !optionsOpen) { OpenOnline(); }
            attract.Restart(); // fresh maze under the new look
            // Re-baselines the snapshot so CloseOptions does not restart the maze again for
            // changes already applied here.
            settingsSnapshot = Snapshot();
        }

        void BuildUI(bool optionsOpen)
        {
            // Destroy is deferred to the end of the frame, so the old canvas still exists while
            // the new one is built.
            if (canvas != null) { Destroy(canvas.gameObject); }

            builtModern = UIKit.Modern;
            canvas = UIKit.CreateCanvas("Title UI", 10);
            SetBackgroundBlur(builtModern);

            if (builtModern)
            {
                BuildModernMenu();
            }
            else
            {
                BuildClassicMenu();
            }

            // Created after the main menu so these panels sit later in the hierarchy and draw
            // above it.
            options = OptionsMenu.Create(canvas.transform, CloseOptions);
            online = OnlineMenu.Create(canvas.transform, CloseOnline, OptionsFromLobby);
            kofi = BuildKofi();

            // Fallback is static, so each rebuild must point it at this build's New Game button.
            MenuFocus.Fallback = firstButton;

            // Coming back from a race: show that lobby rather than the main menu.
            if (!optionsOpen && NetRace.Instance != null && NetRace.Instance.Connected)
            {
                OpenOnline();
            }

            // Hides the freshly built main menu so the reopened options panel is the only page
            // showing.
            if (optionsOpen)
            {
                mainMenu.SetActive(false);
                options.Show();
            }
        }

        /// <summary>The classic look: the title (or its text fallback) over a plain button column.</summary>
        void BuildClassicMenu()
        {
            RectTransform menu = UIKit.NewRect("Main Menu", canvas.transform);
            mainMenu = menu.gameObject;
            UIKit.Stretch(menu);

            // Buttons start at -120 and drop to -290 when the title image is shown, making room
            // for the taller logo.
            float buttonsY = -120f;
            Texture2D title = TextureLibrary.Sprite("title");
            if (title != null)
            {
                RawImage logo = UIKit.NewRect("Logo", mainMenu.transform).gameObject.AddComponent<RawImage>();
                logo.texture = title;
                logo.raycastTarget = false;
                // The logo is 520 high with its width from the texture's aspect ratio. A 1024x512
                // texture gives 1040x520.
                UIKit.Center(logo.rectTransform, new Vector2(520f * title.width / title.height, 520f), new Vector2(0, 215));
                buttonsY = -290f;
            }
            else
            {
                Text heading = UIKit.Label(mainMenu.transform, "New Labyrinth 3D", 130, TextAnchor.MiddleCenter,
                    new Color(1f, 0.93f, 0.35f), FontStyle.Bold);
                UIKit.Center(heading.rectTransform, new Vector2(1800, 200), new Vector2(0, 262));
            }

            RectTransform buttons = UIKit.NewRect("Buttons", mainMenu.transform);
            UIKit.Center(buttons, new Vector2(460, 330), new Vector2(0, buttonsY));
            UIKit.Column(buttons, 16, TextAnchor.UpperCenter);
            // These two lines replace the size and position just set by Center: the box becomes
            // 360 tall and sits 20 lower.
            buttons.sizeDelta = new Vector2(460, 360);
            buttons.anchoredPosition = new Vector2(0, buttonsY - 20f);
            // Kept so MenuFocus and the close handlers can return keyboard focus to New Game.
            firstButton = UIKit.Button(buttons, "New Game", () =>
            {
                SceneManager.LoadScene(GameScene);
            }, 460, 76, 36).gameObject;
            UIKit.Button(buttons, "Online", OpenOnline, 460, 76, 36);
            UIKit.Button(buttons, "Options", OpenOptions, 460, 76, 36);
            UIKit.Button(buttons, "Quit Game", Quit, 460, 76, 36);
        }

        /// <summary>The modern look: vignette and dust, a breathing title, and buttons that stagger in.</summary>
        void BuildModernMenu()
        {
            Image vignette = UIKit.Panel(canvas.transform, "Vignette", new Color(0f, 0f, 0f, 0.75f));
            vignette.sprite = ModernAssets.Vignette;
            vignette.raycastTarget = false;
            UIKit.Stretch(vignette.rectTransform);
            UIDust.Create(canvas.transform, 45);

            RectTransform menu = UIKit.NewRect("Main Menu", canvas.transform);
            mainMenu = menu.gameObject;
            UIKit.Stretch(menu);

            Texture2D title = TextureLibrary.Sprite("title");
            if (title != null)
            {
                RawImage logo = UIKit.NewRect("Logo", mainMenu.transform).gameObject.AddComponent<RawImage>();
                logo.texture = title;
                logo.raycastTarget = false;
                // Same aspect-ratio sizing as the classic look, at 500 high.
                UIKit.Center(logo.rectTransform, new Vector2(500f * title.width / title.height, 500f), new Vector2(0, 205));
                logo.gameObject.AddComponent<Breathe>();
                FadeSlideIn.Add(logo, 0.1f, 1.4f, new Vector2(0, 16));
            }
            else
            {
                Text heading = UIKit.Heading(mainMenu.transform, "New Labyrinth 3D", 96, TextAnchor.MiddleCenter,
                    ModernAssets.Text, 18f);
                UIKit.Center(heading.rectTransform, new Vector2(1800, 160), new Vector2(0, 230));
                FadeSlideIn.Add(heading, 0.1f, 1.4f, new Vector2(0, 16));
            }

            RectTransform buttons = UIKit.NewRect("Buttons", mainMenu.transform);
            UIKit.Center(buttons, new Vector2(700, 260), new Vector2(0, -250));
            UIKit.Column(buttons, 6, TextAnchor.UpperCenter);
            buttons.sizeDelta = new Vector2(700, 340);
            buttons.anchoredPosition = new Vector2(0, -270);
            firstButton = UIKit.Button(buttons, "New Game", () =>
            {
                SceneManager.LoadScene(GameScene);
            }, 700, 76, 34).gameObject;
            UIKit.Button(buttons, "Online", OpenOnline, 700, 76, 34);
            UIKit.Button(buttons, "Options", OpenOptions, 700, 76, 34);
            UIKit.Button(buttons, "Quit Game", Quit, 700, 76, 34);
            UIKit.StaggerIn(buttons, 0.7f, 0.12f);
        }

        /// <summary>The Ko-fi button (lower-left), added last so it draws above the menu panels -
        /// like the in-game hotbar. Hidden while the lobby is open.</summary>
        GameObject BuildKofi()
        {
            Texture2D icon = Resources.Load<Texture2D>(KofiLogo);
            // With no texture in Resources there is no button, and kofi stays null, which Update
            // checks.
            if (icon == null) { return null; }

            RawImage logo = UIKit.NewRect("Ko-fi", canvas.transform).gameObject.AddComponent<RawImage>();
            logo.texture = icon;
            RectTransform rect = logo.rectTransform;
            // Anchored and pivoted at the lower-left corner. The position moves it 36 right and 10
            // below that corner.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(103f * icon.width / icon.height, 103f);
            rect.anchoredPosition = new Vector2(36f, -10f);

            Button b = logo.gameObject.AddComponent<Button>();
            // No colour transition and no navigation, so arrow keys and the D-pad never land on
            // it.
            b.transition = Selectable.Transition.None;
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            b.onClick.AddListener(() =>
            {
                AudioManager.Play(Sfx.Click);
                Application.OpenURL(KofiUrl);
            });
            logo.gameObject.AddComponent<HoverGrow>();
            return logo.gameObject;
        }

        void Update()
        {
            if (kofi != null)
            {
                // Shown whenever there is no online menu or it is closed.
                kofi.SetActive(online == null || !online.IsOpen);
            }
        }

        /// <summary>Just the things a new maze depends on - so moving onto the menu starts one.</summary>
        static string Snapshot()
        {
            // Only these six settings count. Changing anything else in Options leaves the attract
            // maze running.
            return GameSettings.Mode + "|" + GameSettings.GameMode + "|" + GameSettings.RatCount + "|"
                + GameSettings.WallTexture + "|" + GameSettings.FloorTexture + "|" + GameSettings.CeilingTexture;
        }

        void OpenOptions()
        {
            // Baseline for CloseOptions to compare against.
            settingsSnapshot = Snapshot();
            mainMenu.SetActive(false);
            options.Show();
        }

        void OpenOnline()
        {
            mainMenu.SetActive(false);
            online.Show();
        }

        void CloseOnline()
        {
            mainMenu.SetActive(true);
            // Resetting Fallback to New Game gives MenuFocus a target on the main menu for the
            // next arrow press.
            UIKit.Select(null);
            MenuFocus.Fallback = firstButton;
        }

        void OptionsFromLobby()
        {
            // Makes CloseOptions return to the lobby instead of the main menu.
            optionsFromLobby = true;
            settingsSnapshot = Snapshot();
            // The lobby is hidden directly rather than closed through CloseOnline, so the main
            // menu stays hidden behind options.
            online.gameObject.SetActive(false);
            options.Show();
        }

        void CloseOptions()
        {
            // The lobby path reopens the lobby, and skips the main-menu focus reset below.
            if (optionsFromLobby)
            {
                optionsFromLobby = false;
                online.Show();
                if (Snapshot() != settingsSnapshot) { attract.Restart(); }
                return;
            }

            mainMenu.SetActive(true);
            UIKit.Select(null);
            MenuFocus.Fallback = firstButton;
            // Restarts the background maze only if one of the snapshot settings changed while
            // options were open.
            if (Snapshot() != settingsSnapshot)
            {
                attract.Restart();
            }
        }

        static void Quit()
        {
            Application.Quit();
        }

        /// <summary>Grows its (icon-based) button gently while hovered - the hotbar's "hot" look.
        /// Only for icon buttons: a scaled text button shows through its own backing box.</summary>
        private class HoverGrow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            private bool over;

            public void OnPointerEnter(PointerEventData e) { over = true; }
            public void OnPointerExit(PointerEventData e) { over = false; }

            /// <summary>
            /// Resets on disable so a re-enabled button starts at normal size, with no hover state
            /// carried over.
            /// </summary>
            void OnDisable()
            {
                over = false;
                transform.localScale = Vector3.one;
            }

            void Update()
            {
                // Scale moves 1.5 per second in unscaled time, so growing from 1 to 1.12 takes
                // 0.08 s and still works at a time scale of zero.
                float scale = Mathf.MoveTowards(transform.localScale.x, over ? 1.12f : 1f,
                    Time.unscaledDeltaTime * 1.5f);
                transform.localScale = new Vector3(scale, scale, 1f);
            }
        }
    }
}
