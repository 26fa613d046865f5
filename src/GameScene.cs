/*
 * Runs the labyrinth scene: Start creates the MazeGame, subscribes to its events and builds one
 * canvas holding the HUD, four hidden result and pause overlays, a victory banner and, when
 * racing, a race HUD. Game events then flash messages, pop the time bonus, show banners or open an
 * overlay, while Update polls the game each frame to refresh the timer, key, floor and queued-turn
 * displays. A non-null race HUD is the test handlers use for race mode, where a lost round shows
 * standings instead of a retry menu. Pausing changes the global time scale and audio pause, which
 * OnDestroy puts back.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NewLabyrinth
{
    /// <summary>
    /// The labyrinth scene. Builds the maze and the HUD, then wires the maze
    /// and the on-screen messages together.
    /// </summary>
    public class GameScene : MonoBehaviour
    {
        /// <summary>
        /// Scene loaded by every "Main Menu" and "Leave Race" button; LoadScene by name needs this
        /// scene in the build settings.
        /// </summary>
        public const string TitleScene = "Title";

        /// <summary>
        /// Created in Start; Update and every event handler read its state, so it must exist before
        /// any of them run.
        /// </summary>
        MazeGame game;
        Text timer;
        Text mazeCounter;
        Text floorLabel;
        Text queuedArrow;
        Text message;
        Text hint;
        Text bonusLabel;
        Text timeUpInfo;
        Text keysLabel;
        /// <summary>
        /// The running FlashRoutine, if any; Flash stops it before starting another, so only one
        /// flash owns the message label at a time.
        /// </summary>
        Coroutine messageTimer;
        VictoryBanner victory;
        RaceHud race;

        GameObject queuedBox;
        GameObject pauseMenu;
        GameObject caughtMenu;
        GameObject timeUpMenu;
        GameObject trappedMenu;
        Button trappedRetry;
        Button resume;
        Button tryAgain;
        Button timeUpRetry;

        /// <summary>
        /// The running PopBonus; OnTimeBonus stops it so a new bonus restarts the animation from
        /// full size and alpha.
        /// </summary>
        Coroutine bonusPop;
        /// <summary>
        /// The timer's color captured once in BuildHud, restored by UpdateCountdown when the urgent
        /// red pulse ends.
        /// </summary>
        Color timerColor;
        /// <summary>
        /// Full-screen red panel behind the caught window, recolored over time by FadeScare.
        /// </summary>
        Image scare;
        /// <summary>
        /// Only created in the modern UI; it stays null otherwise, which Update checks before
        /// rotating it.
        /// </summary>
        Image queuedIcon;
        bool paused;
        /// <summary>
        /// Whole second of the countdown that last played a tick; -1 means none, so the first
        /// urgent frame always ticks.
        /// </summary>
        int lastTickSecond = -1;

        void Start()
        {
            // Reset because SetPaused can leave the global time scale at 0 and it carries across
            // scene loads.
            Time.timeScale = 1f;
            UIKit.EnsureEventSystem();

            AudioManager.Ensure();
            // A fixed track starts once here; with the random track a new one is picked in
            // OnMazeStarted for each maze instead.
            if (GameSettings.MusicTrack != GameSettings.RandomTrack) AudioManager.PlayMazeTrack();

            // Handlers subscribed here use HUD fields that are only assigned by the Build calls
            // further down.
            game = new GameObject("Maze").AddComponent<MazeGame>();
            game.MazeStarted += OnMazeStarted;
            game.MazeSolved += OnMazeSolved;
            game.PlayerCaught += OnCaught;
            game.PlayerTrapped += OnTrapped;
            game.TimeUp += OnTimeUp;
            game.TimeBonus += OnTimeBonus;
            game.DoorOpened += () => Flash("The door is open!");
            game.FakeTouched += () => Flash("Wrong smiley!\nBack to the start...");
            // For example found 2 of 3 flashes "Key 2 / 3" for 1.4 s, and 3 of 3 flashes "All keys
            // found!".
            game.KeysChanged += (found, total) =>
                Flash(found < total ? $"Key {found} / {total}" : "All keys found!", 1.4f);

            // Everything below is parented to this canvas in build order, and later siblings draw
            // on top, so overlays, the banner and the race HUD cover the HUD labels.
            Canvas canvas = UIKit.CreateCanvas("HUD", 10);
            BuildHud(canvas.transform);
            BuildPause(canvas.transform);
            BuildCaught(canvas.transform);
            BuildTimeUp(canvas.transform);
            BuildTrapped(canvas.transform);
            victory = VictoryBanner.Create(canvas.transform);
            // Left null outside a race; handlers branch on race != null.
            if (NetRace.Racing) race = RaceHud.Create(canvas.transform);
            StartCoroutine(FadeHint());
        }

        void BuildHud(Transform canvas)
        {
            // Pivot and anchors both sit at the top-left corner, so the anchored position is a
            // plain offset: 30 right and 24 down.
            timer = UIKit.Label(canvas, "00:00", 44, TextAnchor.UpperLeft,
                Color.white, FontStyle.Bold);
            RectTransform timerRect = timer.rectTransform;
            timerRect.pivot = new Vector2(0f, 1f);
            timerRect.anchorMin = timerRect.anchorMax = new Vector2(0f, 1f);
            timerRect.sizeDelta = new Vector2(400f, 60f);
            timerRect.anchoredPosition = new Vector2(30f, -24f);
            timer.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(3f, -3f);
            ModernText(timer, 4f);
            timerColor = timer.color;

            // Time gained on the maze just finished, shown as a fading "+nn s".
            bonusLabel = UIKit.Label(canvas, "", 34, TextAnchor.UpperLeft,
                new Color(0.6f, 1f, 0.7f), FontStyle.Bold);
            RectTransform bonusRect = bonusLabel.rectTransform;
            bonusRect.pivot = new Vector2(0f, 1f);
            bonusRect.anchorMin = bonusRect.anchorMax = new Vector2(0f, 1f);
            bonusRect.sizeDelta = new Vector2(400f, 50f);
            // 56 units lower than the timer, so the "+nn s" pop appears just under the clock.
            bonusRect.anchoredPosition = new Vector2(30f, -80f);
            bonusLabel.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(2f, -2f);
            ModernText(bonusLabel, 3f);

            // Right-hand column, stepping down by 46 units: maze counter at -28, floor at -74,
            // keys at -120.
            mazeCounter = UIKit.Label(canvas, "", 34, TextAnchor.UpperRight,
                Color.white, FontStyle.Bold);
            RectTransform mazeRect = mazeCounter.rectTransform;
            mazeRect.pivot = new Vector2(1f, 1f);
            mazeRect.anchorMin = mazeRect.anchorMax = new Vector2(1f, 1f);
            mazeRect.sizeDelta = new Vector2(400f, 60f);
            mazeRect.anchoredPosition = new Vector2(-30f, -28f);
            mazeCounter.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(3f, -3f);
            ModernText(mazeCounter, 5f);

            // Which floor the player is on, in multi-level labyrinths.
            floorLabel = UIKit.Label(canvas, "", 34, TextAnchor.UpperRight,
                UIKit.Modern ? ModernAssets.Text : Color.white, FontStyle.Bold);
            RectTransform floorRect = floorLabel.rectTransform;
            floorRect.pivot = new Vector2(1f, 1f);
            floorRect.anchorMin = floorRect.anchorMax = new Vector2(1f, 1f);
            floorRect.sizeDelta = new Vector2(400f, 60f);
            floorRect.anchoredPosition = new Vector2(-30f, -74f);
            floorLabel.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(3f, -3f);
            ModernText(floorLabel, 5f);

            // Keys found so far, or how much of the maze has been mapped.
            keysLabel = UIKit.Label(canvas, "", 34, TextAnchor.UpperRight,
                UIKit.Modern ? ModernAssets.Text : Color.white, FontStyle.Bold);
            RectTransform keysRect = keysLabel.rectTransform;
            keysRect.pivot = new Vector2(1f, 1f);
            keysRect.anchorMin = keysRect.anchorMax = new Vector2(1f, 1f);
            keysRect.sizeDelta = new Vector2(400f, 60f);
            keysRect.anchoredPosition = new Vector2(-30f, -120f);
            keysLabel.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(3f, -3f);
            ModernText(keysLabel, 5f);

            // Bottom-center box 40 units above the edge; Update shows it only while a turn is
            // queued.
            Image box = UIKit.Box(canvas, "Queued", false);
            RectTransform boxRect = box.rectTransform;
            boxRect.pivot = new Vector2(0.5f, 0f);
            boxRect.anchorMin = boxRect.anchorMax = new Vector2(0.5f, 0f);
            boxRect.sizeDelta = new Vector2(260f, 90f);
            boxRect.anchoredPosition = new Vector2(0f, 40f);

            Text prefix = UIKit.Label(box.transform, "NEXT", 24, TextAnchor.MiddleLeft,
                UIKit.MutedColor, FontStyle.Bold);
            UIKit.Stretch(prefix.rectTransform, 0f);
            // The "NEXT" text starts 20 in and the arrow area starts at 80, so the two share the
            // box without overlapping.
            prefix.rectTransform.offsetMin = new Vector2(20f, 0f);

            queuedArrow = UIKit.Label(box.transform, "", 64, TextAnchor.MiddleCenter,
                UIKit.AccentColor, FontStyle.Bold);
            UIKit.Stretch(queuedArrow.rectTransform, 0f);
            queuedArrow.rectTransform.offsetMin = new Vector2(80f, 0f);
            queuedBox = box.gameObject;

            if (UIKit.Modern)
            {
                prefix.color = ModernAssets.Dim;
                ModernText(prefix, 5f);
                queuedArrow.enabled = false;        // the chevron stands in
                GameObject icon = UIKit.NewRect("Arrow", box.transform).gameObject;
                queuedIcon = icon.AddComponent<Image>();
                queuedIcon.sprite = ModernAssets.Chevron;
                queuedIcon.raycastTarget = false;
                RectTransform iconRect = queuedIcon.rectTransform;
                // Anchored 62% across the box so the chevron sits right of "NEXT"; Update rotates
                // it to the queued direction.
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.62f, 0.5f);
                queuedIcon.rectTransform.sizeDelta = new Vector2(58f, 58f);
                UIKit.Glow(queuedIcon, 0.15f);
            }

            message = UIKit.Label(canvas, "", 72, TextAnchor.MiddleCenter,
                UIKit.Modern ? ModernAssets.Text : new Color(1f, 0.93f, 0.35f),
                FontStyle.Bold);
            if (UIKit.Modern) message.font = ModernAssets.Heading;
            // Flash and banner-related messages appear centered, 120 units above the middle of the
            // screen.
            UIKit.Center(message.rectTransform, new Vector2(1600f, 260f), new Vector2(0f, 120f));
            message.gameObject.AddComponent<Outline>().effectColor =
                UIKit.Modern ? new Color(0f, 0f, 0f, 0.35f) : Color.black;
            if (UIKit.Modern) UIKit.Glow(message, 0.12f);

            // Portal mode adds a second hint line and the control legend below.
            bool portal = GameSettings.GameMode == GameMode.Portal;
            string hintText = portal
                ? "Use the arrows to choose your next move\nThrow portals straight ahead onto white walls"
                : "Use the arrows to choose your next move";
            hint = UIKit.Label(canvas, hintText, 28, TextAnchor.MiddleCenter,
                Color.white, FontStyle.Normal);
            UIKit.Center(hint.rectTransform, new Vector2(1600f, 90f), new Vector2(0f, -330f));
            hint.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(2f, -2f);

            if (portal) BuildPortalControls(canvas);
        }

        // The mouse wheel spins the view, Q / E throw the two portals.
        static void BuildPortalControls(Transform canvas)
        {
            RectTransform root = UIKit.NewRect("Portal Controls", canvas);
            // Zero anchors and pivot make the anchored position an offset from the bottom-left
            // corner: 30 in from each edge.
            root.anchorMin = root.anchorMax = root.pivot = Vector2.zero;
            root.sizeDelta = new Vector2(200f, 110f);
            root.anchoredPosition = new Vector2(30f, 30f);

            RawImage mouse = UIKit.NewRect("Mouse", root).gameObject.AddComponent<RawImage>();
            mouse.texture = ProcArt.MouseIcon();
            mouse.raycastTarget = false;
            UIKit.Center(mouse.rectTransform, new Vector2(64f, 96f), Vector2.zero);

            // Q goes 62 units left of the mouse icon and E 62 units right, both raised 20.
            foreach ((string key, Color color, float x) in new[] {
                ("Q", Portal.Blue, -62f), ("E", Portal.Orange, 62f) })
            {
                Text t = UIKit.Label(root, key, 40, TextAnchor.MiddleCenter,
                    color, FontStyle.Bold);
                UIKit.Center(t.rectTransform, new Vector2(50f, 50f), new Vector2(x, 20f));
                t.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(2f, -2f);
            }
        }

        /// <summary>
        /// Pause overlay: a half-transparent dim over the whole screen and a window with Resume, a
        /// restart button outside races, and a way out.
        /// </summary>
        void BuildPause(Transform canvas)
        {
            RectTransform root = UIKit.NewRect("Pause", canvas);
            UIKit.Stretch(root);
            UIKit.Stretch(UIKit.Panel(root, "Dim", new Color(0f, 0f, 0f, 0.5f)).rectTransform);

            RectTransform menu = UIKit.Window(root, "Paused", new Vector2(520f, 420f), out _);
            UIKit.Column(menu, 18f, TextAnchor.MiddleCenter);
            resume = UIKit.Button(menu, "Resume", () => SetPaused(false), 400f);
            if (!NetRace.Racing)
            {
                UIKit.Button(menu, GameSettings.EndlessMode ? "Restart Run" : "New Maze", () =>
                {
                    SetPaused(false);
                    // Unpausing first puts the time scale and audio back before the new maze
                    // starts.
                    game.Restart();
                }, 400f);
            }
            UIKit.Button(menu, NetRace.Racing ? "Leave Race" : "Main Menu", () =>
            {
                // The pause that opened this menu set the time scale to 0, so it is restored
                // before loading; in a race the player leaves it first.
                Time.timeScale = 1f;
                if (NetRace.Racing) NetRace.Instance.Leave();
                SceneManager.LoadScene(TitleScene);
            }, 400f);

            pauseMenu = root.gameObject;
            // All four overlays start hidden; Update checks three of them to block the pause key
            // while a result is shown.
            pauseMenu.SetActive(false);
        }

        void BuildCaught(Transform canvas)
        {
            RectTransform root = UIKit.NewRect("Caught", canvas);
            UIKit.Stretch(root);
            scare = UIKit.Panel(root, "Red Flash", new Color(0.6f, 0f, 0f, 0.85f));
            UIKit.Stretch(scare.rectTransform);

            RectTransform menu = UIKit.Window(root, "It got you", new Vector2(560f, 380f), out _);
            UIKit.Column(menu, 18f, TextAnchor.MiddleCenter);
            // Hides the overlay before restarting so the new maze starts with the menu closed.
            tryAgain = UIKit.Button(menu, "Try Again", () => { caughtMenu.SetActive(false); game.Restart(); }, 420f);
            UIKit.Button(menu, "Main Menu", () => SceneManager.LoadScene(TitleScene), 420f);

            caughtMenu = root.gameObject;
            caughtMenu.SetActive(false);
        }

        /// <summary>
        /// In a race there is no retry menu: the red flash plays and standings are shown. Otherwise
        /// the message is cleared, the caught menu opens with Try Again selected and set as
        /// MenuFocus.Fallback, and the red flash fades.
        /// </summary>
        void OnCaught()
        {
            if (race != null)
            {
                message.text = "";
                StartCoroutine(FadeScare());
                race.ShowStandings();
                return;
            }
            message.text = "";
            caughtMenu.SetActive(true);
            UIKit.Select(tryAgain.gameObject);
            MenuFocus.Fallback = tryAgain.gameObject;
            StartCoroutine(FadeScare());
        }

        void BuildTimeUp(Transform canvas)
        {
            RectTransform root = UIKit.NewRect("Time Up", canvas);
            UIKit.Stretch(root);
            UIKit.Stretch(UIKit.Panel(root, "Dim", new Color(0f, 0f, 0f, 0.55f)).rectTransform);

            RectTransform menu = UIKit.Window(root, "Time's up", new Vector2(640f, 460f), out _);
            UIKit.Column(menu, 18f, TextAnchor.MiddleCenter);

            timeUpInfo = UIKit.Label(menu, "", 34, TextAnchor.MiddleCenter,
                UIKit.TextColor, FontStyle.Normal);
            UIKit.Size(timeUpInfo, 560f, 100f);

            timeUpRetry = UIKit.Button(menu, "Try Again", () =>
            {
                timeUpMenu.SetActive(false);
                game.Restart();
            }, 420f);
            UIKit.Button(menu, "Main Menu", () => SceneManager.LoadScene(TitleScene), 420f);

            timeUpMenu = root.gameObject;
            timeUpMenu.SetActive(false);
        }

        void BuildTrapped(Transform canvas)
        {
            RectTransform root = UIKit.NewRect("Trapped", canvas);
            UIKit.Stretch(root);
            UIKit.Stretch(UIKit.Panel(root, "Dim",
                new Color(0f, 0.05f, 0.08f, 0.55f)).rectTransform);

            RectTransform menu = UIKit.Window(root, "Trapped", new Vector2(560f, 380f), out _);
            UIKit.Column(menu, 18f, TextAnchor.MiddleCenter);
            trappedRetry = UIKit.Button(menu, "Try Again",
                () => { trappedMenu.SetActive(false); game.Restart(); }, 420f);
            UIKit.Button(menu, "Main Menu", () => SceneManager.LoadScene(TitleScene), 420f);

            trappedMenu = root.gameObject;
            trappedMenu.SetActive(false);
        }

        void OnTrapped()
        {
            // Same split as OnCaught, without the red flash.
            if (race != null)
            {
                race.ShowStandings();
                return;
            }
            message.text = "";
            trappedMenu.SetActive(true);
            UIKit.Select(trappedRetry.gameObject);
            MenuFocus.Fallback = trappedRetry.gameObject;
        }

        /// <summary>
        /// Takes the number of levels cleared in the run. Ties count as a new best and zero never
        /// does: best 5 and cleared 5 gives "5 levels cleared\nNew best!", cleared 3 gives "3
        /// levels cleared\nBest: 5".
        /// </summary>
        void OnTimeUp(int cleared)
        {
            if (race != null)
            {
                race.ShowStandings();
                return;
            }
            message.text = "";
            bonusLabel.text = "";
            int best = GameSettings.EndlessBest;
            // Singular only for exactly one level.
            string levels = cleared == 1 ? "1 level" : $"{cleared} levels";
            timeUpInfo.text = cleared >= best && cleared > 0
                ? levels + " cleared\nNew best!"
                : $"{levels} cleared\nBest: {best}";
            timeUpMenu.SetActive(true);
            UIKit.Select(timeUpRetry.gameObject);
            MenuFocus.Fallback = timeUpRetry.gameObject;
        }

        /// <summary>
        /// Adds the game's last base and speed bonus and rounds: 12.4 + 3.3 = 15.7 shows "+16 s".
        /// OnMazeSolved uses it for the banner subtitle too.
        /// </summary>
        string BonusText() => $"+{Mathf.RoundToInt(game.LastBonus + game.LastSpeedBonus)} s";

        void OnTimeBonus(float bonus)
        {
            // Re-trigger even if the previous pop is still fading.
            if (bonusPop != null) StopCoroutine(bonusPop);
            // The bonus argument only picks the color; the text comes from BonusText.
            bonusPop = StartCoroutine(PopBonus(bonus));
        }

        /// <summary>
        /// Full alpha for 1.8 s, then fades out over 0.7 s; scale starts at 1.25 and decays as
        /// e^(-6t), about 1.01 by t = 0.5. Uses scaled time, so it freezes while paused, and clears
        /// the text at the end.
        /// </summary>
        IEnumerator PopBonus(float bonus)
        {
            bonusLabel.text = BonusText();
            // Green for a gain, red for zero or a loss.
            Color baseColor = bonus > 0f ? new Color(0.6f, 1f, 0.7f) : new Color(1f, 0.55f, 0.5f);
            const float hold = 1.8f, fade = 0.7f;
            for (float t = 0f; t < hold + fade; t += Time.deltaTime)
            {
                float alpha = t < hold ? 1f : 1f - (t - hold) / fade;
                bonusLabel.color = new Color(baseColor.r, baseColor.g, baseColor.b, alpha);
                bonusLabel.rectTransform.localScale =
                    Vector3.one * (1f + 0.25f * Mathf.Exp(-t * 6f));
                yield return null;
            }
            bonusLabel.text = "";
        }

        /// <summary>
        /// Over 1.5 s the red channel falls from 0.6 to 0 and alpha from 0.95 to 0.55; at t = 0.75
        /// the panel is (0.3, 0, 0, 0.75). The last frame drawn is just before t reaches 1.5.
        /// </summary>
        IEnumerator FadeScare()
        {
            float t = 0f;
            while (t < 1.5f)
            {
                scare.color = new Color(0.6f * (1f - t / 1.5f), 0f, 0f,
                    Mathf.Lerp(0.95f, 0.55f, t / 1.5f));
                yield return null;
                t += Time.deltaTime;
            }
        }

        /// <summary>
        /// A time scale of 0 freezes everything driven by scaled time, including the WaitForSeconds
        /// in flashes and the hint fade; the audio listener pause silences sound. Opening selects
        /// Resume for keyboard and gamepad navigation.
        /// </summary>
        void SetPaused(bool value)
        {
            paused = value;
            Time.timeScale = paused ? 0f : 1f;
            AudioListener.pause = paused;
            pauseMenu.SetActive(paused);
            if (paused)
            {
                UIKit.Select(resume.gameObject);
                MenuFocus.Fallback = resume.gameObject;
            }
        }

        /// <summary>
        /// Update keeps running at a time scale of 0, which is what lets Escape or Start close the
        /// pause menu again.
        /// </summary>
        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // Escape or Start toggles the pause only when no caught, time-up or trapped overlay is
            // open.
            if (((keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                || (Gamepad.current != null && Gamepad.current.startButton.wasPressedThisFrame))
                && !caughtMenu.activeSelf && !timeUpMenu.activeSelf
                && !trappedMenu.activeSelf)
            {
                SetPaused(!paused);
            }
            else if (paused && Gamepad.current != null
                && Gamepad.current.buttonEast.wasPressedThisFrame)
            {
                // B only closes, never opens, the pause menu.
                SetPaused(false);      // B backs out of the pause menu
            }

            // Keys mode wins over cartographer mode; the mapped share is floored, so 73.9 shows
            // "MAPPED 73%".
            keysLabel.text = game.KeysMode ? $"KEYS {game.KeysFound}/{game.KeysTotal}"
                : game.Cartographer ? $"MAPPED {Mathf.FloorToInt(game.MappedPercent)}%" : "";
            timer.enabled = game.Endless;       // a countdown in endless mode only

            if (game.Endless) UpdateCountdown();

            // The player's floor is zero-based: floor 0 of 3 shows "FLOOR 1/3". Single-floor or
            // missing levels show nothing.
            floorLabel.text = game.Level != null && game.Level.FloorCount > 1
                ? $"FLOOR {game.Player.Floor + 1}/{game.Level.FloorCount}" : "";

            QueuedTurn queued = game.Player.Queued;
            queuedBox.SetActive(queued != QueuedTurn.None);
            if (queuedIcon != null)
            {
                // Positive Z rotation turns counterclockwise, so Left turns the chevron 90 degrees
                // one way and Right the other; Forward and None leave its own orientation.
                float angle = queued switch
                {
                    QueuedTurn.Left => 90f,
                    QueuedTurn.Right => -90f,
                    QueuedTurn.Back => 180f,
                    _ => 0f
                };
                queuedIcon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, angle);
            }

            // Also updated in the modern UI, where this label is disabled and the chevron is
            // shown.
            queuedArrow.text = queued switch
            {
                QueuedTurn.Left => "←",
                QueuedTurn.Right => "→",
                QueuedTurn.Forward => "↑",
                QueuedTurn.Back => "↓",
                _ => ""
            };
        }

        /// <summary>
        /// Above 10 s the time left is rounded up to whole seconds for FormatTime, so 42.3 is
        /// formatted from 43; below 10 s it shows tenths, e.g. "7.4". The urgent effects need the
        /// game to be running.
        /// </summary>
        void UpdateCountdown()
        {
            float left = game.TimeLeft;
            bool urgent = left < 10f && game.Running;
            timer.text = left < 10f ? left.ToString("0.0") : UIKit.FormatTime(Mathf.Ceil(left));

            if (urgent)
            {
                // Last seconds: pulse the clock and tick like a shot clock.
                float pulse = 0.5f + 0.5f * Mathf.Cos(left * Mathf.PI * 2f);
                timer.color = Color.Lerp(new Color(1f, 0.25f, 0.2f), Color.white, pulse * 0.35f);
                timer.rectTransform.localScale = Vector3.one * (1f + 0.08f * pulse);
                // Rounding up makes the first urgent frame (e.g. 9.99 gives 10) tick, then one
                // tick as each new second begins.
                int sec = Mathf.CeilToInt(left);
                if (sec != lastTickSecond)
                {
                    lastTickSecond = sec;
                    AudioManager.Play(Sfx.Tick);
                }
            }
            else
            {
                timer.color = timerColor;
                timer.rectTransform.localScale = Vector3.one;
                // Reset so a later urgent stretch ticks at once.
                lastTickSecond = -1;
            }
        }

        /// <summary>
        /// Does nothing in the classic UI; in the modern UI adds letter spacing and a glow.
        /// </summary>
        static void ModernText(Text t, float tracking)
        {
            if (!UIKit.Modern) return;
            // Letter spacing makes the text wider than its box; let it run on
            // one line instead of wrapping.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.gameObject.AddComponent<LetterSpacing>().Spacing = tracking;
            UIKit.Glow(t, 0.1f);
        }

        /// <summary>
        /// Shows a message for 2.2 s by default, replacing any flash still running.
        /// </summary>
        void Flash(string text, float seconds = 2.2f)
        {
            if (messageTimer != null) StopCoroutine(messageTimer);
            messageTimer = StartCoroutine(FlashRoutine(text, seconds));
        }

        IEnumerator FlashRoutine(string text, float seconds)
        {
            message.text = text;
            yield return new WaitForSeconds(seconds);
            // Clears only if nothing else wrote to the label meanwhile, so a newer message is not
            // wiped by an old timer.
            if (message.text == text) message.text = "";
            messageTimer = null;
        }

        /// <summary>
        /// Caps the displayed number at 9999, e.g. maze 12000 shows 9999.
        /// </summary>
        static int Shown(int n) => Mathf.Min(n, 9999);

        /// <summary>
        /// With the random track a new one starts for each maze. Clears the message and banner left
        /// from the last maze and labels the counter LEVEL in endless mode, MAZE otherwise.
        /// </summary>
        void OnMazeStarted()
        {
            if (GameSettings.MusicTrack == GameSettings.RandomTrack) AudioManager.PlayMazeTrack();
            message.text = "";
            victory.Hide();
            mazeCounter.text = game.Endless
                ? $"LEVEL {Shown(game.MazeNumber)}"
                : $"MAZE {Shown(game.MazeNumber)}";
        }

        /// <summary>
        /// Banner text goes by mode, checked in order: cartographer, then endless with the bonus,
        /// then the normal smiley find. Standings only appear in non-endless races.
        /// </summary>
        void OnMazeSolved(float time)
        {
            message.text = "";
            if (game.Cartographer)
                victory.Show("Labyrinth mapped!", "Every corner explored");
            else if (game.Endless)
                victory.Show($"Level {Shown(game.MazeNumber)} cleared!", BonusText());
            else
            {
                victory.Show("You found the smiley!",
                    race != null ? "Waiting for the others..." : $"Maze {Shown(game.MazeNumber)} complete");
            }

            if (race != null && !game.Endless)
                race.ShowStandings();
        }

        /// <summary>
        /// The hint stays 8 s, then alpha falls from 1 by the scaled frame time, so about one
        /// second, before the label is disabled.
        /// </summary>
        IEnumerator FadeHint()
        {
            yield return new WaitForSeconds(8f);
            for (float a = 1f; a > 0f; a -= Time.deltaTime)
            {
                hint.color = new Color(1f, 1f, 1f, a);
                yield return null;
            }
            hint.enabled = false;
        }

        /// <summary>
        /// Time scale and audio pause are global and outlive the scene, so leaving while paused
        /// would otherwise carry them into the next one.
        /// </summary>
        void OnDestroy()
        {
            AudioListener.pause = false;
            Time.timeScale = 1f;
        }
    }
}
