/*
 * Builds the race HUD in code under a canvas and drives it from NetRace events and a per-frame
 * countdown. Create wires StandingsChanged and RaceEnded to OnStandings, which announces newly
 * finished players and rewrites the standings text. Update reads NetRace.StartAt each frame for
 * the 3-2-1-GO display, and refreshes the standings panel while it is visible. The standings panel
 * opens either after ShowStandings' delay or as soon as NetRace reports the race over. A
 * disconnect shows its reason and returns to the Title scene two real seconds later.
 */
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NewLabyrinth
{
    /// <summary>
    /// Client HUD for a networked race: the GO! countdown, a few lines of standings, and the
    /// standings screen when the race is over.
    /// </summary>
    public class RaceHud : MonoBehaviour
    {
        private NetRace net;
        private UnityEngine.UI.Text countdown;
        private UnityEngine.UI.Text note;       // who just finished
        private UnityEngine.UI.Text standingsText;
        private UnityEngine.UI.Text footer;
        private GameObject standings;
        private UnityEngine.UI.Button lobbyButton;
        private Coroutine noteRoutine;
        /// <summary>
        /// Highest place already announced. It starts at -1 so a player placed 1st still passes the
        /// "greater than" test.
        /// </summary>
        private int lastShown = -1;

        public static RaceHud Create(Transform canvas)
        {
            RectTransform root = UIKit.NewRect("Race HUD", canvas);
            UIKit.Stretch(root);
            RaceHud hud = root.gameObject.AddComponent<RaceHud>();
            // NetRace.Instance must exist when Create runs, because the subscriptions below
            // dereference it.
            hud.net = NetRace.Instance;
            hud.Build();
            // Handlers are hooked only after Build, since OnStandings and Refresh write into the
            // widgets Build creates.
            hud.net.StandingsChanged += hud.OnStandings;
            hud.net.RaceEnded += hud.OnStandings;
            hud.net.Disconnected += hud.OnDisconnected;
            return hud;
        }

        void OnDestroy()
        {
            // Unhooks from NetRace so its events no longer call into this destroyed component.
            if (net == null) { return; }
            net.StandingsChanged -= OnStandings;
            net.RaceEnded -= OnStandings;
            net.Disconnected -= OnDisconnected;
        }

        void Build()
        {
            // Countdown - big, mid-screen.
            countdown = UIKit.Heading(transform, "", 180, TextAnchor.MiddleCenter, Color.white, 6f);
            UIKit.Center(countdown.rectTransform, new Vector2(900, 260), new Vector2(0, 60));

            // A note when someone finishes - top center.
            note = UIKit.Label(transform, "", 30, TextAnchor.MiddleCenter, Color.white, FontStyle.Bold);
            UIKit.Center(note.rectTransform, new Vector2(1400, 50), new Vector2(0, 400));
            note.gameObject.AddComponent<UnityEngine.UI.Shadow>().effectDistance = new Vector2(2, -2);

            // The standings screen - hidden until needed.
            RectTransform root = UIKit.NewRect("Standings", transform);
            UIKit.Stretch(root);
            // The standings column, text and buttons are parented to the window panel.
            RectTransform panel = UIKit.Window(root, "Race", new Vector2(760, 820), out RectTransform content);
            UIKit.Column(panel, 14, TextAnchor.UpperCenter);
            standingsText = UIKit.Label(panel, "", 28, TextAnchor.UpperLeft, UIKit.TextColor);
            UIKit.Size(standingsText, 640, 520);
            footer = UIKit.Label(panel, "", 22, TextAnchor.MiddleCenter, UIKit.MutedColor, FontStyle.Italic);
            UIKit.Size(footer, 640, 40);
            UnityEngine.UI.HorizontalLayoutGroup row = UIKit.Row(panel, 20, 76);
            row.childAlignment = TextAnchor.MiddleCenter;
            // Hidden by Refresh unless this client is the host and the race is over.
            lobbyButton = UIKit.Button(row.transform, "Back to Lobby", () =>
            {
                net.BackToLobby();
            }, 320, 70, 30);
            UIKit.Button(row.transform, "Leave", Leave, 220, 70, 30);
            standings = root.gameObject;
            // Built hidden; only OpenSoon and OnStandings turn it on.
            standings.SetActive(false);
        }

        /// <summary>Shows standings after a short pause (so the win is visible first).</summary>
        public void ShowStandings()
        {
            StartCoroutine(OpenSoon());
        }

        IEnumerator OpenSoon()
        {
            // Scaled time, unlike the disconnect wait, so a time scale of zero would hold the
            // panel back.
            yield return new WaitForSeconds(2.5f);
            standings.SetActive(true);
            Refresh();
        }

        // ---------- update ----------

        void Update()
        {
            if (net == null) { return; }
            // StartAt is compared against Time.realtimeSinceStartup, so it must be on that clock.
            // A negative value means the race has started.
            float until = net.StartAt - Time.realtimeSinceStartup;
            if (until > 3.2f)
            {
                countdown.text = "";
            }
            else if (until > 0)
            {
                // Rounds up so the display reads 3, 2, 1: with 2.4 s left it shows 3, with 0.3 s
                // it shows 1. The 0.2 s before three seconds remain show 3 as well.
                countdown.text = Mathf.Min(3, Mathf.CeilToInt(until)).ToString();
            }
            else
            {
                // "GO!" stays up for 0.8 s after the start, then clears. At until = -0.5 it reads
                // GO!, at -1 it is blank.
                countdown.text = until > -0.8f ? "GO!" : "";
            }

            // Refreshed every frame while open so the footer and lobby button follow RaceOver and
            // host changes.
            if (standings.activeSelf) { Refresh(); }
        }

        // ---------- standings ----------

        /// <summary>Announce each newly finished player.</summary>
        void OnStandings()
        {
            foreach (NetRace.Standing standing in net.Standings)
            {
                // Only finished players with a real place count, and each place is announced once.
                // Example: lastShown -1, a finisher at place 1 shows "finished 1st!" and sets
                // lastShown to 1. A later event with places 1 and 2 finished only announces place
                // 2.
                if (standing.Place > lastShown && standing.Finished && standing.Place > 0)
                {
                    lastShown = standing.Place;
                    Note(standing.Name + " finished " + Ordinal(standing.Place) + "!");
                }
            }
            // Opens the panel at once when the race ends, even if ShowStandings' 2.5 s wait is
            // still running.
            if (net.RaceOver && !standings.activeSelf) { standings.SetActive(true); }
            Refresh();
        }

        void Refresh()
        {
            StringBuilder builder = new StringBuilder();
            bool endless = net.Rules.mode == GameMode.Endless;
            var list = new System.Collections.Generic.List<NetRace.Standing>(net.Standings);
            // Place 0 sorts as 999, so unplaced players go last. Places 2, 0, 1 come out as 1, 2,
            // 0.
            list.Sort((a, b) => (a.Place == 0 ? 999 : a.Place).CompareTo(b.Place == 0 ? 999 : b.Place));
            foreach (var standing in list)
            {
                // Marks the local player's line with a trailing "<".
                string me = standing.Name == net.MyName ? "  <" : "";
                // Players not yet Done are listed with "racing..." instead of a result.
                if (!standing.Done)
                {
                    builder.AppendLine("  -   " + standing.Name + "  -  racing..." + me);
                    continue;
                }
                if (endless)
                {
                    // Endless mode ranks by levels cleared. The suffix drops the "s" for exactly
                    // one level.
                    builder.AppendLine(string.Format("{0,2}.  {1}  -  {2} level{3}{4}",
                        standing.Place, standing.Name, standing.Levels,
                        standing.Levels == 1 ? "" : "s", me));
                }
                else
                {
                    string time = UIKit.FormatTime(standing.TimeMs / 1000f);
                    // A player who is Done but not Finished is shown as "out" instead of a time.
                    builder.AppendLine(standing.Finished
                        ? string.Format("{0,2}.  {1}  -  {2}{3}", standing.Place, standing.Name, time, me)
                        : string.Format("{0,2}.  {1}  -  out{2}", standing.Place, standing.Name, me));
                }
            }
            standingsText.text = builder.ToString();
            lobbyButton.gameObject.SetActive(net.IsHost && net.RaceOver);
            footer.text = net.RaceOver
                ? (net.IsHost ? "Race over." : "Race over - waiting for the host...")
                : "Waiting for the other players...";
        }

        void Note(string text)
        {
            // Stops the previous note's timer so it cannot blank a newer note before its own three
            // seconds pass.
            if (noteRoutine != null) { StopCoroutine(noteRoutine); }
            noteRoutine = StartCoroutine(NoteRoutine(text));
        }

        IEnumerator NoteRoutine(string text)
        {
            note.text = text;
            yield return new WaitForSeconds(3f);
            note.text = "";
        }

        static string Ordinal(int n)
        {
            switch (n)
            {
                case 1: return "1st";
                case 2: return "2nd";
                case 3: return "3rd";
                // Any n above 3 gets "th", for example 4 gives "4th".
                default: return n + "th";
            }
        }

        void OnDisconnected(string reason)
        {
            Note(reason);
            StartCoroutine(BackToTitle());
        }

        IEnumerator BackToTitle()
        {
            // Real time, so the return still happens if the time scale is zero.
            yield return new WaitForSecondsRealtime(2f);
            GameSettings.EndTemporary();
            SceneManager.LoadScene("Title");
        }

        void Leave()
        {
            net.Leave();
            SceneManager.LoadScene("Title");
        }
    }
}
