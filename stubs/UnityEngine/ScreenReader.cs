// Stand-in for Unity: what a player sees and does on the screen, for the start's console and the
// tests: the visible texts of the enabled canvases in draw order, the main camera, the sounds,
// and clicks and typing handed to the UI module. Not part of Unity's API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ScreenReader
    {
        internal static int soundsSeen;

        // Root canvases by sorting order, then by creation; each walked depth first.
        static IEnumerable<Transform> DrawOrder()
        {
            var canvases = Engine.AllObjects().Select(g => g.GetComponent<Canvas>())
                .Where(c => c != null && c.isRootCanvas && c.isActiveAndEnabled)
                .Select((c, i) => (c, i)).OrderBy(p => p.c.sortingOrder).ThenBy(p => p.i).Select(p => p.c);
            foreach (var canvas in canvases)
                foreach (var t in Walk(canvas.transform)) yield return t;
        }

        static IEnumerable<Transform> Walk(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) yield break;
            yield return t;
            foreach (var c in t.children.ToArray())
                foreach (var x in Walk(c)) yield return x;
        }

        static float Alpha(Graphic g)
        {
            float a = g.color.a;
            for (var t = g.transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    a *= group.alpha;
                    if (group.ignoreParentGroups) break;
                }
            }
            return a;
        }

        static bool Visible(Text t) => t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text) && Alpha(t) > 0.02f;

        /// <summary>The active selectables in draw order.</summary>
        public static List<Selectable> Selectables() =>
            DrawOrder().Select(t => t.GetComponent<Selectable>()).Where(s => s != null && s.isActiveAndEnabled).ToList();

        static IEnumerable<Text> OwnTexts(Selectable s) =>
            s.GetComponentsInChildren<Text>().Where(t => Visible(t) && t.GetComponentInParent<Selectable>() == s);

        /// <summary>The active control whose own visible text, or object name, is text (any case).</summary>
        public static GameObject Find(string text)
        {
            text = text.Trim();
            foreach (var s in Selectables())
                if (string.Equals(s.name, text, StringComparison.OrdinalIgnoreCase)
                    || OwnTexts(s).Any(t => string.Equals(t.text.Trim(), text, StringComparison.OrdinalIgnoreCase)))
                    return s.gameObject;
            return null;
        }

        /// <summary>Clicks the control in the next frame, as the mouse would; false when there is none.</summary>
        public static bool Click(string text)
        {
            var target = Find(text);
            if (target == null) return false;
            InputSystemUIInputModule.pendingClick = target;
            InputSystem.Mouse.current.Press(0);
            return true;
        }

        /// <summary>Types into the selected input field, replacing what was there; false when none is selected.</summary>
        public static bool Type(string text)
        {
            var field = EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>();
            if (field == null) return false;
            field.Type(text);
            return true;
        }

        static string Group(Text t)
        {
            // A named row holds its label and its values; elsewhere a horizontal layout makes a line.
            for (var p = t.transform.parent; p != null; p = p.parent)
                if (p.name.StartsWith("Row ")) return p.GetInstanceID().ToString();
            for (var p = t.transform.parent; p != null; p = p.parent)
                if (p.GetComponent<HorizontalLayoutGroup>() != null) return p.GetInstanceID().ToString();
            return "text" + t.GetInstanceID();
        }

        /// <summary>The screen: texts (the selected control's in brackets, its line marked with '>'), camera, sounds, music.</summary>
        public static string Look()
        {
            var sb = new StringBuilder();
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            string lastGroup = null;
            var line = new List<string>();
            bool marked = false;
            void Flush()
            {
                if (line.Count > 0) sb.Append(marked ? "> " : "  ").AppendLine(string.Join("  ", line));
                line.Clear();
                marked = false;
            }
            foreach (var t in DrawOrder())
            {
                var text = t.GetComponent<Text>();
                if (text == null || !Visible(text)) continue;
                string group = Group(text);
                if (group != lastGroup) Flush();
                lastGroup = group;
                string s = text.text.Trim().Replace("\r", "").Replace("\n", " / ");
                bool isSelected = selected != null && selected.activeInHierarchy && t.IsChildOf(selected.transform);
                if (isSelected) { s = "[" + s + "]"; marked = true; }
                line.Add(s);
            }
            Flush();

            var cam = Camera.main;
            if (cam != null)
            {
                Vector3 p = cam.transform.position, f = cam.transform.forward;
                float yaw = Mathf.Repeat(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, 360f);
                string[] names = { "north", "east", "south", "west" };
                sb.AppendLine($"camera at ({p.x:F1}, {p.y:F1}, {p.z:F1}) facing {names[Mathf.RoundToInt(yaw / 90f) % 4]} ({yaw:F0} deg){(cam.transform.up.y < 0 ? ", upside down" : "")}");
            }
            else sb.AppendLine("no camera");

            var log = AudioSource.Log;
            var sounds = log.Skip(soundsSeen).Where(e => !e.Music)
                .GroupBy(e => (e.Clip, Mathf.Round(e.Level * 1000f) / 1000f, Mathf.Round(e.Volume * 1000f) / 1000f))
                .Select(g => $"{g.Key.Clip} x{g.Count()} (level {g.Key.Item2:0.###}, volume {g.Key.Item3:0.###})").ToList();
            soundsSeen = log.Count;
            sb.AppendLine("sounds: " + (sounds.Count > 0 ? string.Join(", ", sounds) : "none"));
            var music = Engine.AllObjects().SelectMany(g => g.GetComponents<AudioSource>())
                .Where(a => a.loop && a.isPlaying).Select(a => $"{a.clip.name} at volume {a.volume:0.###}").ToList();
            sb.Append("music: " + (music.Count > 0 ? string.Join(", ", music) : "none"));
            if (AudioListener.pause) sb.Append(" (paused)");
            return sb.ToString();
        }
    }
}
